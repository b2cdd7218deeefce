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
			// Equality ignores order: same type, same count, and every entry of this list found in
			// the other.
			if (List.Count != pt.List.Count) return false;

			foreach (string Str in List)
				if (pt.List.IndexOf(Str) < 0) return false;

			return true;
		}

		private string _re = "";
		public string GetRE
		{
			get
			{
				// The pattern is cached on first read and never rebuilt, so edits to List
				// afterwards are not reflected.
				if (_re.Length > 0) return _re;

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
