/*
 * Renders the given text as a QR code with low error correction and saves the image to the given
 * file path, disposing each intermediate object when its using block ends.
 */
using System.Drawing;

namespace QRCoder
{
    public class GenerateToFile
    {

        public static int Generate(string _text, string _fileName)
        {
            QRCodeGenerator.ECCLevel level = QRCodeGenerator.ECCLevel.L;

            using (QRCodeGenerator qrGenerator = new QRCodeGenerator())
            {
                using (QRCodeData qrCodeData = qrGenerator.CreateQrCode(_text, level, false))
                {
                    using (QRCode qrCode = new QRCode(qrCodeData))
                    {
                        // The first argument sets 20 pixels per module, with black modules on
                        // white and no icon image.
                        using (Bitmap qrCodeImage = qrCode.GetGraphic(20, Color.Black, Color.White, null, 0, 6))
                        {
                            qrCodeImage.Save(_fileName);
                        }
                    }
                }
            }

            // 성공시에는 1이 리턴됩니다  
            return 1;
        }
    }
}
