using System;
using System.IO;
using System.IO.Compression;

namespace MellaVel
{
    /// <summary>
    /// The PNG format, read by hand but for the inflate: a pixel is dead when it is white and live otherwise, as in BMP.
    /// <para>
    /// The reader covers every standard color type (gray, RGB, palette, gray with alpha, RGBA) at each of its bit
    /// depths, the five filters and Adam7 interlacing. Alpha is ignored, as the BMP reader ignores the top byte at
    /// 32 bits. Every chunk's length and CRC are checked, and the image size is checked against the cell limit before
    /// anything is inflated.
    /// </para>
    /// <para>
    /// The CRC-32 here is also the one the gzip wrapper checks its trailer with.
    /// </para>
    /// </summary>
    internal static class PngGrid
    {
        private static readonly byte[] Signature = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };

        private static readonly uint[] CrcTable = BuildCrcTable();

        /// <summary>
        /// Adam7's seven passes as (first column, first row, column step, row step).
        /// </summary>
        private static readonly (int X, int Y, int DX, int DY)[] Passes =
        {
            (0, 0, 8, 8), (4, 0, 8, 8), (0, 4, 4, 8), (2, 0, 4, 4), (0, 2, 2, 4), (1, 0, 2, 2), (0, 1, 1, 2),
        };

        /// <summary>The data starts with the eight bytes of the PNG signature.</summary>
        internal static bool HasSignature(byte[] data)
        {
            if (data.Length < Signature.Length) { return false; }
            for (int i = 0; i < Signature.Length; i += 1)
            {
                if (data[i] != Signature[i]) { return false; }
            }
            return true;
        }

        /// <summary>The standard CRC-32 (reflected polynomial 0xEDB88320) of the whole array.</summary>
        internal static uint Crc32(byte[] data) => Crc32(data, 0, data.Length);

        private static uint Crc32(byte[] data, int start, int length)
        {
            uint crc = 0xFFFFFFFFu;
            for (int i = start; i < start + length; i += 1)
            {
                crc = CrcTable[(crc ^ data[i]) & 0xFF] ^ (crc >> 8);
            }
            return crc ^ 0xFFFFFFFFu;
        }

        private static uint[] BuildCrcTable()
        {
            uint[] table = new uint[256];
            for (uint n = 0; n < 256; n += 1)
            {
                uint c = n;
                for (int k = 0; k < 8; k += 1)
                {
                    c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
                }
                table[n] = c;
            }
            return table;
        }

        private static uint U32(byte[] data, long at)
        {
            return ((uint) data[at] << 24) | ((uint) data[at + 1] << 16) | ((uint) data[at + 2] << 8) | data[at + 3];
        }

        private readonly struct PngHeader
        {
            public readonly long Width;
            public readonly long Height;
            public readonly int Depth;
            public readonly int ColorType;
            public readonly bool Interlaced;

            public PngHeader(long width, long height, int depth, int colorType, bool interlaced)
            {
                Width = width;
                Height = height;
                Depth = depth;
                ColorType = colorType;
                Interlaced = interlaced;
            }
        }

        /// <summary>
        /// The chunk at <paramref name="at"/>: its type and the offset and length of its data, after its length and CRC
        /// have been checked against the file.
        /// </summary>
        private static string Chunk(byte[] data, long at, out long start, out long length)
        {
            // Twelve bytes frame every chunk: length, type, and CRC after the data.
            if (data.Length - at < 12) { throw new FormatException("not a PNG: the file ends inside a chunk"); }
            length = U32(data, at);
            if (length > int.MaxValue) { throw new FormatException($"not a PNG: a chunk of {length} bytes"); }
            start = at + 8;
            if (data.Length - start - 4 < length) { throw new FormatException("not a PNG: a chunk runs past the end of the file"); }
            string type = HashLife.Latin1(data, (int) at + 4, 4);
            if (Crc32(data, (int) at + 4, (int) length + 4) != U32(data, start + length))
            {
                throw new FormatException($"not a PNG: the {type} chunk fails its CRC");
            }
            return type;
        }

        /// <summary>
        /// The IHDR chunk, which must come first, with its sizes, depth, color type and methods checked.
        /// </summary>
        private static PngHeader Header(byte[] data)
        {
            if (!HasSignature(data)) { throw new FormatException("not a PNG: bad signature"); }
            if (Chunk(data, 8, out long at, out long length) != "IHDR" || length != 13)
            {
                throw new FormatException("not a PNG: the first chunk is no 13-byte IHDR");
            }
            long width = U32(data, at);
            long height = U32(data, at + 4);
            int depth = data[at + 8];
            int colorType = data[at + 9];
            // Each side is from 1 to 2^31 - 1.
            if (width == 0 || height == 0 || width > int.MaxValue || height > int.MaxValue)
            {
                throw new FormatException($"not a PNG: an image {width} x {height}");
            }
            bool known = colorType switch
            {
                0 => depth == 1 || depth == 2 || depth == 4 || depth == 8 || depth == 16,
                3 => depth == 1 || depth == 2 || depth == 4 || depth == 8,
                2 or 4 or 6 => depth == 8 || depth == 16,
                _ => false,
            };
            if (!known) { throw new FormatException($"unsupported PNG: color type {colorType} at {depth} bits"); }
            if (data[at + 10] != 0 || data[at + 11] != 0 || data[at + 12] > 1)
            {
                throw new FormatException($"unsupported PNG: compression {data[at + 10]}, filter {data[at + 11]}, interlace {data[at + 12]}");
            }
            return new PngHeader(width, height, depth, colorType, data[at + 12] == 1);
        }

        internal static (long Width, long Height) Measure(byte[] data)
        {
            PngHeader header = Header(data);
            return (header.Width, header.Height);
        }

        internal static byte[] DecodeLive(byte[] data, long? maxCells, out int width, out int height)
        {
            PngHeader header = Header(data);
            // The limit is checked before any other chunk or pixel is touched.
            PatternImages.CheckLimit(header.Width, header.Height, maxCells);
            width = (int) header.Width;
            height = (int) header.Height;
            bool[]? white = null;
            MemoryStream packed = new MemoryStream();
            long at = 8;
            while (true)
            {
                string type = Chunk(data, at, out long start, out long length);
                at = start + length + 4;
                if (type == "IEND") { break; }
                if (type == "IDAT") { packed.Write(data, (int) start, (int) length); }
                else if (type == "PLTE")
                {
                    if (length % 3 != 0 || length > 768) { throw new FormatException($"not a PNG: a palette of {length} bytes"); }
                    white = new bool[length / 3];
                    for (int i = 0; i < white.Length; i += 1)
                    {
                        long entry = start + i * 3;
                        white[i] = data[entry] == 0xFF && data[entry + 1] == 0xFF && data[entry + 2] == 0xFF;
                    }
                }
                // A lower-case first letter marks an ancillary chunk, which may be skipped; any
                // other unknown chunk is critical and refused.
                else if (type != "IHDR" && type[0] >= 'A' && type[0] <= 'Z') { throw new FormatException($"unsupported PNG: critical chunk {type}"); }
            }
            if (packed.Length == 0) { throw new FormatException("not a PNG: no IDAT chunk"); }
            if (header.ColorType == 3 && white == null) { throw new FormatException("not a PNG: a palette image without PLTE"); }
            // Bits a pixel, and the whole bytes a pixel the filters step back by (at least one).
            int bits = Channels(header.ColorType) * header.Depth;
            int step = Math.Max(1, bits / 8);
            byte[] result = new byte[width * height];
            packed.Position = 0;
            try
            {
                using (ZLibStream inflate = new ZLibStream(packed, CompressionMode.Decompress))
                {
                    foreach (var pass in header.Interlaced ? Passes : new[] { (X: 0, Y: 0, DX: 1, DY: 1) })
                    {
                        // A pass with no columns or no rows holds no bytes at all, not even filter
                        // bytes.
                        long columns = (width - pass.X + pass.DX - 1) / pass.DX;
                        long rows = (height - pass.Y + pass.DY - 1) / pass.DY;
                        if (columns <= 0 || rows <= 0) { continue; }
                        int stride = (int) ((columns * bits + 7) / 8);
                        byte[] previous = new byte[stride];
                        byte[] row = new byte[stride];
                        for (long r = 0; r < rows; r += 1)
                        {
                            int filter = inflate.ReadByte();
                            if (filter < 0 || inflate.ReadAtLeast(row, stride, throwOnEndOfStream: false) < stride)
                            {
                                throw new FormatException("not a PNG: the image data ends before the last row");
                            }
                            Unfilter(filter, row, previous, step);
                            long y = pass.Y + r * pass.DY;
                            for (long c = 0; c < columns; c += 1)
                            {
                                bool live = !White(row, c, header, white);
                                result[y * width + pass.X + c * pass.DX] = live ? (byte) 1 : (byte) 0;
                            }
                            (previous, row) = (row, previous);
                        }
                    }
                }
            }
            catch (InvalidDataException error)
            {
                throw new FormatException("not a PNG: broken image data: " + error.Message, error);
            }
            return result;
        }

        /// <summary>
        /// Undoes one row's filter in place; <paramref name="previous"/> is the row above, already unfiltered, or zeros
        /// for a pass's first row.
        /// </summary>
        private static void Unfilter(int filter, byte[] row, byte[] previous, int step)
        {
            for (int i = 0; i < row.Length; i += 1)
            {
                int left = i >= step ? row[i - step] : 0;
                int up = previous[i];
                int corner = i >= step ? previous[i - step] : 0;
                int add;
                if (filter == 0) { add = 0; }
                else if (filter == 1) { add = left; }
                else if (filter == 2) { add = up; }
                else if (filter == 3) { add = (left + up) >> 1; }
                else if (filter == 4)
                {
                    // Paeth: the neighbor closest to left + up - corner, ties going to left, then
                    // up.
                    int p = left + up - corner;
                    int pa = Math.Abs(p - left);
                    int pb = Math.Abs(p - up);
                    int pc = Math.Abs(p - corner);
                    add = pa <= pb && pa <= pc ? left : pb <= pc ? up : corner;
                }
                else { throw new FormatException($"not a PNG: filter type {filter}"); }
                row[i] = (byte) (row[i] + add);
            }
        }

        /// <summary>
        /// Whether the pixel in column <paramref name="x"/> of an unfiltered row is white: every color sample at its
        /// maximum, or a palette entry of pure white. Alpha is not read.
        /// </summary>
        private static bool White(byte[] row, long x, PngHeader header, bool[]? white)
        {
            int depth = header.Depth;
            if (depth < 8)
            {
                // Below 8 bits the most significant bits come first.
                long bit = x * depth;
                int sample = (row[bit >> 3] >> (8 - depth - (int) (bit & 7))) & ((1 << depth) - 1);
                if (header.ColorType == 0) { return sample == (1 << depth) - 1; }
                return Entry(white!, sample);
            }
            if (header.ColorType == 3) { return Entry(white!, row[x]); }
            int bytes = depth / 8;
            int colors = header.ColorType == 2 || header.ColorType == 6 ? 3 : 1;
            long at = x * Channels(header.ColorType) * bytes;
            // The color samples come first and alpha last, so the first colors * bytes bytes are
            // the color, and white is each of them 0xFF.
            for (int i = 0; i < colors * bytes; i += 1)
            {
                if (row[at + i] != 0xFF) { return false; }
            }
            return true;
        }

        /// <summary>Samples a pixel: gray 1, RGB 3, palette 1, gray with alpha 2, RGBA 4.</summary>
        private static int Channels(int colorType) => colorType switch { 0 => 1, 2 => 3, 3 => 1, 4 => 2, _ => 4 };

        private static bool Entry(bool[] white, int index)
        {
            // A palette can be shorter than the index range, so an index beyond it is refused.
            if (index >= white.Length) { throw new FormatException($"PNG pixel index past the palette's {white.Length} entries"); }
            return white[index];
        }
    }
}
