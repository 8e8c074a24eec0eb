using System;

namespace GaltaLia
{
    internal sealed class Sha1Rar
    {
        public Sha1Rar Clone()
        {
            Sha1Rar c = new Sha1Rar();
            c._h = (uint[])_h.Clone();
            Buffer.BlockCopy(_buf, 0, c._buf, 0, 64);
            c._count = _count;
            return c;
        }

        /// <summary>
        /// With writeBack set, the last 16 expanded words w[64..79] overwrite the source block in
        /// little-endian order, so the caller's data changes.
        /// </summary>
        private void Transform(byte[] b, int off, bool writeBack)
        {
            uint[] w = _w;
            for (int i = 0; i < 16; i++)
            {
                w[i] = ((uint)b[off + 4 * i] << 24) | ((uint)b[off + 4 * i + 1] << 16) | ((uint)b[off + 4 * i + 2] << 8) | b[off + 4 * i + 3];
            }
            for (int i = 16; i < 80; i++)
            {
                uint t = w[i - 3] ^ w[i - 8] ^ w[i - 14] ^ w[i - 16];
                w[i] = t << 1 | t >> 31;
            }
            uint A = _h[0], B = _h[1], C = _h[2], D = _h[3], E = _h[4];
            for (int i = 0; i < 80; i++)
            {
                uint f, k;
                if (i < 20)
                {
                    f = (B & C) | (~B & D);
                    k = 0x5A827999;
                }
                else if (i < 40)
                {
                    f = B ^ C ^ D;
                    k = 0x6ED9EBA1;
                }
                else if (i < 60)
                {
                    f = (B & C) | (B & D) | (C & D);
                    k = 0x8F1BBCDC;
                }
                else
                {
                    f = B ^ C ^ D;
                    k = 0xCA62C1D6;
                }
                uint temp = (A << 5 | A >> 27) + f + E + k + w[i];
                E = D;
                D = C;
                C = B << 30 | B >> 2;
                B = A;
                A = temp;
            }
            _h[0] += A;
            _h[1] += B;
            _h[2] += C;
            _h[3] += D;
            _h[4] += E;

            if (writeBack)
            {
                for (int i = 0; i < 16; i++)
                {
                    uint u = w[64 + i];
                    b[off + 4 * i] = (byte)u;
                    b[off + 4 * i + 1] = (byte)(u >> 8);
                    b[off + 4 * i + 2] = (byte)(u >> 16);
                    b[off + 4 * i + 3] = (byte)(u >> 24);
                }
            }
        }

        public void Update(byte[] data, int off, int len, bool rar29)
        {
            int bufferPos = (int)(_count & 0x3F);
            _count += len;
            int chunkOff = 0;
            // Using 63 means a block that ends exactly at 64 bytes is hashed now and not left
            // sitting in the buffer.
            if (bufferPos + len > 63)
            {
                chunkOff = 64 - bufferPos;
                Buffer.BlockCopy(data, off, _buf, bufferPos, chunkOff);
                // The buffered block never gets the write back; only whole blocks read straight
                // from the caller's data do.
                Transform(_buf, 0, false);
                for (; chunkOff + 63 < len; chunkOff += 64)
                {
                    // With rar29 true, the hashed blocks inside data are rewritten in place.
                    Transform(data, off + chunkOff, rar29);
                }
                bufferPos = 0;
            }
            if (len > chunkOff)
            {
                Buffer.BlockCopy(data, off + chunkOff, _buf, bufferPos, len - chunkOff);
            }
        }

        public uint[] Final()
        {
            long bits = _count * 8;
            // Pads to 56 mod 64 so the 8-byte length ends a block; for example, 60 bytes so far
            // gives a 60-byte tail.
            byte[] tail = new byte[(_count % 64 < 56 ? 56 : 120) - (int)(_count % 64)];
            tail[0] = 0x80;
            Update(tail, 0, tail.Length, false);
            byte[] len = new byte[8];
            for (int i = 0; i < 8; i++)
            {
                // The bit count goes in big-endian order, most significant byte first.
                len[i] = (byte)(bits >> 8 * (7 - i));
            }
            Update(len, 0, 8, false);
            return (uint[])_h.Clone();
        }

        private uint[] _h = { 0x67452301, 0xEFCDAB89, 0x98BADCFE, 0x10325476, 0xC3D2E1F0 };
        private long _count;
        private readonly byte[] _buf = new byte[64];
        private readonly uint[] _w = new uint[80];
    }
}
