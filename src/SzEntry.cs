using System;

namespace GaltaLia
{
    public sealed class SzEntry
    {
        public string Name;
        public bool IsDir;
        public bool IsAnti;
        public bool HasStream;
        public bool IsLink;
        public long Size;
        public uint? Crc;
        public DateTime MTimeUtc = DateTime.MinValue;
        /// <summary>
        /// -1 means the entry is tied to no folder; a real folder is a 0-based index into Folders.
        /// </summary>
        public int Folder = -1;
    }
}
