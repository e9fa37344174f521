/*
 * Turns an image file into a string of printer escape commands that print it as a raster logo.
 * GetLogo calls GetBitmapData, which scales the image to 570 dots wide and thresholds it into a
 * row-major BitArray held in a BitmapData. GetLogo then packs those dots into 24-dot-tall bands of
 * column bytes, sending one bit-image command per band.
 */
using System;
using System.Collections;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;

namespace QRCoder
{
public class QRCode2PosPrinter
{

    public string GetLogo(string filename)
    {
        // A missing file yields null, so callers must check the result.
        if (!File.Exists(filename))
        {
            return null;
        }
				
        QRCode2PosPrinter.BitmapData bmpData = GetBitmapData(filename);
        BitArray dots = bmpData.Dots;
        // Only the two low bytes are sent; a width of 570 gives 0x3A then 0x02 in the
        // little-endian order BitConverter uses on common platforms.
        byte[] width = BitConverter.GetBytes(bmpData.Width);

        int offset = 0;
        MemoryStream stream = new MemoryStream();
        BinaryWriter writer = new BinaryWriter(stream);

        //reset to default line spacing.
        writer.Write((char)27);
        writer.Write('@');

        //set line spacing to 24/180 inch.
        writer.Write((char)27);
        writer.Write('3');
        writer.Write((byte)24);

        // Each pass emits one 24-row band, so a 300-row image gives 13 bands, and the last one
        // reads rows 288 to 311.
        while (offset < bmpData.Height)
        {
            writer.Write((char)27);
            writer.Write('*');         //bit-image mode
            writer.Write((byte)33);    //24-dot double-density
            writer.Write(width[0]);  //width low 8 bits
            writer.Write(width[1]);  //width high 8 bits

            for (int x = 0; x < bmpData.Width; ++x)
            {
                for (int k = 0; k < 3; ++k)
                {
                    byte slice = 0;
                    for (int b = 0; b < 8; ++b)
                    {
                        // offset is always a multiple of 24, so offset / 8 is exact, k picks the
                        // 8-row byte within the band, and b counts down from its top row.
                        int y = (((offset / 8) + k) * 8) + b;
												int i = (y) * bmpData.Width + x;
                        bool v = false;
                        // Rows past the image end fall outside the array and print blank.
                        if (i < dots.Length)
                        {
                            v = dots.Get(i);
                        }

						// The top dot of each byte goes in the most significant bit.
						slice |= (byte)((v ? 1 : 0) << (7 - b));
                    }
                    writer.Write(slice);
                }
            }
            offset += 24;
            // The feed advances by the 24-dot spacing set above, so bands meet without gaps.
            writer.Write((char)0x0A);//0x0A==10==\n
        }
        // Restore the line spacing to the default of 30 dots.
        writer.Write((char)27);
        writer.Write('3');
        writer.Write((byte)30);

        writer.Flush();

        byte[] bytes = stream.ToArray();
        // One char a byte: through the system code page where it is single-byte, else (UTF-8 on
        // Mono) through Latin-1, each char the byte's own value, so no byte is lost.
        return (Encoding.Default.IsSingleByte ? Encoding.Default : Encoding.GetEncoding(28591)).GetString(bytes);
    }

		//图像数据加载
    public BitmapData GetBitmapData(string bmpFileName)
    {
        using (var bitmap = (Bitmap)Image.FromFile(bmpFileName))
        {
            int threshold = 127;
            int index = 0;
						// One scale factor keeps the aspect ratio; a 1140x600 image gives s = 0.5
						// and a 570x300 dot grid.
						double w = 570;
						double s = w / bitmap.Width;
            int height = (int)(bitmap.Height*s);
            int width = (int)(bitmap.Width * s);
            //得到一维位存储的数据
            BitArray dots = new BitArray(height * width);
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    // Nearest-neighbour sampling maps each target dot back to a source pixel.
                    int srcX = (int)(((float)x) / s);
                    int srcY = (int)(((float)y) / s);
                    Color color = bitmap.GetPixel(srcX, srcY);
                    int gray = (int)(color.R * 0.3 + color.G * 0.59 + color.B * 0.11);
                    // Weighted gray below 127 becomes a printed dot, so black prints and white
                    // stays blank.
                    dots[index] = (gray < threshold);
                    index++;
                }
            }

            // Height and Width repeat the sizing expressions, so they match the BitArray layout.
            return new BitmapData()
            {
                Dots = dots,
                                Height = (int)(bitmap.Height*s),
                Width = (int)(bitmap.Width * s),
            };
        }
    }

    /// <summary>
    /// Dots holds Width entries per row, so pixel (x, y) is at y * Width + x.
    /// </summary>
    public class BitmapData
    {
        public BitArray Dots
        {
            get;
            set;
        }

        public int Height
        {
            get;
            set;
        }

        public int Width
        {
            get;
            set;
        }
    }
}
}
