/*
 * Keeps HostInfo entries in an array that grows by ten slots at a time, with Count telling how
 * many leading slots hold entries. Add appends and returns the new count, which is also the
 * entry's 1-based number. The two lookups compare IP or NetBiosName exactly and return that
 * 1-based number, or 0 when nothing matches. Dell removes by the same numbering, shifting later
 * entries down.
 */
namespace BeldaLio.AdvancedNetworkSearch.SearchEngine
{
    public class CollecterInfo
    {
        public uint Count;
        private uint CountInBlock;
        private readonly uint SizeBlock;
        /// <summary>
        /// Only indexes 0 to Count-1 hold entries.
        /// </summary>
        public HostInfo[] Infomation;

        public CollecterInfo()
        {
            this.SizeBlock = 10;
            this.CountInBlock = 10;
            this.Count = 0;
            this.Infomation = new HostInfo[this.CountInBlock];
        }

        public uint Add(HostInfo c)
        {
            // Full array: the 11th Add copies the ten entries into a new array of 20.
            if (this.Count >= this.CountInBlock)
            {
                HostInfo[] infoArray = new HostInfo[this.CountInBlock + this.SizeBlock];
                for (uint i = 0; i < this.CountInBlock; i++)
                {
                    infoArray[i] = this.Infomation[i];
                }
                this.Infomation = infoArray;
                this.CountInBlock += this.SizeBlock;
            }
            this.Infomation[this.Count] = c;
            this.Count++;
            return this.Count;
        }

        public uint FindNomberClassByTypeIP(string ip)
        {
            for (uint i = 0; i < this.Count; i++)
            {
                if (ip == this.Infomation[i].IP)
                {
                    return (i + 1);
                }
            }
            return 0;
        }

        public uint FindNomberClassByNetBiosName(string name)
        {
            for (uint i = 0; i < this.Count; i++)
            {
                if (name == this.Infomation[i].NetBiosName)
                {
                    return (i + 1);
                }
            }
            return 0;
        }

        private void Dell(uint Nomber)
        {
            for (uint i = Nomber; i < this.Count; i++)
            {
                this.Infomation[i - 1] = this.Infomation[i];
            }
            this.Count--;
        }
    }
}
