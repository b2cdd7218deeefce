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
		/// Only the sign bit is set, so it never overlaps values 0 to 3.
		/// </summary>
		Special = int.MinValue
	}
}
