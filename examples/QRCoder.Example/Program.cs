/*
 * Runs each QR entry point once on one text and one output folder, and prints what each gives
 * back. The runs are a PNG file, a coloured BMP, a text rendering, a decode of that BMP, printer
 * dot data and a logo from the PNG, and a QRCodeUtil bitmap. Two interactive dialogs come last.
 * The order matters because decodeQR reads the BMP written just before it, and both printer calls
 * read generate.png.
 */
using System;
using System.Drawing.Imaging;
using System.IO;
using QRCoder;

namespace QRCoder.Example
{
    // Usage: QRCoder.Example.exe [text] [output folder]. Run under a display (xvfb-run under Mono):
    // the calendar and colour jobs open Windows Forms dialogs and wait for a choice.
    static class Program
    {
        /// <summary>
        /// The calendar and colour jobs show Windows Forms dialogs, and those need a
        /// single-threaded apartment thread.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            string text = args.Length > 0 ? args[0] : "https://example.org/receipt/42";
            string dir = Directory.CreateDirectory(args.Length > 1 ? args[1] : "qr-out").FullName;

            string plain = Path.Combine(dir, "generate.png");
            Console.WriteLine($"GenerateToFile.Generate -> {GenerateToFile.Generate(text, plain)}, {plain}");

            string coloured = Path.Combine(dir, "coloured.bmp");
            ClarionCalls.GenerateQrCode(text, coloured, "10", "bmp", "#000080", "#FFFFE0");
            Console.WriteLine($"ClarionCalls.GenerateQrCode -> {coloured} written: {File.Exists(coloured)}");

            Console.WriteLine("ClarionCalls.GenerateQrCodeAsci ->");
            Console.WriteLine(ClarionCalls.GenerateQrCodeAsci(text, null, "1"));

            Console.WriteLine($"ClarionCalls.decodeQR -> {ClarionCalls.decodeQR(coloured)}");

            var printer = new QRCode2PosPrinter();
            var dots = printer.GetBitmapData(plain);
            Console.WriteLine($"QRCode2PosPrinter.GetBitmapData -> {dots.Width}x{dots.Height} dots");
            string logo = printer.GetLogo(plain);
            // The logo is shown as hex of its first ten characters in the default encoding, and a
            // logo shorter than ten characters makes Substring throw.
            Console.WriteLine($"QRCode2PosPrinter.GetLogo -> {logo.Length} chars, starts {BitConverter.ToString(System.Text.Encoding.Default.GetBytes(logo.Substring(0, 10)))}");

            string rendered = Path.Combine(dir, "render.png");
            // The using block disposes the bitmap's GDI+ resources once it has been saved.
            using (var bitmap = new QRCodeUtil().RenderQrCode(text))
            {
                bitmap.Save(rendered, ImageFormat.Png);
                Console.WriteLine($"QRCodeUtil.RenderQrCode -> {bitmap.Width}x{bitmap.Height}, {rendered}");
            }

            Console.WriteLine($"ClarionCalls.calendar -> {ClarionCalls.calendar()}");
            Console.WriteLine($"ClarionCalls.colorp -> {ClarionCalls.colorp()}");
        }
    }
}
