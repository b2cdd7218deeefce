using Microsoft.Win32;
namespace BeldaLio.SearchPanel.Stats
{
	/// <summary>
	/// Summary description for Statistica.
	/// </summary>
	public class Statistica
	{
		#region registryPath
		/// <summary>
		/// Путь к статистике в реестре
		/// </summary>
		private const string registryPath="Software\\BeldaLio\\ANS_3\\Statistica";
		#endregion 

		public Statistica()
		{
		}

		/// <summary>
		/// Count of hosts from last scan
		/// </summary>
		public static string HostsCount
		{
			get 
			{ 
				// Each getter reads the statistics key on every call; a missing value returns an
				// empty string rather than null.
				string str=(string)Registry.GetValue("HKEY_LOCAL_MACHINE\\"+registryPath,"HostsCount",null);
				if(str!=null)
				{
					return str;
				}
				return "";
			}
		}

		/// <summary>
		/// Count of files from last scan
		/// </summary>
		public static string FilesCount
		{
			get 
			{ 
				string str=(string)Registry.GetValue("HKEY_LOCAL_MACHINE\\"+registryPath,"FilesCount",null);
				if(str!=null)
				{
					return str;
				}
				return "";
			}
		}

		/// <summary>
		/// Count of folders from last scan
		/// </summary>
		public static string FoldersCount
		{
			get 
			{ 
				string str=(string)Registry.GetValue("HKEY_LOCAL_MACHINE\\"+registryPath,"FoldersCount",null);
				if(str!=null)
				{
					return str;
				}
				return "";
			}
		}

		/// <summary>
		/// MByte count from last scan
		/// </summary>
		public static string TotalSize
		{
			get 
			{
				string str=(string)Registry.GetValue("HKEY_LOCAL_MACHINE\\"+registryPath,"TotalSize",null);
				if(str!=null)
				{
					return str;
				}
				return "";
			}
		}

		/// <summary>
		/// MP3 Files count from last scan
		/// </summary>
		public static string MP3FilesCount
		{
			get 
			{ 
				string str=(string)Registry.GetValue("HKEY_LOCAL_MACHINE\\"+registryPath,"MP3FilesCount",null);
				if(str!=null)
				{
					return str;
				}
				return "";
			}
		}
	}
}
