/*
 * Runs Encoding.Main as a command line against real files in a private temporary folder, where 0
 * means success and 1 means failure. Each test starts from a 3 by 2 PNG built from the colour
 * table. Encode makes a deflate-compressed file from it, and decode turns such a file back into a
 * PNG. Inflate reads the compressed payload, and Deflate builds broken files for the tests.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using Xunit;

namespace UGF.Tests
{
    public class EncodingTests : IDisposable
    {
        readonly string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        /// <summary>
        /// Indexed [x, y], so three columns of two pixels; all are opaque, letting the decode test
        /// compare full ARGB values.
        /// </summary>
        readonly Color[,] colours =
        {
            { Color.FromArgb(255, 0, 0), Color.FromArgb(0, 255, 0) },
            { Color.FromArgb(0, 0, 255), Color.FromArgb(10, 20, 30) },
            { Color.FromArgb(200, 100, 50), Color.FromArgb(1, 2, 3) },
        };

        public EncodingTests()
        {
            Directory.CreateDirectory(dir);
            using (Bitmap bitmap = new Bitmap(3, 2))
            {
                for (int x = 0; x < 3; x++)
                    for (int y = 0; y < 2; y++)
                        bitmap.SetPixel(x, y, colours[x, y]);
                bitmap.Save(Temp("in.png"), ImageFormat.Png);
            }
        }

        /// <summary>
        /// xUnit builds a new instance per test, so each test's folder and outputs are removed
        /// after it.
        /// </summary>
        public void Dispose() => Directory.Delete(dir, true);

        string Temp(string name) => Path.Combine(dir, name);

        static byte[] Inflate(byte[] data)
        {
            MemoryStream output = new MemoryStream();
            using (DeflateStream deflate = new DeflateStream(new MemoryStream(data), CompressionMode.Decompress))
                deflate.CopyTo(output);
            return output.ToArray();
        }

        /// <summary>
        /// Each value becomes four bytes in machine byte order inside a raw deflate stream, which
        /// lets tests hand-build headers.
        /// </summary>
        static byte[] Deflate(params int[] header)
        {
            MemoryStream output = new MemoryStream();
            using (DeflateStream deflate = new DeflateStream(output, CompressionMode.Compress))
                foreach (int value in header)
                    deflate.Write(BitConverter.GetBytes(value), 0, 4);
            return output.ToArray();
        }

        [Fact]
        public void EncodeWritesHeaderThenPixelsColumnByColumn()
        {
            Assert.Equal(0, Encoding.Main(new[] { "encode", Temp("in.png"), Temp("out.ugf") }));
            byte[] data = Inflate(File.ReadAllBytes(Temp("out.ugf")));
            // An 8-byte header, then three colour bytes per pixel with no alpha: 8 + 3 * 3 * 2 =
            // 26.
            Assert.Equal(8 + 3 * 3 * 2, data.Length);
            Assert.Equal(2, BitConverter.ToInt32(data, 0));
            Assert.Equal(3, BitConverter.ToInt32(data, 4));
            // Column-major index is x * height + y, so pixel (2, 0) is index 4, at byte 8 + 3 * 4
            // = 20, holding colours[2, 0].
            int offset = 8 + 3 * (2 * 2 + 0);
            Assert.Equal(new byte[] { 200, 100, 50 }, new[] { data[offset], data[offset + 1], data[offset + 2] });
        }

        [Fact]
        public void DecodeRebuildsTheEncodedPicture()
        {
            Assert.Equal(0, Encoding.Main(new[] { "encode", Temp("in.png"), Temp("out.ugf") }));
            Assert.Equal(0, Encoding.Main(new[] { "decode", Temp("out.ugf"), Temp("back.png") }));
            using (Bitmap bitmap = new Bitmap(Temp("back.png")))
            {
                Assert.Equal(new Size(3, 2), bitmap.Size);
                for (int x = 0; x < 3; x++)
                    for (int y = 0; y < 2; y++)
                        Assert.Equal(colours[x, y].ToArgb(), bitmap.GetPixel(x, y).ToArgb());
            }
        }

        [Fact]
        public void BadFilesAndArgumentsReturnOne()
        {
            // A zero first header value, and a 2 by 3 header followed by four pixel bytes instead
            // of eighteen.
            File.WriteAllBytes(Temp("zero.ugf"), Deflate(0, 3));
            File.WriteAllBytes(Temp("short.ugf"), Deflate(2, 3, 0));
            foreach (string name in new[] { "zero.ugf", "short.ugf" })
            {
                Assert.Equal(1, Encoding.Main(new[] { "decode", Temp(name), Temp("bad.png") }));
                Assert.False(File.Exists(Temp("bad.png")));
            }
            Assert.Equal(1, Encoding.Main(new[] { "convert", Temp("in.png"), Temp("out.ugf") }));
        }
    }
}
