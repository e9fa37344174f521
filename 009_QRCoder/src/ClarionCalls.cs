/*
 * Static methods with BStr-marshalled strings, for an unmanaged caller, that write a QR code image
 * file, return a QR code as text, decode a QR image file and open date or colour dialogs. Encoding
 * turns text into QRCodeData at error-correction level Q and hands it to an image or text
 * renderer. The dialog methods block on ShowDialog and then read a static field, fecha or color,
 * so a result passes from the form through shared static state. Decoding is handed to QrDecode.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using MessagingToolkit.QRCode.Codec;
using MessagingToolkit.QRCode.Codec.Data;
using System.Drawing.Imaging;
using QRCoder;


namespace QRCoder
{
    public class ClarionCalls
    {
        public static string fecha;
        public static int color;

        public static void GenerateQrCode([MarshalAs(UnmanagedType.BStr)] string pText, [MarshalAs(UnmanagedType.BStr)] string pFilePath, [Optional, MarshalAs(UnmanagedType.BStr)] string pPixel, [Optional, MarshalAs(UnmanagedType.BStr)] string pImgformat, [Optional, MarshalAs(UnmanagedType.BStr)] string pColordark, [Optional, MarshalAs(UnmanagedType.BStr)] string pColorwhite)
        {
            try
            {
                ImageFormat imgformat;
                // Matching is case-sensitive, so null, "PNG" or an unknown name all fall back to
                // PNG, which is written whatever extension pFilePath has.
                switch (pImgformat)
                {
                    case "jpeg": imgformat = ImageFormat.Jpeg;
                        break;
                    case "bmp": imgformat = ImageFormat.Bmp;
                        break;
                    case "png": imgformat = ImageFormat.Png;
                        break;
                    default: imgformat = ImageFormat.Png;
                        break;
                }
                // Both colours are HTML colour text such as "#000000" or "White".
                Color colordark = ColorTranslator.FromHtml(pColordark);
                Color colorwhite = ColorTranslator.FromHtml(pColorwhite );
                // Pixels per module, 20 when omitted. Text that is not an integer throws here, and
                // the caller gets the exception: no file is written.
                int pixelsPerModule = pPixel == null ? 20 : int.Parse(pPixel);
                using QRCodeGenerator qrGenerator = new QRCodeGenerator();
                using QRCodeData qrCodeData = qrGenerator.CreateQrCode(pText, QRCodeGenerator.ECCLevel.Q);
                using QRCode qrCode = new QRCode(qrCodeData);
          
                
                using Bitmap qrCodeImage = qrCode.GetGraphic(pixelsPerModule, colordark, colorwhite, true);
                // With quiet zones drawn, each side is (modules + 8) × pixelsPerModule, so a
                // version 1 code of 21 modules at the default 20 gives a 580-pixel square.
                qrCodeImage.Save(pFilePath,imgformat);
            }
            catch (Exception)
            {
                // The bare throw hands any failure, whether bad colour text, pixel text or path,
                // to the caller with its stack trace kept.
                throw;
            }
          

        }
        [return: MarshalAs(UnmanagedType.BStr)]
        public static string GenerateQrCodeAsci([MarshalAs(UnmanagedType.BStr)] string Text, [MarshalAs(UnmanagedType.BStr)] string FilePath, [Optional, MarshalAs(UnmanagedType.BStr)] string pixel)
        {
            string asciicode = "";
            try
            {
                int pixelsPerModule = pixel == null ? 1 : int.Parse(pixel);
                QRCodeGenerator qrGenerator = new QRCodeGenerator();
                QRCodeData qrCodeData = qrGenerator.CreateQrCode(Text, QRCodeGenerator.ECCLevel.Q);
                AsciiQRCode qrCode = new AsciiQRCode(qrCodeData);
                asciicode = qrCode.GetGraphic(1);
            }
            catch (Exception ex)
            {
                // On failure the exception message is returned in place of the code, so the result
                // is either the code or an error text.
                asciicode = ex.Message;

            }
            return asciicode;
        }
        [return: MarshalAs(UnmanagedType.BStr)]
        public static string calendar()
        {
            string fecha_calendar ="";
                          
            Calendar form = new Calendar();
            form.ShowDialog();
            // fecha keeps the last date picked, so closing the dialog without a choice returns the
            // earlier value, or null before any pick.
            fecha_calendar=fecha;
            MessageBox.Show(fecha_calendar);
            return fecha_calendar;
        }

        [return: MarshalAs(UnmanagedType.BStr)]
        public static string decodeQR([MarshalAs(UnmanagedType.BStr)] string pathimg) {

           // Errors never reach the caller here: QrDecode shows them itself and returns an empty
           // string.
           return QrDecode.decodeQr(pathimg);
        
        }
        [return: MarshalAs(UnmanagedType.BStr)]
        public static string colorp()
        {
            ColorPicker form = new ColorPicker();
            form.ShowDialog();
            // color is returned as decimal text of whatever it holds when the dialog closes, 0 if
            // nothing was ever assigned.
            return color.ToString();
        }

    }

    internal class QrDecode
    {
        /// <summary>
        /// Loads the image file, wraps it for the decoder and returns the decoded text, or an empty
        /// string when loading or decoding throws.
        /// </summary>
        public static string decodeQr(string pathimg) {
            string decodedQRdata = "";
            
            try
            {
                Bitmap decodeImg = new Bitmap(pathimg);
                QRCodeDecoder decoder = new QRCodeDecoder();
                QRCodeBitmapImage codebitmp = new QRCodeBitmapImage(decodeImg);
                decodedQRdata = decoder.Decode(codebitmp);
                // Disposing releases the lock GDI+ keeps on the file while the Bitmap is open.
                decodeImg.Dispose();
                codebitmp = null;
                decoder = null;

            }
            catch (Exception e)
            {

                ShowMessage(e.Message);
            }
            return decodedQRdata;
        
        }

        // The WPF call stands in a method of its own, so that decodeQr still compiles where WPF is
        // missing (Mono); only the error path needs it.
        static void ShowMessage(string message)
        {
            System.Windows.MessageBox.Show(message);
        }

    }
    



}
