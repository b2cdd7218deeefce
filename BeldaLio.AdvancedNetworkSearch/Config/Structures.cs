using System;
using System.Collections.Generic;

namespace BeldaLio.AdvancedNetworkSearch.Config
{
	#region FTP Filter Type

	public class FTPFilter
	{
		#region Фильтр по типу файла

		/// <summary>
		/// Тип фильтра по файлам: NoFilter, InList, ExceptList
		/// </summary>
		public FileFilterType FileFilter;
		/// <summary>
		/// Список фильтров
		/// </summary>
		public System.Collections.ArrayList List;

		#endregion

		public FTPFilter()
		{
			FileFilter = FileFilterType.NoFilter;
			List = new System.Collections.ArrayList();
		}

		public FTPFilter(FTPFilter Filter)
		{
			FileFilter = Filter.FileFilter;
			// Clone gives a separate list, so editing the copy's List leaves the source unchanged.
			List = (System.Collections.ArrayList) Filter.List.Clone();
		}

		public override bool Equals(object obj)
		{
			FTPFilter pt = (FTPFilter) obj;

			if (FileFilter != pt.FileFilter) return false;
			// Equality ignores order: same type, same count, and each entry of this list matched
			// by its own entry of the other, so repeated entries count.
			if (List.Count != pt.List.Count) return false;

			System.Collections.ArrayList rest = (System.Collections.ArrayList) pt.List.Clone();
			foreach (string Str in List)
			{
				if (rest.IndexOf(Str) < 0) return false;
				rest.Remove(Str);
			}

			return true;
		}

		private string _re = "";
		private string _reList = null;
		public string GetRE
		{
			get
			{
				// The pattern is cached and rebuilt once the entries of List have changed.
				string entries = String.Join("\n", List.ToArray());
				if (_re.Length > 0 && entries == _reList) return _re;

				// An empty List yields an empty string, which is also never cached.
				string Ret = "";
				for (int i = 0; i < List.Count; i++)
				{
					string Str = List[i].ToString();
					if (i > 0) Ret += "|";
					Ret += "(" + Str + ")";
				}
				// Escaping dots before expanding stars matters: a mask "*.txt" becomes
				// "(.*\.txt)"; reversing the order would turn the inserted ".*" into "\.*".
				Ret = Ret.Replace(".", @"\.");
				Ret = Ret.Replace("*", ".*");
				// Lowercasing means matches only hold against lowercased names.
				Ret = Ret.ToLower();
				_re = Ret;
				_reList = entries;
				return Ret;
			}
		}
	}

	#endregion

	#region SMB Filter Type

	public class SMBFilter : FTPFilter
	{
		/// <summary>
		/// Тип поиска по расшаренным и/или скрытым папкам: COMMON, HIDDEN, ALL
		/// </summary>
		public FolderFilterType FolderFilter;

		public SMBFilter()
		{
			FolderFilter = FolderFilterType.ALL;
			List = new System.Collections.ArrayList();
			FileFilter = FileFilterType.NoFilter;
		}

		public SMBFilter(SMBFilter Filter)
		{
			FileFilter = Filter.FileFilter;
			List = (System.Collections.ArrayList) Filter.List.Clone();
			FolderFilter = Filter.FolderFilter;
		}

		public override bool Equals(object obj)
		{
			SMBFilter pt = (SMBFilter) obj;

			if (FolderFilter != pt.FolderFilter) return false;

			return base.Equals(obj);
		}
	}

	#endregion

	/// <summary>
	/// Типы поиска: FTP, SMB
	/// </summary>
	public enum SearchType 
	{ 
		/// <summary>
		/// Поиск по SMB (FileShare) серверу
		/// </summary>
		SMB = 1, 
		/// <summary>
		/// Поиск по ftp серверу
		/// </summary>
		FTP = 2
	};

	#region SQL server types structures

	public enum SQLServerType
	{
		MSSQL = 1,
		MySQL = 2,
		Embedded = 3,
		None = 10
	}

	#endregion



	/// <summary>
	/// ALL is COMMON|HIDDEN, so flag tests against ALL match both.
	/// </summary>
	[Flags]
	public enum FolderFilterType { COMMON = 1, HIDDEN = 2, ALL = 3 };
	public enum FileFilterType { NoFilter = 1, InList = 2, ExceptList = 3 };
}
