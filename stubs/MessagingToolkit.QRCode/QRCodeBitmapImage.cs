// Stand-in of MessagingToolkit.QRCode.Codec.Data.QRCodeBitmapImage (MessagingToolkit.QRCode library):
// wraps the bitmap that QRCodeDecoder.Decode reads.
using System.Drawing;

namespace MessagingToolkit.QRCode.Codec.Data
{
    public class QRCodeBitmapImage
    {
        internal Bitmap Image { get; }

        public QRCodeBitmapImage(Bitmap image)
        {
            Image = image;
        }
    }
}
