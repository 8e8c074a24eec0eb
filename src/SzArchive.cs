using System.Collections.Generic;
using System.Linq;

namespace GaltaLia
{
    public sealed class SzArchive
    {
        public long[] PackPos = new long[0];
        public long[] PackSizes = new long[0];
        public bool HeaderEncrypted;
        public List<SzFolder> Folders = new List<SzFolder>();
        public List<SzEntry> Entries = new List<SzEntry>();
        public List<long> StreamSizes = new List<long>();
        public List<uint?> StreamCrcs = new List<uint?>();

        /// <summary>
        /// True if the header is encrypted or any folder uses a coder with the encryption id.
        /// </summary>
        public bool Encrypted => HeaderEncrypted || Folders.Any(f => f.Encrypted);
    }
}
