/*
 * Holds the parsed ALZ/EGG listing: archive, entries and blocks, filled by AlzEgg while parsing
 * and read back when opening streams.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace GaltaLia
{
    public sealed class AeBlock
    {
        public int Method;
        /// <summary>
        /// Offset is an absolute position in the stream from AlzEgg.OpenData, pointing at the first
        /// packed byte.
        /// </summary>
        public long Offset;
        public long PackSize;
        public long UnpackSize;
        public uint Crc;
    }

    public sealed class AeEntry
    {
        public string Name;
        public int Depth;
        public bool IsDir;
        public long Size;
        public uint Crc;
        public bool HasCrc;
        public int Enc;           // 0 없음, 1 Zipcrypto, 2 AES-128, 3 AES-256
        public byte[] EncHeader;
        /// <summary>
        /// MinValue means no usable time was found.
        /// </summary>
        public DateTime MTimeUtc = DateTime.MinValue;
        /// <summary>
        /// Set only for ALZ entries, where it also feeds the Zipcrypto check byte; EGG entries
        /// leave it 0.
        /// </summary>
        public uint DosTime;
        public readonly List<AeBlock> Blocks = new List<AeBlock>();
    }

    public sealed class AeArchive
    {
        public string Kind;
        public string Path;
        /// <summary>
        /// Null for a single-file archive; OpenData then reads Path directly.
        /// </summary>
        public List<VolumePart> Parts;
        public bool Solid;
        public readonly List<AeBlock> SolidBlocks = new List<AeBlock>();
        public readonly List<AeEntry> Entries = new List<AeEntry>();
        public readonly List<string> Warnings = new List<string>();
    }
}
