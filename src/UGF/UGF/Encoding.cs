/*
 * Converts between ordinary image files and a small custom format made of an 8-byte header
 * (height, then width, each an Int32 in the machine's byte order) followed by 3 bytes (R, G, B)
 * per pixel, with the whole thing raw-deflate compressed. Main dispatches on the command-line
 * verb. Encode reads the pixels and passes the result to Compress. Decode runs DecompressImage,
 * which reads the header first to know how many bytes to inflate, and then rebuilds the bitmap in
 * the same column-by-column order. Alpha is not stored, so decoded pixels are fully opaque.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Drawing;
using System.Drawing.Imaging;

namespace UGF
{
    public class Encoding
    {
        public static int Main(string[] args)
        {
            // Only InvalidDataException is turned into exit code 1 here; other failures, such as a
            // missing file or an unreadable image, propagate out of Main.
            try
            {
                if (args.Length == 3 && args[0] == "encode")
                {
                    using (Bitmap bitmap = new Bitmap(args[1]))
                    {
                        File.WriteAllBytes(args[2], Encode(bitmap));
                    }
                    return 0;
                }
                if (args.Length == 3 && args[0] == "decode")
                {
                    using (Bitmap bitmap = Decode(args[1]))
                    {
                        bitmap.Save(args[2], ImageFormat.Png);
                    }
                    return 0;
                }
            }
            catch (InvalidDataException e)
            {
                Console.WriteLine(e.Message);
                return 1;
            }
            // Reached when the argument count is not three or the verb is neither encode nor
            // decode.
            Console.WriteLine("Usage: UGF encode <image> <file.ugf> | UGF decode <file.ugf> <image.png>");
            return 1;
        }

        static byte[] Encode(Bitmap bitmap)
        {
            int height= bitmap.Height;
            int width = bitmap.Width;
            byte[] heightb = BitConverter.GetBytes(height);
            byte[] widthb=BitConverter.GetBytes(width);
            // The size is 8 header bytes plus 3 per pixel, e.g. height 3 and width 2 gives 3*3*2+8
            // = 26 bytes.
            byte[] imageData = new byte[3 * height * width + 8];
            for (int i = 0; i < heightb.Length; i++)
            {
                imageData[i] = heightb[i];
            }
            for (int i=0; i < widthb.Length; i++)
            {
                imageData[i + 4] = widthb[i];
            }
            int conter = 8;
            // Pixels are written column by column (outer x, inner y), so Decode must loop in the
            // same order or the image comes out transposed.
            for(int i = 0; i < width; i++)
            {
                for (int j = 0; j < height; j++)
                {
                    Color col = bitmap.GetPixel(i, j);
                    int pixelValue = col.ToArgb();
                    byte r = col.R;
                    byte g = col.G;
                    byte b = col.B;
                    imageData[conter] = r;
                    imageData[conter + 1] = g;
                    imageData[conter + 2] = b;
                    conter=conter+3;
                }
            }
            imageData = Compress(imageData);

            return imageData;
        }

        /// <summary>
        /// The pixel at column i, row j is read from offset 8 + 3*(i*height + j), e.g. with height
        /// 3, i=1, j=2 gives 8 + 3*5 = 23.
        /// </summary>
        static Bitmap Decode(string path)
        {
            byte[] imagedata = File.ReadAllBytes(path);

            imagedata = DecompressImage(imagedata);
            byte[] heightb = new byte[4];
            byte[] widthb = new byte[4];
            for (int i = 0; i < heightb.Length; i++)
            {
                heightb[i] = imagedata[i];
            }
            for (int i = 0; i < widthb.Length; i++)
            {
                widthb[i] = imagedata[i + 4];
            }

            int height = BitConverter.ToInt32(heightb, 0);
            int width = BitConverter.ToInt32(widthb, 0);
            Console.WriteLine("Height: " + height.ToString() + "  Width:" + width.ToString());
            Bitmap bitmap = new Bitmap(width, height);
            int counter = 8;

            for (int i = 0; i < width; i++)
            {
                for (int j = 0; j < height; j++)
                {
                    // The three-argument FromArgb sets alpha to 255.
                    Color col = Color.FromArgb(
                        imagedata[counter],
                        imagedata[counter + 1],
                        imagedata[counter + 2]);
                    counter = counter + 3;

                    bitmap.SetPixel(i, j, col);
                }
            }
            return bitmap;
        }
        static byte[] Compress(byte[] data)
        {
            MemoryStream output = new MemoryStream();

            // The DeflateStream must be disposed before output.ToArray so that its final
            // compressed block is flushed into the MemoryStream.
            using (DeflateStream deflateStream = new DeflateStream(output, CompressionLevel.Optimal))
            {
                deflateStream.Write(data, 0, data.Length);
            }

            return output.ToArray();

        }

        static byte[] Decompress(byte[] data)
        {
            MemoryStream input2 = new MemoryStream(data);
            MemoryStream output = new MemoryStream();

            using (DeflateStream deflateStream = new DeflateStream(input2, CompressionMode.Decompress))
            {
                deflateStream.CopyTo(output);
            }

            return output.ToArray();

        }

        private static byte[] DecompressImage(byte[] data)
        {
            MemoryStream input = new MemoryStream(data);
            MemoryStream output = new MemoryStream();

            using (DeflateStream deflateStream = new DeflateStream(input, CompressionMode.Decompress))
            {
                // The target starts at the 8 header bytes and is raised to the full image size
                // once the header is read. Reading stops there, so any bytes after the image data
                // are never inflated.
                long expected = 8;
                byte[] buffer = new byte[81920];
                while (output.Length < expected)
                {
                    // Capping each read at the remaining count makes the first phase stop at
                    // exactly 8 bytes, so the header check below is guaranteed to run.
                    int toRead = (int)Math.Min(buffer.Length, expected - output.Length);
                    int read = deflateStream.Read(buffer, 0, toRead);
                    if (read == 0)
                    {
                        throw new InvalidDataException("Unexpected end of image data.");
                    }
                    output.Write(buffer, 0, read);
                    if (expected == 8 && output.Length == 8)
                    {
                        // GetBuffer may be longer than the data written, but its first 8 bytes are
                        // the header.
                        byte[] header = output.GetBuffer();
                        int height = BitConverter.ToInt32(header, 0);
                        int width = BitConverter.ToInt32(header, 4);
                        if (height <= 0 || width <= 0)
                        {
                            throw new InvalidDataException("Invalid image dimensions.");
                        }
                        // 3L makes the product be computed as a long, so large dimensions are
                        // caught by the int.MaxValue check instead of wrapping around.
                        expected = 3L * height * width + 8;
                        if (expected > int.MaxValue)
                        {
                            throw new InvalidDataException("Invalid image dimensions.");
                        }
                    }
                }
            }

            return output.ToArray();
        }
    }
}
