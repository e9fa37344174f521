/*
 * Turns a string into a black-on-white QR code bitmap with fixed error correction and scale.
 */
using System.Drawing;
using QRCoder; // Need 'using System.Drawing;' 2nd classs!

namespace QRCoder
{
public class QRCodeUtil
{
    public Bitmap RenderQrCode(string text)
    {
				int pixelsPerModule = 4; // 像素点大小（越大越清晰但文件越大） 
				string eccLevel = "L"; // 容错等级 L=7% M=15% Q=25% H=30% 容错率越高越容易扫描但图案越乱
				// Any value other than L, M or Q falls through to H; as written, L is always
				// chosen.
				var eccLevelEnum = eccLevel == "L" ? QRCodeGenerator.ECCLevel.L :
				                  eccLevel == "M" ? QRCodeGenerator.ECCLevel.M :
				                  eccLevel == "Q" ? QRCodeGenerator.ECCLevel.Q : QRCodeGenerator.ECCLevel.H;
				
				// UTF-8 JSON 的二维码生成示例（适配手机扫描）
				using (QRCodeGenerator qrGenerator = new QRCodeGenerator())
				{
					using (QRCodeData qrCodeData = qrGenerator.CreateQrCode(text, eccLevelEnum, forceUtf8: false))
					{
						using (QRCode qrCode = new QRCode(qrCodeData))
						{
							// The bitmap outlives the disposed generator objects, so the caller
							// owns it and must dispose it.
							return qrCode.GetGraphic(pixelsPerModule, Color.Black, Color.White, drawQuietZones: true);
				 		}
				 	}
				}
    }
}
}
