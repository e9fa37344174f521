// Stand-in of MessagingToolkit.QRCode.Codec.QRCodeDecoder (MessagingToolkit.QRCode library):
// hands the bitmap on to ZXing.Net's QR reader; an image with no readable QR code throws.
using System;
using MessagingToolkit.QRCode.Codec.Data;
using ZXing;

namespace MessagingToolkit.QRCode.Codec
{
    public class QRCodeDecoder
    {
        public string Decode(QRCodeBitmapImage image)
        {
            var reader = new BarcodeReader();
            reader.Options.PossibleFormats = new[] { BarcodeFormat.QR_CODE };
            var result = reader.Decode(image.Image);
            if (result == null)
                throw new InvalidOperationException("No QR code found in the image.");
            return result.Text;
        }
    }
}
