/*
 * Holds one file's name and size. When tag reading is tried, it also carries the ID3v1 tag, and
 * IsMp3 marks a found tag.
 */
namespace BeldaLio.AdvancedNetworkSearch.SearchEngine
{
    using BeldaLio.AdvancedNetworkSearch.MP3;

    public class DFile
    {
        public string Name;
        public long Size;
        public ID3v1 mp3teg;
        public bool IsMp3;

        public DFile(string name)
        {
            this.Name = name;
            this.Size = 0L;
            this.mp3teg = null;
            this.IsMp3 = false;
        }
    }
}
