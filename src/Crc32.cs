/*
 * Computes standard CRC-32 eight bytes at a time, using tables built once at type load; Update
 * chains across calls, e.g. Update(Update(0, a), b) equals the CRC of a followed by b.
 */
namespace GaltaLia
{
    /// <summary>
    /// CRC-32 — 여덟 바이트씩 처리하는 슬라이스 방식.
    /// </summary>
    public static class Crc32
    {
        /// <summary>
        /// T holds 8 tables of 256 entries each.
        /// </summary>
        static readonly uint[] T = Build();

        static uint[] Build()
        {
            var t = new uint[256 * 8];
            for (uint n = 0; n < 256; n++)
            {
                uint c = n;
                for (int k = 0; k < 8; k++)
                    c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
                t[n] = c;
            }
            // Table s gives the CRC step for byte n followed by s zero bytes, so eight lookups
            // advance eight bytes at once.
            for (int n = 0; n < 256; n++)
                for (int s = 1; s < 8; s++)
                    t[s * 256 + n] = (t[(s - 1) * 256 + n] >> 8) ^ t[(t[(s - 1) * 256 + n] & 0xFF)];
            return t;
        }

        public static uint Update(uint crc, byte[] buf, int off, int len)
        {
            // The state is inverted on entry and on exit, so callers pass and receive finished CRC
            // values and 0 starts a new one.
            uint c = ~crc;
            var t = T;
            while (len >= 8)
            {
                // The first four bytes are folded into the state little-endian; the next four are
                // looked up unmixed.
                c ^= buf[off] | ((uint)buf[off + 1] << 8) | ((uint)buf[off + 2] << 16) | ((uint)buf[off + 3] << 24);
                uint d = buf[off + 4] | ((uint)buf[off + 5] << 8) | ((uint)buf[off + 6] << 16) | ((uint)buf[off + 7] << 24);
                c = t[7 * 256 + (c & 0xFF)] ^ t[6 * 256 + ((c >> 8) & 0xFF)]
                  ^ t[5 * 256 + ((c >> 16) & 0xFF)] ^ t[4 * 256 + (c >> 24)]
                  ^ t[3 * 256 + (d & 0xFF)] ^ t[2 * 256 + ((d >> 8) & 0xFF)]
                  ^ t[256 + ((d >> 16) & 0xFF)] ^ t[d >> 24];
                off += 8; len -= 8;
            }
            // The trailing 0–7 bytes go one at a time through table 0.
            while (len-- > 0)
                c = t[(c ^ buf[off++]) & 0xFF] ^ (c >> 8);
            return ~c;
        }

        /// <summary>
        /// Works on the raw, non-inverted state, unlike Update; the caller handles the inversion.
        /// </summary>
        public static uint UpdateByte(uint crcRaw, byte b)
        {
            return T[(crcRaw ^ b) & 0xFF] ^ (crcRaw >> 8);
        }
    }
}
