using System;
using System.Collections;
using System.Runtime.InteropServices;


namespace BeldaLio.AdvancedNetworkSearch.SearchEngine
{
	/// <summary>
	/// Summary description for GetResNames.
	/// </summary>
	public class GetResNames
	{
		#region ERROR_OPTIONS

		/// <summary>
		/// Specifies the valid return values for the NetServerEnum function, which
		/// does not include standard Win32 error codes, such as ERROR_NOT_ENOUGH_MEMORY
		/// </summary>
		public enum NERR : int
		{
			/// <summary>
			/// The operation was successful.
			/// </summary>
			NERR_Success = 0,
			/// <summary>
			/// More data is available. For more information, see the following Remarks
			/// section. 
			/// </summary>
			ERROR_MORE_DATA = 234,
			/// <summary>
			/// There were no network servers found.
			/// </summary>
			ERROR_NO_BROWSER_SERVERS_FOUND = 6118,
			/// <summary>
			/// The specified level parameter is not valid.
			/// </summary>
			ERROR_INVALID_LEVEL = 124,
			/// <summary>
			/// Access is denied.
			/// </summary>
			ERROR_ACCESS_DENIED = 5,
			/// <summary>
			/// An invalid parameter was passed to a service or function.
			/// </summary>
			ERROR_INVALID_PARAMETER = 87,
			/// <summary>
			/// Insufficient memory was available to complete the operation.
			/// </summary>
			ERROR_NOT_ENOUGH_MEMORY = 8,
			/// <summary>
			/// The network is busy.
			/// </summary>
			ERROR_NETWORK_BUSY = 54,
			/// <summary>
			/// The specified path is invalid.
			/// </summary>
			ERROR_BAD_NETPATH = 53,
			/// <summary>
			/// The network is not present or not started.
			/// </summary>
			ERROR_NO_NETWORK = 1222,
			/// <summary>
			/// The combination of parameters supplied in the call to WNetOpenEnum describes
			/// a handle that does not exist.
			/// </summary>
			ERROR_INVALID_HANDLE_STATE = 1609,
			/// <summary>
			/// An extended error occurred. Call WNetGetLastError or FormatMessage to retrieve
			/// the specific extended error.
			/// </summary>
			ERROR_EXTENDED_ERROR = 1208
		}


		#endregion

		#region RESOURCE_OPTIONS

		/// <summary>
		/// Specifies the scope of network enumeration to be performed.
		/// </summary>
		public enum RESOURCE_SCOPE : int
		{
			/// <summary>
			/// Enumerate currently connected resources. Set the dwType and dwUsage members
			/// of the NETRESOURCE structure to zero.
			/// </summary>
			RESOURCE_CONNECTED = 1,
			/// <summary>
			/// Enumerate all network resources.
			/// </summary>
			RESOURCE_GLOBALNET = 2,			
			/// <summary>
			/// Enumerate remembered (persistent) connections. Use WNetRestoreConnection
			/// to restore these.
			/// </summary>
			RESOURCE_REMEMBERED = 3,
			/// <summary>
			/// Enumerate recently used network resources. 
			/// </summary>
			RESOURCE_RECENT = 4,
			/// <summary>
			/// Enumerate resources in the network neighborhood. Set the lpRemoteName member
			/// of the NETRESOURCE structure to the UNC name of the network neighborhood
			/// resource to enumerate. If this member is NULL, the network neighborhood itself
			/// is enumerated. If it is "\\computername" it enumerates the specific computer.
			/// </summary>
			RESOURCE_CONTEXT = 5
		}

		/// <summary>
		/// Specifies the type of network resources to list. Can be any combination of
		/// the following values.
		/// </summary>
		public enum RESOURCE_TYPE : int
		{
			/// <summary>
			/// List all resources.
			/// </summary>
			RESOURCETYPE_ANY = 0x00,
			/// <summary>
			/// List disk resources.
			/// </summary>
			RESOURCETYPE_DISK = 0x01,
			/// <summary>
			/// List printer resources.
			/// </summary>
			RESOURCETYPE_PRINT = 0x02,
			/// <summary>
			/// List Multiple Network Provider (MNP) resources.
			/// </summary>
			RESOURCETYPE_RESERVED = 0x08
		}

		/// <summary>
		/// Specifies the usage of the network resources to list.
		/// </summary>
		public enum RESOURCE_USAGE : int
		{
			/// <summary>
			/// List only connectable resources.
			/// </summary>
			RESOURCEUSAGE_CONNECTABLE = 0x00000001,
			/// <summary>
			/// List only container resources.
			/// </summary>
			RESOURCEUSAGE_CONTAINER = 0x00000002,
			/// <summary>
			/// List only resources that are NOT local devices.
			/// </summary>
			RESOURCEUSAGE_NOLOCALDEVICE = 0x00000004,
			/// <summary>
			/// List only sibling resources.
			/// </summary>
			RESOURCEUSAGE_SIBLING = 0x00000008,
			/// <summary>
			/// List only resources that are currently connected to.
			/// </summary>
			RESOURCEUSAGE_ATTACHED = 0x00000010,
			/// <summary>
			/// List all.
			/// </summary>
			RESOURCEUSAGE_ALL = (RESOURCEUSAGE_CONNECTABLE | RESOURCEUSAGE_CONTAINER | RESOURCEUSAGE_ATTACHED)
		}

		/// <summary>
		/// Specifies the display resource types for use in browsing.
		/// </summary>
		public enum RESOURCE_DISPLAYTYPE : int
		{
			/// <summary>
			/// A generic resource.
			/// </summary>
			RESOURCEDISPLAYTYPE_GENERIC = 0x00,
			/// <summary>
			/// A domain.
			/// </summary>
			RESOURCEDISPLAYTYPE_DOMAIN = 0x01,
			/// <summary>
			/// A server.
			/// </summary>
			RESOURCEDISPLAYTYPE_SERVER = 0x02,
			/// <summary>
			/// A share.
			/// </summary>
			RESOURCEDISPLAYTYPE_SHARE = 0x03,
			/// <summary>
			/// A file resource.
			/// </summary>
			RESOURCEDISPLAYTYPE_FILE = 0x04,
			/// <summary>
			/// A container for groups.
			/// </summary>
			RESOURCEDISPLAYTYPE_GROUP = 0x05,
			/// <summary>
			/// A network.
			/// </summary>
			RESOURCEDISPLAYTYPE_NETWORK = 0x06,
			/// <summary>
			/// The root of the network.
			/// </summary>
			RESOURCEDISPLAYTYPE_ROOT = 7,
			/// <summary>
			/// A shareadmin.
			/// </summary>
			RESOURCEDISPLAYTYPE_SHAREADMIN = 0x08,
			/// <summary>
			/// A directory.
			/// </summary>
			RESOURCEDISPLAYTYPE_DIRECTORY = 0x09,
			/// <summary>
			/// A tree.
			/// </summary>
			RESOURCEDISPLAYTYPE_TREE = 10,
			/// <summary>
			/// A directory of objects.
			/// </summary>
			RESOURCEDISPLAYTYPE_NDSCONTAINER = 11
		}
		#endregion

		#region NETRESOURCE
		/// <summary>
		/// Defines the NetResource structure which is used to store information for
		/// network resource operations. The enumeration related to this information
		/// are on the following pages: RESOURCE_DISPLAYTYPE, RESOURCE_SCOPE, RESOURCE_TYPE,
		/// RESOURCE_USAGE.
		/// </summary>
		public struct NETRESOURCE
		{
			/// <summary>
			/// Field order and sizes mirror the native NETRESOURCE layout. Both PtrToStructure and
			/// the pointer stride in the enumeration loops rely on it.
			/// </summary>
			public RESOURCE_SCOPE dwScope;
			public RESOURCE_TYPE dwType;
			public RESOURCE_DISPLAYTYPE dwDisplayType;
			public RESOURCE_USAGE dwUsage;
			/// <summary>
			/// Strings are read through pointers in the platform character set, matching
			/// CharSet.Auto on the imports.
			/// </summary>
			[MarshalAs(UnmanagedType.LPTStr)] public string lpLocalName;
			[MarshalAs(UnmanagedType.LPTStr)] public string lpRemoteName;
			[MarshalAs(UnmanagedType.LPTStr)] public string lpComment;
			[MarshalAs(UnmanagedType.LPTStr)] public string lpProvider;
		}
		#endregion

		#region Functions

		[DllImport("mpr.dll" ,CharSet=CharSet.Auto)]
		public static extern int WNetEnumResource(IntPtr hEnum, ref int lpcCount, IntPtr lpBuffer, ref int lpBufferSize );
		/// <summary>
		/// lpNetResource is marshaled from whatever object is passed. A NETRESOURCE names the
		/// container to open; null opens the network root.
		/// </summary>
		[DllImport("mpr.dll",CharSet=CharSet.Auto)]
		public static extern int WNetOpenEnum(RESOURCE_SCOPE dwScope, RESOURCE_TYPE dwType, RESOURCE_USAGE dwUsage,
			[In, MarshalAs(UnmanagedType.AsAny)] object lpNetResource, out IntPtr lphEnum );
		[DllImport("mpr.dll",CharSet=CharSet.Auto)]
		public static extern int WNetCloseEnum( IntPtr hEnum);
		[DllImport("mpr.dll",CharSet=CharSet.Auto)]
		public static extern int WNetGetLastError(ref int lpError, [Out] char[] lpErrorBuf, int nErrorBufSize, [Out] char[] lpNameBuf, int nNameBufSize);

		#endregion

		#region Static getting methods

		public static ArrayList LocalIPList;

		/// <summary>
		/// Recursively enumerates a container, adding server names without their leading
		/// backslashes to list. With PermanentAddition, each server is also resolved at once and
		/// its addresses are pushed to StackList for a concurrent consumer.
		/// </summary>
		public static void WNETOE(object o, int inside, ref ArrayList list, bool PermanentAddition, ref ArrayList StackList)
		{
			// Depth limit: levels 0 to 2 are enumerated and deeper containers are ignored.
			if (inside > 2) return;
			int nResult;
			IntPtr hEnum = new IntPtr();
			IntPtr lpBuffer = IntPtr.Zero;
			try{

				nResult = WNetOpenEnum(RESOURCE_SCOPE.RESOURCE_GLOBALNET, RESOURCE_TYPE.RESOURCETYPE_ANY,  RESOURCE_USAGE.RESOURCEUSAGE_ALL, o, out hEnum);
				char[] err;
				char[] ok;
				string errs;
				string oks;
				if (nResult != (int)NERR.NERR_Success)
				{
					Logs.WriteLog(LogMode.Error, "(Net) error wnetopen = " + nResult);
					// Only for this result code is the extended error text fetched and logged;
					// other codes log just the number.
					if (nResult == (int)NERR.ERROR_EXTENDED_ERROR)
					{
						err = new char[2048];
						ok = new char[1024];
						WNetGetLastError(ref nResult, err, err.Length, ok, ok.Length);
						errs = new string(err);
						oks = new string(ok);
						Logs.WriteLog(LogMode.Warning, "(Net) error " + errs + "  :  " + oks);
					}
					return;
				}
				// One buffer is reused for every batch read from this handle.
				int cbBuffer = 16384;
				int cEntries;
				lpBuffer = Marshal.AllocHGlobal(cbBuffer);
				while (true)
				{
					// -1 asks for as many entries as fit in the buffer.
					cEntries = -1;
					// Reset on every pass because the call may overwrite the size.
					cbBuffer = 16384;
					nResult = WNetEnumResource(hEnum, ref cEntries, lpBuffer, ref cbBuffer);
					// Any non-success result ends the enumeration, including the end-of-list code
					// and a single entry too big for the buffer.
					if (nResult != (int)NERR.NERR_Success || cEntries < 1)
					{
						break;
					}
					else
					{
						NETRESOURCE MyNet;

						// Entries lie back to back at the start of the buffer. PtrToStructure
						// copies their strings out before the next call reuses it.
						long ptr = lpBuffer.ToInt64();

						for (int i=0; i<cEntries; i++)
						{
							MyNet = (NETRESOURCE) Marshal.PtrToStructure(new IntPtr(ptr), typeof(NETRESOURCE));
							ptr += Marshal.SizeOf(typeof(NETRESOURCE));

							if (MyNet.dwDisplayType == RESOURCE_DISPLAYTYPE.RESOURCEDISPLAYTYPE_SERVER)
							{
								// Server remote names are UNC, so this drops the two leading
								// backslashes: "\\HOST" becomes "HOST".
								list.Add(MyNet.lpRemoteName.Substring(2));
								if (PermanentAddition)
								{
									ArrayList sl = NetworkResurces.GetIPsByName((string)list[list.Count-1]);
									for (int k = 0; k<sl.Count;k++)
									{
										StackList.Add((string)sl[k]);
									}
								}
							}
							// Any container, servers included, is descended into, bounded by the
							// depth check.
							if (((int) MyNet.dwUsage & (int) RESOURCE_USAGE.RESOURCEUSAGE_CONTAINER) == (int) RESOURCE_USAGE.RESOURCEUSAGE_CONTAINER)
							{
								WNETOE(MyNet, inside+1, ref list, PermanentAddition, ref StackList);
							}

						}
					}
				}
				Marshal.FreeHGlobal(lpBuffer);
				nResult = WNetCloseEnum(hEnum);
			}
			catch(Exception e)
			{
				// An exception anywhere ends this container's enumeration and is only logged.
				// Names added so far stay in list.
				Logs.WriteLog(LogMode.Debug, "(IPRanges) error!! " + e.Message);
				if (lpBuffer != IntPtr.Zero) { Marshal.FreeHGlobal(lpBuffer); WNetCloseEnum(hEnum); }
			}
		}

		/// <summary>
		/// Opens the network root when o is null and descends only into the top-level entry whose
		/// remote name equals templ. Returns an empty list if the root cannot be opened.
		/// </summary>
		public static ArrayList RootWNETOE(object o, string templ, bool PermanentAddition, ref ArrayList StackList)
		{
			ArrayList list = new ArrayList();
			int nResult;
			IntPtr hEnum=new IntPtr();
			IntPtr lpBuffer = IntPtr.Zero;
			try{

				nResult = WNetOpenEnum(RESOURCE_SCOPE.RESOURCE_GLOBALNET, RESOURCE_TYPE.RESOURCETYPE_ANY,  RESOURCE_USAGE.RESOURCEUSAGE_ALL, o, out hEnum);

				if (nResult != (int)NERR.NERR_Success)
				{
					return list;
				}
				int cEntries;

				int cbBuffer = 16384;

				lpBuffer = Marshal.AllocHGlobal(cbBuffer);
				NETRESOURCE MyNet;

				// At most three batches of top-level entries are read.
				for (int j =0; j<3;j++)
				{
					cEntries = -1;
					cbBuffer = 16384;
					nResult = WNetEnumResource(hEnum, ref cEntries, lpBuffer, ref cbBuffer);
					if (nResult != (int)NERR.NERR_Success || cEntries < 1)
					{
						break;
					}
					else
					{						

						long ptr = lpBuffer.ToInt64();

						for (int i=0; i<cEntries; i++)
						{
							MyNet = (NETRESOURCE) Marshal.PtrToStructure(new IntPtr(ptr), typeof(NETRESOURCE));
							ptr += Marshal.SizeOf(typeof(NETRESOURCE));
							if (templ == MyNet.lpRemoteName )
							{
								Logs.WriteLog(LogMode.Debug, "search comps");
								if (((int) MyNet.dwUsage & (int) RESOURCE_USAGE.RESOURCEUSAGE_CONTAINER) == (int) RESOURCE_USAGE.RESOURCEUSAGE_CONTAINER)
								{
									// Enumeration below the matched entry starts at depth 0.
									WNETOE(MyNet, 0, ref list, PermanentAddition, ref StackList);
								}
							}
						}
					}
				}
				Marshal.FreeHGlobal(lpBuffer);
				nResult = WNetCloseEnum(hEnum);
			}
			catch(Exception e)
			{
				Console.WriteLine("error!! " + e.Message);
				if (lpBuffer != IntPtr.Zero) { Marshal.FreeHGlobal(lpBuffer); WNetCloseEnum(hEnum); }
			}
			return list;
		}		
		#endregion
	}
}
