// Stand-in of ZXing.Net's binding to the game engine (its engine build is not served; the served
// ZXing.Net package does the real reading and writing): a reader that decodes Color32 pixels and a
// writer that draws a code's matrix as Color32 pixels (row 0 first, dark modules black).
using UnityEngine;
using ZXing.Common;

namespace ZXing
{
    public class BarcodeReader : BarcodeReaderGeneric, IBarcodeReader
    {
    }

    public class BarcodeWriter : BarcodeWriterGeneric, IBarcodeWriter
    {
    }

    public static class BarcodeEngineExtensions
    {
        static readonly Color32 Dark = new Color32(0, 0, 0, 255);
        static readonly Color32 Light = new Color32(255, 255, 255, 255);

        public static Result Decode(this IBarcodeReader reader, Color32[] rawColor32, int width, int height)
        {
            var bytes = new byte[rawColor32.Length * 4];
            for (int i = 0; i < rawColor32.Length; i++)
            {
                bytes[i * 4] = rawColor32[i].r;
                bytes[i * 4 + 1] = rawColor32[i].g;
                bytes[i * 4 + 2] = rawColor32[i].b;
                bytes[i * 4 + 3] = rawColor32[i].a;
            }
            return reader.Decode(bytes, width, height, RGBLuminanceSource.BitmapFormat.RGBA32);
        }

        public static Color32[] Write(this IBarcodeWriter writer, BitMatrix matrix)
        {
            var pixels = new Color32[matrix.Width * matrix.Height];
            for (int y = 0; y < matrix.Height; y++)
            {
                for (int x = 0; x < matrix.Width; x++)
                {
                    pixels[y * matrix.Width + x] = matrix[x, y] ? Dark : Light;
                }
            }
            return pixels;
        }
    }
}
