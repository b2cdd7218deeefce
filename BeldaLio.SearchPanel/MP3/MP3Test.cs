/*
 * Remembers one file's name and size so that Compare can tell whether a later search row describes
 * the same file.
 */
namespace BeldaLio.SearchPanel.MP3
{
	/// <summary>
	/// Summary description for MP3Test.
	/// </summary>
	public class MP3Test
	{
		private long Size;
		private string Name;
		public MP3Test(string name,long size)
		{
			Name=name;
			Size=size;
		}

		public bool Compare(string name,long size)
		{
			if(Name==name && Size==size)return true;
			return false;
		}
	}
}
