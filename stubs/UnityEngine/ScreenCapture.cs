// A stand-in for the game engine: ScreenCapture; nothing is rendered, so the picture it writes is blank.
using System.IO;
using System.IO.Compression;
using System.Text;

namespace UnityEngine
{
    /// <summary>Takes screenshots: a PNG of the screen's size, black, since the stand-in draws nothing.</summary>
    public static class ScreenCapture
    {
        /// <summary>Writes the screenshot to the file (a path relative to the working folder, or a full one).</summary>
        public static void CaptureScreenshot(string filename)
        {
            var header = new MemoryStream();
            using (var w = new BinaryWriter(header)) {
                w.Write(BigEndian((uint)Screen.width));
                w.Write(BigEndian((uint)Screen.height));
                w.Write(new byte[] { 8, 2, 0, 0, 0 }); // 8 bits, RGB, deflate, no filter, not interlaced
            }
            var pixels = new MemoryStream();
            using (var z = new ZLibStream(pixels, CompressionLevel.Optimal)) {
                var row = new byte[1 + 3 * Screen.width]; // filter byte 0, then black pixels
                for (int y = 0; y < Screen.height; y++)
                    z.Write(row, 0, row.Length);
            }
            using (var file = new BinaryWriter(File.Create(filename))) {
                file.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
                Chunk(file, "IHDR", header.ToArray());
                Chunk(file, "IDAT", pixels.ToArray());
                Chunk(file, "IEND", new byte[0]);
            }
        }

        private static void Chunk(BinaryWriter file, string type, byte[] data)
        {
            byte[] typeAndData = new byte[4 + data.Length];
            Encoding.ASCII.GetBytes(type).CopyTo(typeAndData, 0);
            data.CopyTo(typeAndData, 4);
            file.Write(BigEndian((uint)data.Length));
            file.Write(typeAndData);
            file.Write(BigEndian(Crc32(typeAndData)));
        }

        private static uint Crc32(byte[] bytes)
        {
            uint crc = 0xFFFFFFFF;
            foreach (byte b in bytes) {
                crc ^= b;
                for (int k = 0; k < 8; k++)
                    crc = (crc & 1) != 0 ? 0xEDB88320 ^ (crc >> 1) : crc >> 1;
            }
            return ~crc;
        }

        private static uint BigEndian(uint value)
        {
            return System.Buffers.Binary.BinaryPrimitives.ReverseEndianness(value);
        }
    }
}
