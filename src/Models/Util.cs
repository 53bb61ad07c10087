/*
 * Formats bytes as uppercase hexadecimal text for the send logs, two characters per byte with no
 * separators; for example, bytes 0x0A and 0xFF give "0AFF".
 */
using System;

namespace R4180LkUpdateWzd.Models
{
    public static class Util
    {
        public static string ToHexString(this byte[] bytes, int aLen)
        {
            if (bytes == null) throw new ArgumentNullException(nameof(bytes));

            // aLen sets how many leading bytes are formatted: 0 gives an empty string, and a value
            // past the array end throws.
            var c = new char[aLen * 2];
            for (int i = 0; i < aLen; i++)
            {
                c[i * 2] = "0123456789ABCDEF"[bytes[i] >> 4];
                c[i * 2 + 1] = "0123456789ABCDEF"[bytes[i] & 0xF];
            }

            return new string(c);
        }
    }

}
