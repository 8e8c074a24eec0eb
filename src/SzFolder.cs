using System.Collections.Generic;
using System.Linq;

namespace GaltaLia
{
    public sealed class SzCoder
    {
        public string Id;
        public int NumIn;
        public byte[] Props;
    }

    public sealed class SzFolder
    {
        public List<SzCoder> Coders = new List<SzCoder>();
        public List<int[]> Bonds = new List<int[]>();
        public int NumStreams = 1;
        public int[] Packed;
        public long[] UnpackSizes;
        public uint? Crc;
        public int FirstPack;

        /// <summary>
        /// A folder counts as encrypted when any of its coders carries this id.
        /// </summary>
        public bool Encrypted => Coders.Any(c => c.Id == SevenZip.IdAes);

        /// <summary>
        /// The main coder is the first one no bond feeds into (no bond has it at b[1]); its output
        /// is the folder's unpacked result.
        /// </summary>
        public int MainCoder()
        {
            for (int i = 0; i < Coders.Count; i++)
            {
                if (!Bonds.Any(b => b[1] == i))
                    return i;
            }
            // Every coder is fed by a bond, so no main coder exists and the folder is rejected.
            throw SevenZip.Bad();
        }

        /// <summary>
        /// Looks up the main coder on every read and throws through MainCoder when none exists.
        /// </summary>
        public long Size => UnpackSizes[MainCoder()];
    }
}
