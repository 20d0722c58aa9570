using System;
using System.IO;
using System.IO.Compression;

namespace MellaVel
{
    /// <summary>
    /// The two byte readings the text formats need: a gzip wrapper (.cells.gz) and a whole file read as text.
    /// <para>
    /// The wrapper checks the whole gunzipped payload against the gzip trailer (CRC-32 and length), so a broken,
    /// truncated, or combined .cells.gz fails loudly.
    /// </para>
    /// <para>
    /// The text reading takes strict UTF-8, with no replacement characters for broken input, and falls back to
    /// Latin-1 when the bytes are not UTF-8.
    /// </para>
    /// </summary>
    internal static class PatternText
    {
        /// <summary>
        /// The payload of a gzip file, or the bytes themselves when they are not gzipped.
        /// </summary>
        internal static byte[] Inflate(byte[] data)
        {
            // Only data opening with the gzip magic bytes 1F 8B is unpacked. Anything else,
            // including input under two bytes, comes back as the same array.
            if (data.Length < 2 || data[0] != 0x1F || data[1] != 0x8B) { return data; }
            byte[] payload;
            try
            {
                using (MemoryStream memory = new MemoryStream(data))
                using (GZipStream gzip = new GZipStream(memory, CompressionMode.Decompress, leaveOpen: false))
                using (MemoryStream result = new MemoryStream())
                {
                    // Decompression runs first, so a damaged deflate stream is reported as a
                    // FormatException before the trailer is read.
                    gzip.CopyTo(result);
                    payload = result.ToArray();
                }
            }
            catch (InvalidDataException error)
            {
                throw new FormatException("broken gzip data: " + error.Message, error);
            }
            // The smallest gzip member is a 10-byte header plus an 8-byte trailer, so 18 bytes is
            // the least that can hold a trailer.
            if (data.Length < 18) { throw new FormatException("broken gzip data: the stream is cut short"); }
            int end = data.Length;
            // The trailer is the last 8 bytes, little-endian: CRC-32 of the payload, then its
            // length. It describes only the final member, so a combined file whose payload spans
            // several members fails this check.
            uint checksum = (uint) (data[end - 8] | (data[end - 7] << 8) | (data[end - 6] << 16) | (data[end - 5] << 24));
            int length = data[end - 4] | (data[end - 3] << 8) | (data[end - 2] << 16) | (data[end - 1] << 24);
            if (length != payload.Length || checksum != PngGrid.Crc32(payload))
            {
                throw new FormatException("broken gzip data: cut short, damaged, or more than one member");
            }
            return payload;
        }

        /// <summary>The text of a file: strict UTF-8 without its byte order mark, or else Latin-1.</summary>
        internal static string Decode(byte[] data)
        {
            // Latin-1 maps every byte to a character, so this fallback never fails.
            if (!TryUtf8(data, out string text)) { return HashLife.Latin1(data, 0, data.Length); }
            // Only one leading byte order mark (U+FEFF) is dropped.
            if (text.Length <= 0 || text[0] != '\uFEFF') { return text; }
            return text.Substring(1);
        }

        private static bool TryUtf8(byte[] data, out string text)
        {
            // Each byte yields at most one char, and a 4-byte sequence yields two, so data.Length
            // chars always suffice.
            char[] chars = new char[data.Length];
            int count = 0;
            int index = 0;
            text = "";
            while (index < data.Length)
            {
                int b = data[index];
                if (b < 0x80) { chars[count++] = (char) b; index += 1; continue; }
                int extra;
                int lowest = 0x80;
                int highest = 0xBF;
                int value;
                // C0, C1 and F5 to FF never lead a sequence: they would be overlong or above
                // U+10FFFF.
                if (b >= 0xC2 && b <= 0xDF) { extra = 1; value = b & 0x1F; }
                else if (b >= 0xE0 && b <= 0xEF)
                {
                    extra = 2;
                    value = b & 0x0F;
                    // After E0 the next byte must be A0 or more, which rejects overlong forms.
                    // After ED it must be 9F or less, which rejects the surrogates D800 to DFFF.
                    if (b == 0xE0) { lowest = 0xA0; } else if (b == 0xED) { highest = 0x9F; }
                }
                else if (b >= 0xF0 && b <= 0xF4)
                {
                    extra = 3;
                    value = b & 0x07;
                    // After F0 the next byte must be 90 or more, which rejects overlong forms.
                    // After F4 it must be 8F or less, which caps the value at U+10FFFF.
                    if (b == 0xF0) { lowest = 0x90; } else if (b == 0xF4) { highest = 0x8F; }
                }
                else { return false; }
                // A sequence cut off by the end of the data is refused, not padded.
                if (index + extra >= data.Length) { return false; }
                for (int i = 1; i <= extra; i += 1)
                {
                    int continuation = data[index + i];
                    int lo = i == 1 ? lowest : 0x80;
                    int hi = i == 1 ? highest : 0xBF;
                    if (continuation < lo || continuation > hi) { return false; }
                    value = (value << 6) | (continuation & 0x3F);
                }
                index += extra + 1;
                if (value < 0x10000) { chars[count++] = (char) value; }
                else
                {
                    // Above U+FFFF a surrogate pair is written. For U+1F600: 0xF600 gives a high
                    // unit of D800 + 0x3D = D83D and a low unit of DC00 + 0x200 = DE00.
                    value -= 0x10000;
                    chars[count++] = (char) (0xD800 + (value >> 10));
                    chars[count++] = (char) (0xDC00 + (value & 0x3FF));
                }
            }
            text = new string(chars, 0, count);
            return true;
        }
    }
}
