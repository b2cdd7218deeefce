/*
 * Enumerates the kinds of search routine and the states such a routine can report.
 */
using BeldaLio.AdvancedNetworkSearch.Config;

namespace BeldaLio.AdvancedNetworkSearch.SearchEngine
{
    public enum SearchThreadType
	{
			Ping,
			NetBios,
			Share,
			FTP,
			None
	}

	public enum SearchThreadState
	{
		Start,
		Running,
		Stoped,
		Paused,
		Waiting,
		Scanning,
		Saving,
		Seaching
	}
}
