/*
 * Drives the QR helper library's entry points as its callers do: files in several formats, sizes
 * and colours, decoding them back, text drawing, ESC/POS logo bands, bitmap rendering, and the
 * calendar and colour dialogs. Image sizes are checked as modules × pixels. A version 1 code has
 * 21 modules and a version 2 code 25, each with 4 quiet modules on every side. Dialog tests answer
 * each window from a timer while the call blocks. All files go to one temporary folder that every
 * test shares.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using QRCoder;
using Xunit;

namespace Enterprise.Tests.QrCoder
{
    // Part 009, the QR helper library, through its own calls.
    public class QrCoderTests
    {
        const string Text = "Hello 009 QR";
        /// <summary>
        /// Created if absent and reused by every test, so a test that checks whether a file was
        /// written deletes it first.
        /// </summary>
        readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "qrcoder009-tests")).FullName;

        [Fact]
        public void Generate_writes_a_qr_png_of_20_pixel_modules()
        {
            string file = Path.Combine(dir, "generate.png");
            // A result of 1 reports success, and the file is then read back to check its size and
            // content.
            Assert.Equal(1, GenerateToFile.Generate("short", file));
            using (var image = new Bitmap(file))
                Assert.Equal(new Size(29 * 20, 29 * 20), image.Size); // version 1 (21 modules) + 2 quiet zones of 4
            Assert.Equal("short", ClarionCalls.decodeQR(file));
        }

        [Fact]
        public void GenerateQrCode_saves_in_the_given_format_size_and_colours()
        {
            string file = Path.Combine(dir, "coloured.bmp");
            File.Delete(file);
            // Arguments are the text, the path, the pixels per module as a string, the format
            // name, and the dark and light colours as hex.
            ClarionCalls.GenerateQrCode(Text, file, "10", "bmp", "#000080", "#FFFFE0");
            using (var image = new Bitmap(file))
            {
                Assert.Equal(ImageFormat.Bmp, image.RawFormat);
                Assert.Equal(new Size(330, 330), image.Size); // version 2 (25 modules) + 8 quiet modules, 10 px each
                // The corner lies in the quiet zone, so it carries the light colour.
                Assert.Equal(Color.FromArgb(255, 255, 224), image.GetPixel(0, 0));
                Assert.Equal(Color.FromArgb(0, 0, 128), image.GetPixel(40, 40)); // finder pattern corner
            }

            // A pixel size that is no integer: nothing written, and the caller is told.
            string none = Path.Combine(dir, "none.png");
            File.Delete(none);
            // The size string is parsed before anything is written, so the failure leaves no file
            // behind.
            Assert.Throws<FormatException>(() => ClarionCalls.GenerateQrCode(Text, none, "ten", "png", "#000000", "#FFFFFF"));
            Assert.False(File.Exists(none));

            // The pixel size omitted: 20 pixels a module.
            string omitted = Path.Combine(dir, "omitted.png");
            File.Delete(omitted);
            ClarionCalls.GenerateQrCode(Text, omitted, pImgformat: "png", pColordark: "#000000", pColorwhite: "#FFFFFF");
            // 33 modules × 20 pixels = 660.
            using (var image = new Bitmap(omitted))
                Assert.Equal(new Size(660, 660), image.Size);
        }

        [Fact]
        public void DecodeQR_reads_back_what_GenerateQrCode_wrote()
        {
            string file = Path.Combine(dir, "decode.png");
            // At 4 pixels a module the image is 33 × 4 = 132 pixels across, and decodeQR still
            // reads it back.
            ClarionCalls.GenerateQrCode(Text, file, "4", "png", "#000000", "#FFFFFF");
            Assert.Equal(Text, ClarionCalls.decodeQR(file));
        }

        [Fact]
        public void GenerateQrCodeAsci_draws_the_code_as_rows_of_two_character_modules()
        {
            // Each module is two characters, blocks for dark and spaces for light, and the rows
            // are joined by line feeds with none after the last.
            string[] rows = ClarionCalls.GenerateQrCodeAsci(Text, null, "1").Split('\n');
            Assert.Equal(25, rows.Length); // version 2: 25 module rows, each 4 + 25 + 4 modules wide
            Assert.All(rows, r => Assert.Equal(33 * 2, r.Length));
            // Row 0 starts with 4 quiet modules as 8 spaces, then 7 dark finder modules as 14
            // blocks, then one light module.
            Assert.StartsWith("        ██████████████  ", rows[0]); // 4 quiet modules, then the finder's top row
            // Here an unparsable pixel size is not thrown: the exception's message comes back as
            // the result.
            Assert.Equal("Input string was not in a correct format.", ClarionCalls.GenerateQrCodeAsci(Text, null, "x"));
            // Leaving the pixel size out gives the same text as "1".
            Assert.Equal(string.Join("\n", rows), ClarionCalls.GenerateQrCodeAsci(Text, null)); // pixel omitted
        }

        [Fact]
        public void GetLogo_turns_a_bitmap_into_24_dot_esc_pos_bands()
        {
            string file = Path.Combine(dir, "logo.png");
            using (var bitmap = new Bitmap(10, 4))
            using (var g = Graphics.FromImage(bitmap))
            {
                g.Clear(Color.White);
                g.FillRectangle(Brushes.Black, 0, 0, 5, 4); // left half black
                bitmap.Save(file, ImageFormat.Png);
            }
            var printer = new QRCode2PosPrinter();
            // 10 pixels scale to 570 dots, a factor of 57, so 4 rows become 228 dots; at 24 dots a
            // band that is 9.5, rounded up to 10 bands.
            string logo = printer.GetLogo(file);

            // Scaled to 570 x 228 dots: 10 bands of ESC * 33 570 (3 bytes a column) LF, between ESC @ ESC 3 24 and ESC 3 30.
            Assert.Equal(5 + 10 * (5 + 570 * 3 + 1) + 3, logo.Length);
            // After the 5 header bytes, each band starts with ESC * 33 and the width, low byte
            // first: 0x3A + 0x02 × 256 = 570.
            Assert.Equal("\x1b@\x1b" + "3\x18\x1b*\x21\x3a\x02", logo.Substring(0, 10));
            Assert.Equal("\n\x1b" + "3\x1e", logo.Substring(logo.Length - 4));
            // Index 10 is the first of column 0's 3 bytes; all of its dots are black, so its value
            // is 0xFF.
            Assert.Equal('\xff', logo[10]);              // first column, black: each byte one char of its value
            // Column 300 lies past the black half, which covers 5 × 57 = 285 dots.
            Assert.Equal('\0', logo[10 + 3 * 300]);      // column 300, white
            // A missing file gives null rather than an exception.
            Assert.Null(printer.GetLogo(Path.Combine(dir, "missing.png")));
        }

        [Fact]
        public void GetBitmapData_scales_to_570_dots_wide_and_thresholds()
        {
            string file = Path.Combine(dir, "dots.png");
            using (var bitmap = new Bitmap(285, 100))
            {
                bitmap.SetPixel(0, 0, Color.FromArgb(120, 120, 120));
                // Gray 120 counts as dark and gray 130 as light, so the threshold lies between
                // them.
                bitmap.SetPixel(1, 0, Color.FromArgb(130, 130, 130));
                bitmap.Save(file, ImageFormat.Png);
            }
            // 285 pixels scale by 2 to 570 dots, so the height of 100 becomes 200 and each pixel
            // covers 2 × 2 dots.
            var data = new QRCode2PosPrinter().GetBitmapData(file);
            Assert.Equal(570, data.Width);
            Assert.Equal(200, data.Height);
            // Dots runs row by row, 570 to a row: indices 0 and 1 are in row 0, and 570 is row 1,
            // column 0.
            Assert.True(data.Dots[0] && data.Dots[1] && data.Dots[570]); // one dark pixel fills 2 x 2 dots
            // Dot 2 comes from pixel (1, 0), the gray 130.
            Assert.False(data.Dots[2]);
        }

        [Fact]
        public void RenderQrCode_returns_a_bitmap_of_4_pixel_modules()
        {
            using (var bitmap = new QRCodeUtil().RenderQrCode("short"))
            {
                // Version 1 at 4 pixels a module: (21 + 8) × 4 = 116.
                Assert.Equal(new Size(116, 116), bitmap.Size);
                Assert.Equal(Color.White.ToArgb(), bitmap.GetPixel(0, 0).ToArgb());
                // 4 quiet modules × 4 pixels = 16, where the corner of the finder pattern starts.
                Assert.Equal(Color.Black.ToArgb(), bitmap.GetPixel(16, 16).ToArgb());
            }
        }

        [Fact]
        public void Calendar_returns_the_date_picked_in_the_dialog()
        {
            string date = null;
            ActAsUser(form =>
            {
                if (form is Calendar)
                    ((MonthCalendar)form.Controls[0]).SetDate(new DateTime(2024, 2, 29));
                else
                    form.Close(); // the message box that shows the date
            }, () => date = ClarionCalls.calendar());
            // The picked date comes back as day/month/year with two-digit day and month.
            Assert.Equal("29/02/2024", date);
        }

        [Fact]
        public void Colorp_returns_the_colour_chosen_in_the_dialog_as_win32()
        {
            string colour = null;
            ActAsUser(form =>
            {
                if (form is ColorPicker)
                {
                    // The ColorDialog is a private field, so it is reached by reflection and given
                    // its colour without being shown.
                    var dialog = (ColorDialog)typeof(ColorPicker).GetField("colorDialog1", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
                    dialog.Color = Color.FromArgb(0x12, 0x34, 0x56);
                    ((Button)form.Controls[0]).PerformClick();
                }
                else
                    form.Controls.OfType<Button>().First(b => b.Text == "OK").PerformClick();
            }, () => colour = ClarionCalls.colorp());
            // The result is the Win32 colour, with red in the low byte: red 0x12, green 0x34 and
            // blue 0x56 give 0x563412.
            Assert.Equal((0x56 << 16 | 0x34 << 8 | 0x12).ToString(), colour);
        }

        // Plays the user: on a timer in the dialog's message loop, hands each open form once to act.
        static void ActAsUser(Action<Form> act, Action job)
        {
            var seen = new System.Collections.Generic.HashSet<Form>();
            // A Windows Forms timer ticks through the thread's message loop, and the modal dialog
            // inside job keeps that loop running, so ticks still fire while job blocks.
            using (var timer = new Timer { Interval = 300 })
            {
                timer.Tick += (s, e) =>
                {
                    // seen.Add is false for a form already handled, so each form is acted on once
                    // even though ticks repeat every 300 ms; BeginInvoke lets the tick return
                    // before act runs.
                    foreach (var form in Application.OpenForms.Cast<Form>().Where(f => f.Visible && seen.Add(f)).ToList())
                        form.BeginInvoke(act, form);
                };
                timer.Start();
                // Returns once act has closed every dialog the call opened.
                job();
            }
        }
    }
}
