/*
 * Appends timestamped lines to a text file, dropping messages whose level exceeds
 * Configuration.LogMode; CreateLog picks and probes the file, later writes go there, and write
 * errors are swallowed.
 */
using System.IO;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.CompilerServices;
using BeldaLio.AdvancedNetworkSearch.Config;

namespace BeldaLio.AdvancedNetworkSearch.SearchEngine
{
	public class Logs
	{

		static string logFile = "log.txt";

		public static bool CreateLog()
		{
			string exe = Assembly.GetExecutingAssembly().Location;
			string path = Path.GetDirectoryName(exe);
			return CreateLog(path + "\\log.txt");
		}

		[MethodImpl(MethodImplOptions.Synchronized)]
		public static bool CreateLog(string fileName)
		{
			try
			{
				// Appending nothing creates the file if absent and tests write access, so logFile
				// changes only when this succeeds.
				File.AppendAllText(fileName, "");
				logFile = fileName;
				return true;
			}
			catch
			{
				return false;
			}
		}

		[MethodImpl(MethodImplOptions.Synchronized)]
		public static void WriteLog(string str)
		{
			try
			{
				File.AppendAllText(logFile, System.DateTime.Now.ToString() + "  " + str + "\r\n");
			}
			catch
			{
			}
		}

		public static void WriteLog(LogMode mode, object str)
		{
			// With a configured level of 2, System, Error and Info pass; Warning and above return
			// here.
			if ( (int)mode > Configuration.LogMode) return;

			WriteLog(str.ToString());
		}
		

	}

	public enum LogMode
	{
		System = 0,
		Error,
		Info,
		Warning,
		Verbose,
		Debug
	}
}
