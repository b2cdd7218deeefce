using System;

namespace BeldaLio.AdvancedNetworkSearch.SearchEngine
{
	[Flags]
	public enum ShareType
	{
		Disk = 0,
		Printer = 1,
		Device = 2,
		IPC = 3 ,
		/// <summary>
		/// Kinds of an FTP listing line: neither a file nor a folder, a folder, a file.
		/// </summary>
		UNKNOW = 4,
		DIRECTORY = 5,
		FILE = 6,
		/// <summary>
		/// Only the sign bit is set, so it never overlaps values 0 to 3.
		/// </summary>
		Special = int.MinValue
	}
}
