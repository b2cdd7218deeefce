/*
 * Keeps Folder entries in an array that grows by a fixed step, with Count telling how many leading
 * slots hold entries. Add appends and returns the new count, which is also the 1-based number of
 * the added folder. FindNomberFolderByName returns that 1-based number for a name, or 0 when none
 * matches, and Dell takes the same numbering.
 */
namespace BeldaLio.AdvancedNetworkSearch.SearchEngine
{
    public class CollecterFolders
    {
        public uint Count;
        private uint CountInBlock;
        private readonly uint SizeBlock;
        /// <summary>
        /// Only the first Count slots count as entries, and callers such as the folder tree walk
        /// read folders[0] to folders[Count-1].
        /// </summary>
        public Folder[] folders;

        public CollecterFolders()
        {
            this.SizeBlock = 20;
            this.CountInBlock = 20;
            this.Count = 0;
            this.folders = new Folder[this.CountInBlock];
        }

        public CollecterFolders(uint StartCount)
        {
            this.SizeBlock = 20;
            this.CountInBlock = StartCount;
            this.Count = 0;
            this.folders = new Folder[this.CountInBlock];
        }

        public uint Add(Folder v)
        {
            // Full array: with the default capacity of 20, the 21st Add copies into a new array of
            // 40.
            if (this.Count >= this.CountInBlock)
            {
                Folder[] folderArray = new Folder[this.CountInBlock + this.SizeBlock];
                for (uint i = 0; i < this.CountInBlock; i++)
                {
                    folderArray[i] = this.folders[i];
                }
                this.folders = folderArray;
                this.CountInBlock += this.SizeBlock;
            }
            this.folders[this.Count] = v;
            this.Count++;
            return this.Count;
        }

        public uint FindNomberFolderByName(string name)
        {
            for (uint i = 0; i < this.Count; i++)
            {
                if (name == this.folders[i].Name)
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
                // Each later folder moves down one slot over the removed one.
                for (uint i = Nomber; i < this.Count; i++)
                {
                    this.folders[i - 1] = this.folders[i];
                }
                this.Count--;
            }
        }
    }
}
