/*
 * Keeps DFile entries in an array that grows by a fixed step, with Count telling how many leading
 * slots hold entries. Add appends and returns the new count, which is also the 1-based number of
 * the added entry. FindNomberFileByName returns that 1-based number for a name, or 0 when none
 * matches, and Dell takes the same numbering.
 */
namespace BeldaLio.AdvancedNetworkSearch.SearchEngine
{
    public class CollecterFiles
    {
        public uint Count;
        private uint CountInBlock;
        private readonly uint SizeBlock;
        /// <summary>
        /// Only the first Count slots count as entries; the capacity is tracked separately in
        /// CountInBlock.
        /// </summary>
        public DFile[] files;

        public CollecterFiles()
        {
            this.SizeBlock = 20;
            this.CountInBlock = 30;
            this.Count = 0;
            this.files = new DFile[this.CountInBlock];
        }

        public CollecterFiles(uint StartCount)
        {
            this.SizeBlock = 20;
            this.CountInBlock = StartCount;
            this.Count = 0;
            this.files = new DFile[this.CountInBlock];
        }

        public uint Add(DFile v)
        {
            // Full array: with the default capacity of 30, the 31st Add copies every entry into a
            // new array of 50.
            if (this.Count >= this.CountInBlock)
            {
                DFile[] fileArray = new DFile[this.CountInBlock + this.SizeBlock];
                for (uint i = 0; i < this.CountInBlock; i++)
                {
                    fileArray[i] = this.files[i];
                }
                this.files = fileArray;
                this.CountInBlock += this.SizeBlock;
            }
            this.files[this.Count] = v;
            this.Count++;
            return this.Count;
        }

        public uint FindNomberFileByName(string name)
        {
            for (uint i = 0; i < this.Count; i++)
            {
                if (name == this.files[i].Name)
                {
                    return (i + 1);
                }
            }
            return 0;
        }

        private void Dell(uint Nomber)
        {
            if (Nomber != 0)
            {
                // Each later entry moves down one slot. Dell(2) with Count 4 moves indexes 2 and 3
                // to 1 and 2, overwriting the second entry.
                for (uint i = Nomber; i < this.Count; i++)
                {
                    this.files[i - 1] = this.files[i];
                }
                this.Count--;
            }
        }
    }
}
