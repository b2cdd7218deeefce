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
				// Each getter opens or creates the statistics key on every call; a missing value
				// returns an empty string rather than null.
				RegistryKey rk=Registry.LocalMachine.CreateSubKey(registryPath);
				string str=(string)rk.GetValue("HostsCount");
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
				RegistryKey rk=Registry.LocalMachine.CreateSubKey(registryPath);
				string str=(string)rk.GetValue("FilesCount");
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
				RegistryKey rk=Registry.LocalMachine.CreateSubKey(registryPath);
				string str=(string)rk.GetValue("FoldersCount");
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
				RegistryKey rk=Registry.LocalMachine.CreateSubKey(registryPath);
				string str=(string)rk.GetValue("TotalSize");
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
				RegistryKey rk=Registry.LocalMachine.CreateSubKey(registryPath);
				string str=(string)rk.GetValue("MP3FilesCount");
				if(str!=null)
				{
					return str;
				}
				return "";
			}
		}
	}
}
