/*
 * Builds the ASP.NET controls for browsing indexed hosts and their shared folders, and turns
 * search form input into SQL run against either SQL Server or Firebird. The browsing methods read
 * DataTables from Browser and emit tables of links whose query strings carry the host id, path id
 * and search type back to the page given as prefix. QueryParams carries raw request strings: Check
 * replaces nulls and trims, and CreateArray must then run to split them into the search, exclude,
 * filter and excludePath arrays that SqlRequest reads. SqlRequest.GetIDs first runs a word-index
 * query to get name IDs, then a second select that joins shares, paths and hosts for those IDs, in
 * the dialect chosen by Configure.SqlServerType.
 */
using System;
using System.Data;
using System.Drawing;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Collections;
using System.Data.SqlClient;
using FirebirdSql.Data.FirebirdClient;
namespace BeldaLio.SearchPanel.Functions
{
	/// <summary>
	/// Класс для браузера
	/// </summary>
	public class WebBrowser
	{
		/// <summary>
		/// Сгенерировать список хостов по первой букве
		/// </summary>
		/// <param name="letter">First Letter</param>
		/// <param name="prefix">Browse URI</param>
		public static Control GenerateListHost(string letter,string prefix)
		{
			// Each host row becomes a one-cell row linking to prefix+"comp=ID&st=type". Nothing is
			// inserted between prefix and "comp", so prefix must already end in "?" or "&":
			// "browse.aspx?" with ID 5 and type smb gives "browse.aspx?comp=5&st=smb".
			DataTable table=Browser.GetByLetter(letter);
			Table tab=new Table();
			for (int i=0;i<table.Rows.Count;i++)
			{
				TableRow Row=new TableRow();
				TableCell Cell=new TableCell();				
				HyperLink link=new HyperLink();
				string stype=table.Rows[i]["SearchType"].ToString();
				// HyperLink.Text is rendered without encoding, so the DNS name is HTML-encoded
				// here.
				link.Text=HttpUtility.HtmlEncode(table.Rows[i]["DNSName"].ToString()+" ["+stype+"]");
				link.NavigateUrl=prefix+"comp="+table.Rows[i]["ID"].ToString()+"&st="+stype;
				Cell.Controls.Add(link);
				Row.Cells.Add(Cell);
				tab.Rows.Add(Row);
			}
			return tab;
		}
		/// <summary>
		/// Список хостов
		/// </summary>
		/// <param name="ID">ID хоста</param>
		public static Control GenerateListHostByID(string ID, SearchType Type,string prefix,ref string currentHost)
		{
			// A non-numeric ID returns null instead of a control, so callers must check for null.
			// The parsed value is what goes to the query, so "07" is looked up as "7".
			long i=0;
			try
			{
				i=long.Parse(ID);
			}
			catch
			{
				return null;
			}
			DataTable table=Browser.GetListByHostID(i.ToString());
			Table tab=new Table();
			// Reset first so the caller gets an empty string when no row matches.
			currentHost="";		
			// The enum name is lowercased, so SMB becomes "smb", to match the SearchType column
			// stored in the rows.
			string lowertype=Type.ToString().ToLower();
			for (int j=0;j<table.Rows.Count;j++)
			{
				TableRow Row=new TableRow();
				TableCell Cell=new TableCell();			
				HyperLink link=new HyperLink();
				string stype=table.Rows[j]["SearchType"].ToString();
				// The row matching both the requested ID string and the type is the current host.
				// It is shown as plain text and its label is handed back through currentHost,
				// while every other row stays a link.
				if (ID==table.Rows[j]["ID"].ToString() && stype==lowertype)
				{
					Literal str=new Literal();
					currentHost=table.Rows[j]["DNSName"].ToString()+" ["+stype+"]";
					str.Text=HttpUtility.HtmlEncode(currentHost);
					Cell.Controls.Add(str);	
				}
				else
				{
					link.Text=HttpUtility.HtmlEncode(table.Rows[j]["DNSname"].ToString()+" ["+stype+"]");
					link.NavigateUrl=prefix+"comp="+table.Rows[j]["ID"].ToString()+"&st="+stype;
					Cell.Controls.Add(link);	
				}
				Row.Cells.Add(Cell);
				tab.Rows.Add(Row);
			}			
			return tab;
		}
		/// <summary>
		/// Builds a breadcrumb: the host link first, then one link per ancestor folder, each
		/// followed by " / ". The row's idspath and path hold parallel '/'-separated lists of
		/// folder ids and names, so both must split into the same number of pieces.
		/// </summary>
		public static Control GeneratePath(string HostID, string PathID,SearchType Type,string prefix)
		{
			// A bare Control is only a container, so its children render one after another with no
			// wrapping markup.
			Control control=new Control();
			HyperLink link=new HyperLink();

			DataTable table=Browser.GetPaths(HostID,PathID);
			string lowertype=Type.ToString().ToLower();

			// When no path row comes back, the result is an empty container rather than null.
			if (table.Rows.Count==0)
			{
				return control;
			}
			string SPath=table.Rows[0]["idspath"].ToString();
			string str=table.Rows[0]["path"].ToString();
			string[]Path=SPath.Split('/');
			string[]path=str.Split('/');

			// One params object is reused. Each loop pass overwrites PathID, so every link keeps
			// the same computer and type but points at its own level.
			BrowserQueryParams _params=new BrowserQueryParams();			
			_params.Type=Type;
			_params.Computer=HostID;
			link.Text=HttpUtility.HtmlEncode(table.Rows[0]["dnsname"].ToString()+" ["+lowertype+"]");
			link.NavigateUrl=prefix+_params.ToString();
			control.Controls.Add(link);			
			control.Controls.Add(new LiteralControl(" / "));			
			// Starting at 1 and stopping before the last piece drops the empty piece before a
			// leading '/' and also the final piece. For example, "/3/17/" splits into "", "3",
			// "17", "" and yields links for folders 3 and 17.
			for (int i=1;i<Path.Length-1;i++)
			{	
				link=new HyperLink();
				_params.PathID=Path[i];
				link.NavigateUrl=prefix+_params.ToString();
				link.Text=HttpUtility.HtmlEncode(path[i]);
				control.Controls.Add(link);
				control.Controls.Add(new LiteralControl(" / "));
			}
			return control;
		}
		/// <summary>
		/// Produces one data row with Name, Size and Added cells, in the same order as
		/// GenerateHeaderRow.
		/// </summary>
		private static TableRow GenerateRow(DataRow row, int index,SearchType Type,string prefix)
		{
			TableRow Row=new TableRow();
			// Even indexes (0, 2, 4) get the grey background, so the first data row under the
			// header is shaded.
			if (((index) & 0x01)==0) 
			{
				Row.BackColor=Color.FromArgb(238,238,240);
			}
			TableCell Cell;
			Literal str;
			HyperLink link;
			string Extension =row["Type"].ToString();

			string PID=row["ChPathID"].ToString();
			if (PID==null)
				PID="";
			// Type "1" marks a folder. A folder with a child path id becomes a link that opens
			// that path, while files and folders without one show the name as text.
			if (Extension=="1" && PID!="")
			{
				link=new HyperLink();
				BrowserQueryParams _params=new BrowserQueryParams();
				_params.Type=Type;
				_params.Computer=row["HostID"].ToString();
				_params.PathID=PID;								
				// The "|&nbsp;" separator is kept outside the encoding so it renders as markup,
				// while the name itself is escaped.
				link.Text="|&nbsp;"+HttpUtility.HtmlEncode(row["Name"].ToString());
				link.NavigateUrl=prefix+_params.ToString();
				Cell=new TableCell();
				Cell.Controls.Add(link);
				Row.Cells.Add(Cell);
			}
			else
			{			
				str=new Literal();
				str.Text="|&nbsp;"+HttpUtility.HtmlEncode(row["Name"].ToString());
				Cell=new TableCell();
				Cell.Controls.Add(str);
				Row.Cells.Add(Cell);
			}			
			str=new Literal();
			str.Text="|&nbsp;"+HttpUtility.HtmlEncode(Lib.HumanSize(row["Size"].ToString()));
			Cell=new TableCell();
			Cell.Controls.Add(str);
			Row.Cells.Add(Cell);
			str=new Literal();
			str.Text="|&nbsp;"+HttpUtility.HtmlEncode(row["AddedTime"].ToString());
			Cell=new TableCell();
			Cell.Controls.Add(str);
			Row.Cells.Add(Cell);
			return Row;
		}
		/// <summary>
		/// Both ids must parse as int, or the method returns null; the parsed values are sent on as
		/// strings.
		/// </summary>
		public static Control GenerateShares(string HostID, string PathID,SearchType Type,string prefix)
		{
			int hostid=0;
			int pathid=0;
			try
			{
				hostid=int.Parse(HostID);
				pathid=int.Parse(PathID);
			}
			catch 
			{				
				return null;
			}			
			Table tab=new Table();
			DataTable table=Browser.GetFolderByID(hostid.ToString(),
				pathid.ToString(),Type);			
			// The header goes first, and data rows are numbered from 0 for the striping.
			tab.Rows.Add(GenerateHeaderRow());
			for (int i=0;i<table.Rows.Count;i++)
			{
				tab.Rows.Add(GenerateRow(table.Rows[i],i,Type,prefix));
			}
			return tab;
		}
		/// <summary>
		/// Supplies the column captions for GenerateRow; keep the two in the same order when adding
		/// or moving a column.
		/// </summary>
		private  static TableRow GenerateHeaderRow()
		{
			TableRow Row=new TableRow();
			TableCell Cell;
			Literal str=new Literal();
			str.Text="|&nbsp;Name";
			Cell=new TableCell();
			Cell.Controls.Add(str);
			Row.Cells.Add(Cell);
			str=new Literal();
			str.Text="|&nbsp;Size";
			Cell=new TableCell();
			Cell.Controls.Add(str);
			Row.Cells.Add(Cell);
			str=new Literal();
			str.Text="|&nbsp;Added";
			Cell=new TableCell();
			Cell.Controls.Add(str);
			Row.Cells.Add(Cell);
			return Row;
		}
		/// <summary>
		/// Unlike GenerateShares, this passes HostID to Browser without parsing it, and it adds the
		/// header row even when no shares come back.
		/// </summary>
		public static Control GenerateSharesByHost(string HostID,SearchType type,string prefix)
		{
			Table tab=new Table();
			DataTable table=Browser.GetSharesByHostID(HostID,type);
			tab.Rows.Add(GenerateHeaderRow());
			for (int i=0;i<table.Rows.Count;i++)
			{
				tab.Rows.Add(GenerateRow(table.Rows[i],i,type,prefix));
			}
			return tab;
		}		
	}
	/// <summary>
	/// Класс для преобразования параметров запроса из строк в массивы
	/// </summary>
	public class QueryParams
	{
		/// <summary>
		/// Ограничение на размер файла
		/// </summary>
		public string Size;
		/// <summary>
		/// Строка запроса
		/// </summary>
		public string Query;
		/// <summary>
		/// Исключающие слова
		/// </summary>
		public string Exclude;
		/// <summary>
		/// Условия фильтрации
		/// </summary>
		public string Filter;
		/// <summary>
		/// За последние n дней
		/// </summary>
		public string Added;
		/// <summary>
		/// Номер текущей страницы
		/// </summary>
		public string Page;
		/// <summary>
		/// id обрабатываемого источника
		/// </summary>
		public string From;
		/// <summary>
		/// Кол-во запрашиваемых id источников
		/// </summary>
		public string Count;
		/// <summary>
		/// Минимальный размер
		/// </summary>
		public string MinSize;
		/// <summary>
		/// Максимальный размер
		/// </summary>
		public string MaxSize;
		public bool Exact;
		/// <summary>
		/// Terms to find, filled by CreateArray with any leading '+' removed.
		/// </summary>
		public string[] search;
		/// <summary>
		/// Terms written with a leading '-', stored without it.
		/// </summary>
		public string[] exclude;
		/// <summary>
		/// Lowercased file extensions from GetFilter; empty for All, Folders and Files.
		/// </summary>
		public string[] filter;
		/// <summary>
		/// Lowercased words that must not occur in a result's path.
		/// </summary>
		public ArrayList excludePath;
		/// <summary>
		/// Тип сервера Любой,SMB,FTP
		/// </summary>
		public string Type;
		/// <summary>
		/// Parsed form of Type, set by CreateArray.
		/// </summary>
		public SearchType SType;
		/// <summary>
		/// Filter and Type default to All, so ToString emits t= and st= even for an untouched
		/// instance.
		/// </summary>
		public QueryParams()
		{
			Size="";
			Query="";
			Exclude="";
			Filter=SearchConditionType.All.ToString();
			Added="";
			Page="";
			From="";
			Count="";
			MinSize="";
			MaxSize="";
			Exact=false;
			search=null;
			exclude=null;
			filter=null;
			excludePath=null;
			Type=SearchType.ALL.ToString();
			SType=SearchType.ALL;
		}
		/// <summary>
		/// Сгенерировать массивы, представляющие целостную структуру запроса
		/// </summary>
		public void CreateArray()
		{
			// A query of two characters or fewer yields empty search and exclude arrays and
			// returns at once. Filter, excludePath, Added, the sizes and SType are left as they
			// were, and GetIDs then stops because there are no words.
			if (Query.Length>2)
			{
				Query=Lib.ClearSymbols(Query);
				Query=Lib.ClearSpaces(Query);
			}
			else
			{
				search=new string[0];
				exclude=new string[0];
				return;				
			}			
			string[] str=Query.Split(new char[]{' '}, StringSplitOptions.RemoveEmptyEntries);
			int countInclude=0;
			int countExclude=0;
			// The first pass only counts, so the arrays can be sized exactly. A lone "-" or "+" is
			// ignored, a token starting with '-' is an exclusion, and anything else is a search
			// term.
			for (int i=0;i<str.Length;i++)
			{
				if (!((str[i][0]=='-' || str[i][0]=='+') && str[i].Length==1))
					if (str[i][0]=='-')
						countExclude++;
					else
						countInclude++;
			}
			search=new string[countInclude];
			exclude=new string[countExclude];
			countInclude=0;
			countExclude=0;
			// Applies the same tests as the counting pass, now stripping the sign: "foo -bar +baz
			// +" gives search ["foo","baz"] and exclude ["bar"].
			for (int i=0;i<str.Length;i++)
			{
				if (!((str[i][0]=='-' || str[i][0]=='+') && str[i].Length==1))
					if (str[i][0]=='-')
					{
						exclude[countExclude]=str[i].Substring(1);
						countExclude++;
					}
					else
						if(str[i][0]=='+')
					{
						search[countInclude]=str[i].Substring(1);
						countInclude++;
					}
						else 
					{
						search[countInclude]=str[i];
						countInclude++;
					}
			}
			filter=GetFilter(Filter);			
			// A one-character exclude string is dropped.
			if (Exclude.Length<2)
				Exclude="";
			// excludePath is non-null from here on, which GenerateSelect and GenerateFtpSelect
			// rely on when they read its Count.
			excludePath=new ArrayList();
			if (Exclude.Length>0)
			{
				Exclude=Lib.ClearSymbols(Exclude);
				Exclude=Lib.ClearSpaces(Exclude);
				Exclude=Exclude.ToLower();
			}
			if (Exclude.Length>0)
			{
				// Checked again after cleaning, then split on single spaces with empty pieces
				// skipped.
				string[] expath=Exclude.Split(' ');

				for (int i=0;i<expath.Length;i++)
				{
					if (expath[i]!=null && expath[i]!=" " && expath[i]!="")
						excludePath.Add(expath[i].ToLower());
				}
			}
			// The SQL builders splice Added, MinSize and MaxSize into the statement as numbers.
			// Any value that does not parse as a long is therefore cleared here and then adds no
			// condition.
			if (Added.Length>0)
			{
				try
				{
					long.Parse(Added);
				}
				catch
				{
					Added="";
				}
			}
			long size;
			if (MinSize!=null && MinSize.Length>0 && !long.TryParse(MinSize,out size))
				MinSize="";
			if (MaxSize!=null && MaxSize.Length>0 && !long.TryParse(MaxSize,out size))
				MaxSize="";
			// Type is matched case-insensitively, so "ftp" and "Ftp" both pick FTP. Any other
			// value, and a null Type that throws in ToLower, falls back to ALL.
			try
			{
				if (Type.ToLower()==SearchType.SMB.ToString().ToLower())
				{
					SType=SearchType.SMB;
				}
				else
					if (Type.ToLower()==SearchType.FTP.ToString().ToLower())
				{
					SType=SearchType.FTP;
				}
					else
				{
					SType=SearchType.ALL;
				}
			}
			catch
			{
				SType=SearchType.ALL;
			}
		}
		/// <summary>
		/// Сгенерировать массив, представляющий условия фильтрации
		/// </summary>
		/// <param name="SearchCondition">Строка условий фильтрации</param>
		private static string[] GetFilter(string SearchCondition)
		{
			// All, Folders and Files mean no extension list. Any other name is looked up through
			// Configure.GetType and split on spaces and dots, keeping the non-empty pieces in
			// lowercase: ".mp3 .OGG" splits into "", "mp3", "", "OGG" and yields ["mp3","ogg"].
			string[] filter=null;
			if (SearchCondition!=SearchConditionType.All.ToString() &&
				SearchCondition!=SearchConditionType.Folders.ToString() &&
				SearchCondition!=SearchConditionType.Files.ToString())
			{
				string str=Configure.GetType(SearchCondition);
				string[] ftype=str.Split(' ','.');
				int ln=0;
				// Uses two passes: count the non-empty pieces, then fill an array of exactly that
				// size.
				for (int i=0;i<ftype.Length;i++)
				{
					if (ftype[i].Length>0)
						ln++;
				}
				filter=new string[ln];
				ln=0;
				for (int i=0;i<ftype.Length;i++)
				{
					if (ftype[i].Length>0)
						filter[ln++]=ftype[i].ToLower();
				}
			}
			else
			{
				filter=new string[0];
			}	
			return filter;
		}
		/// <summary>
		/// Проверка параметров на Null
		/// </summary>
		public void Check()
		{
			// Replaces nulls with defaults and trims most fields; Page, MinSize and MaxSize are
			// only null-checked.
			if (Size==null) Size="";
			Size=Size.Trim();
			if (Query==null) Query="";
			Query=Query.Trim();
			if (Exclude==null) Exclude="";
			Exclude=Exclude.Trim();		
			if (Filter==null) Filter=SearchConditionType.All.ToString();
			Filter=Filter.Trim();
			if (Added==null) Added="";
			// A zero-day limit means no limit. This test runs before trimming, so only an exact
			// "0" is cleared.
			if (Added=="0") Added="";
			Added=Added.Trim();
			if (Page==null) Page="";
			if (From==null) From="";
			From=From.Trim();
			if (Count==null) Count="";
			Count=Count.Trim();
			if (MinSize==null) MinSize="";
			if (MaxSize==null) MaxSize="";
		}
		/// <summary>
		/// Перегрузка ToString из base класса
		/// </summary>
		/// <returns>Строка запроса</returns>
		public override string ToString()
		{
			// Builds the query string for links. Query and Exclude are URL-encoded, the other
			// fields go in as they are, and Page, MinSize and MaxSize are left out. With Query
			// "foo bar" and the defaults, the result is "q=foo+bar&t=All&st=ALL"; with an empty
			// Query it starts with "&".
			Check();
			string querystr=HttpUtility.UrlEncodeUnicode(Query);
			string exculdestr=HttpUtility.UrlEncodeUnicode(Exclude);
			string str="";
			if (querystr.Length>0)
				str+="q="+querystr;
			if (Filter.Length>0)
				str+="&t="+Filter;
			if (Type.Length>0)
				str+="&st="+Type;
			if (Size.Length>0)
				str+="&s="+Size;
			if (exculdestr.Length>0)
				str+="&e="+exculdestr;
			if (Added.Length>0)
				str+="&a="+Added;
			if (From.Length>0)
				str+="&f="+From;
			if (Count.Length>0)
				str+="&c="+Count;
			return str;
		}
	}
	/// <summary>
	/// Класс работы с БД
	/// </summary>
	public class SqlRequest
	{
		public bool IsOnline=true;
		public string IPPath;
		public string IP;
		public string NamePath;
		public string NetBiosName;
		/// <summary>
		/// Имя файла
		/// </summary>
		public string Name;
		public string AddedTime;
		/// <summary>
		/// Тип ресурсa
		/// 1 - Папка 2 Файл
		/// </summary>
		public byte Type;
		public SearchType SType;

		/// <summary>
		/// Размер папки
		/// </summary>
		public long Size;
		/// <summary>
		/// Размер с учетом подпапок
		/// </summary>
		public long SizeWithSub;
		public long HostID;
		public long ParentID;
		/// <summary>
		/// Экранировать строку для вставки в строковый литерал SQL
		/// </summary>
		private static string EscapeLiteral(string value)
		{
			// Doubles every single quote so the value stays inside a '...' SQL literal, e.g.
			// "O'Brien" becomes "O''Brien"; null becomes an empty string.
			if (value==null)
				return "";
			return value.Replace("'","''");
		}
		/// <summary>
		/// Сгенерировать Select
		/// </summary>
		/// <param name="parameters">Параметры запроса</param>
		/// <param name="ids">ID слов</param>
		/// <returns>Select</returns>
		private static string GenerateSelect(QueryParams parameters,string ids,SearchType Type)
		{			
			// Builds the SQL Server form of the result select. An empty prefix reads the Shares
			// table and "Ftp" reads FtpShares, and the constant SearchType column labels each
			// row's source once GetIDs unions the two. ids is the comma list from GenerateNameIDs,
			// and at most 400 rows come back.
			string type="";
			if (Type==SearchType.FTP)
				type="Ftp";
			string select="";
			select+="SELECT top 400 SharesName.Name , "+type+"shares.Type, "+type+"shares.Size ,  "+type+"shares.AddedTime , \n "+type+"shares.HostID, "+type+"shares.PathID ,  "+type+"shares.Extension ,  SharesPath.Path ,  HostList.IsActive , HostList.DNSName ,  HostList.NetBiosName , HostList.IP ,  '"+Type.ToString()+"' as SearchType \n";			
			select+="  FROM SharesName , "+type+"Shares, SharesPath, hostlist \n";			
			select+=" WHERE "+type+"shares.IsActive = 1 and SharesName.ID IN "+" ( "+ids+" ) \n AND SharesName.ID = "+type+"Shares.NameID \n and SharesPath.PathID = "+type+"Shares.PathID  and "+type+"shares.hostid = hostlist.id \n";
			if (parameters.Added.Length>0)
			{
				// Keeps rows added within the last Added days: the current time must be earlier
				// than AddedTime plus that many days.
				select+=" and getdate() < dateadd(day,"+parameters.Added+","+type+"Shares.AddedTime)  ";
			}
			if (parameters.MaxSize.Length>0)
			{
				select+=" and "+type+"Shares.Size < "+parameters.MaxSize+" ";
				// A size bound limits results to files. This writes into the caller's parameters,
				// so the second select of a union sees Files too, while parameters.filter keeps
				// any extension list CreateArray built.
				parameters.Filter=SearchConditionType.Files.ToString();
			}
			if (parameters.MinSize.Length>0)
			{
				select+=" and "+type+"Shares.Size > "+parameters.MinSize+" ";
				parameters.Filter=SearchConditionType.Files.ToString();
			}
			if (parameters.Filter!=SearchConditionType.All.ToString())
			{
				if (parameters.Filter==SearchConditionType.Folders.ToString())
				{
					select+=" AND Type = '1'";
				}
				else
				{
					select+=" AND Type = '2' "+GenerateExtenFilterCondition(parameters.filter);
				}
			}
			if (parameters.excludePath.Count>0)
			{
				select+=GenerateExcludeFilterCondition(parameters.excludePath);
			}
			return select;
		} 
		/// <summary>
		/// Builds the Firebird form of the select for either share table: FIRST replaces TOP, TYPE
		/// and SIZE are quoted, and IsActive is compared with 'T'. Each id group gets its own inner
		/// select joined by union, and an outer select joins hosts and paths, applies the filters
		/// and keeps the first 300 rows.
		/// </summary>
		private static string GenerateFtpSelect(QueryParams parameters,ArrayList id_groups,SearchType Type)
		{
			string type="";
			if (Type==SearchType.FTP)
				type="Ftp";
			string select="";
			for (int i=0;i<id_groups.Count;i++)
			{
				select+=("SELECT first 300 SharesName.Name , "+type+"shares.\"TYPE\", "+type+"shares.\"SIZE\" ,  "+type+"shares.AddedTime ,  "+type+"shares.HostID, "+type+"shares.PathID ,  "+type+"shares.Extension ,  '"+Type.ToString()+"' as SearchType  FROM SharesName , "+type+"Shares ");
				select+=" WHERE SharesName.ID IN "+" ( "+id_groups[i]+" ) AND SharesName.ID = "+type+"Shares.NameID ";
				select+=" and "+type+"shares.IsActive = 'T' ";
				if ((i+1)<id_groups.Count)
				{
					select+=" union ";					
				}					
			}
			select="SELECT first 300 mytab.* , HostList.IsActive , HostList.DNSName ,  HostList.NetBiosName , HostList.IP ,  SharesPath.Path   from ("+select+" ) mytab , hostlist , sharespath ";
			select+=" where ";
			select+="  sharespath.PathID = mytab.PathID  and mytab.hostid = hostlist.id ";
			if (parameters.Added.Length>0)
			{
				// Adding a number to a Firebird timestamp adds days, so this keeps rows added
				// within the last Added days.
				select+=" and current_timestamp < mytab.AddedTime + ( "+parameters.Added+" ) ";
			}
			if (parameters.MaxSize.Length>0)
			{
				select+=" and mytab.\"SIZE\" < "+parameters.MaxSize+" ";
				parameters.Filter=SearchConditionType.Files.ToString();
			}
			if (parameters.MinSize.Length>0)
			{
				select+=" and mytab.\"SIZE\" > "+parameters.MinSize+" ";
				parameters.Filter=SearchConditionType.Files.ToString();
			}
			if (parameters.Filter!=SearchConditionType.All.ToString())
			{
				if (parameters.Filter==SearchConditionType.Folders.ToString())
				{
					select+=" AND mytab.\"TYPE\" = '1'";
				}
				else
				{
					select+=" AND mytab.\"TYPE\" = '2' "+GenerateExtenFilterCondition(parameters.filter);
				}
			}
			if (parameters.excludePath.Count>0)
			{
				select+=GenerateExcludeFilterCondition(parameters.excludePath);
			}
			return select;
		} 
		/// <summary>
		/// Получить ID слов
		/// </summary>
		public static DataTable GetIDs(QueryParams parameters)
		{
			// Reads search, exclude and filter as CreateArray left them, so CreateArray must have
			// run first.
			string[] words=parameters.search;
			string[] exclude=parameters.exclude;
			string[] filter=parameters.filter;
			string stringsql=FullTextReq(words,exclude,filter);
			DataTable table=new DataTable();
			// No search words means no SQL and an empty table.
			if (stringsql==null)
			{
				return table;
			}		
			DataTable rtable=new DataTable();
			// Each query gets a new connection; Fill opens a closed connection and closes it again
			// when done.
			if (Configure.SqlServerType==SQLServerType.MSSQL)
			{				
				SqlDataAdapter adapter=new SqlDataAdapter();
				adapter.SelectCommand=new SqlCommand();
				adapter.SelectCommand.Connection=new SqlConnection(Configure.ConnectionString);
				adapter.SelectCommand.CommandText=stringsql;
				
				adapter.Fill(rtable);
			}
			else
			{				
				FbDataAdapter adapter=new FbDataAdapter();
				adapter.SelectCommand=new FbCommand();
				adapter.SelectCommand.Connection=new FbConnection(Configure.ConnectionString);
				adapter.SelectCommand.CommandText=stringsql;
				
				adapter.Fill(rtable);
			}
			// When no names match, the second query is skipped.
			if (rtable.Rows.Count==0)
			{			
				return table;
			}
			if (Configure.SqlServerType==SQLServerType.MSSQL)
			{
				// SQL Server takes one IN list, and for ALL the SMB and FTP selects are joined
				// with union.
				string idstr=GenerateNameIDs(rtable);
				SqlDataAdapter adapter=new SqlDataAdapter();
				adapter.SelectCommand=new SqlCommand();
				adapter.SelectCommand.Connection=new SqlConnection(Configure.ConnectionString);
				string select="";
				if (parameters.SType==SearchType.ALL || parameters.SType==SearchType.SMB)
				{
					select+=GenerateSelect(parameters,idstr,SearchType.SMB);
				}
				if (parameters.SType==SearchType.ALL)
				{
					select+="\n union \n";
				}
				if (parameters.SType==SearchType.ALL || parameters.SType==SearchType.FTP)
				{
					select+=GenerateSelect(parameters,idstr,SearchType.FTP);
				}
				adapter.SelectCommand.CommandText=select;				
				adapter.Fill(table);
			}
			else
			{
				// Firebird takes IDs in blocks of 20, each block its own IN list, and the combined
				// union is ordered by name.
				ArrayList idstr=GenerateNameIDs(rtable,20);
			
				FbDataAdapter adapter=new FbDataAdapter();
				adapter.SelectCommand=new FbCommand();
				adapter.SelectCommand.Connection=new FbConnection(Configure.ConnectionString);
				
				string select="";
				if (parameters.SType==SearchType.ALL || parameters.SType==SearchType.SMB)
				{
					select+=GenerateFtpSelect(parameters,idstr,SearchType.SMB);
				}
				if (parameters.SType==SearchType.ALL)
				{
					select+=" union ";
				}
				if (parameters.SType==SearchType.ALL || parameters.SType==SearchType.FTP)
				{
					select+=GenerateFtpSelect(parameters,idstr,SearchType.FTP);
				}
				select="select * from ( "+select+" ) entab order by name  ; ";
				adapter.SelectCommand.CommandText=select;
				
				adapter.Fill(table);
			}
			return table;			
		}
		/// <summary>
		/// Сгенерировать условия для исключения путей из результирующего запроса
		/// </summary>
		private static string GenerateExcludeFilterCondition(ArrayList list)
		{
			// Adds one "not like '%word%'" test per entry, all joined with and. The entries were
			// lowercased in CreateArray, so the Firebird form lowercases the path before
			// comparing, while the SQL Server form compares the path as stored.
			string strr="";
			if (list.Count>0)
			{
				if (Configure.SqlServerType==SQLServerType.MSSQL)
				{
					for (int i=0;i<list.Count;i++)
					{
						strr=strr+" and sharespath.path not like '%"+EscapeLiteral(list[i].ToString())+"%' ";
					}
				}
				else
				{
					for (int i=0;i<list.Count;i++)
					{
						strr=strr+" and lower( sharespath.path ) not like '%"+EscapeLiteral(list[i].ToString())+"%' ";
					}
				}
			}
			return strr;
		}
		/// <summary>
		/// Сгенерировать условия отборта по расширениям
		/// </summary>
		private static string GenerateExtenFilterCondition(string[] filter)
		{
			// An empty list gives no condition; ["mp3","ogg"] gives an "and extension in (...)"
			// clause listing 'mp3' and 'ogg' as quoted literals separated by a comma.
			string str="";
			if (filter.Length>0)
			{
				
				str+=" and extension in ( ";
				for (int i=0;i<filter.Length;i++)
				{
					str=str+" '"+EscapeLiteral(filter[i])+"' ";
					if (i<(filter.Length-1))
					{
						str+=" , ";
					}
				}
				str+=" ) ";
			}
			return str;
		}
		/// <summary>
		/// Собрать id слов в строку
		/// </summary>
		/// <param name="TableIDs">rtable в GetIDs</param>
		/// <returns>id слов в строку </returns>
		private static string GenerateNameIDs(DataTable TableIDs)
		{
			// Lists the first count rows followed by ", ", then the last row without one. With
			// fewer than 500 rows each ID appears once, so IDs 4, 9, 12 give "4, 9, 12 ". With
			// more rows, the first 500 IDs are followed by the last row's ID.
			string str="";
			int count=500;
			if (TableIDs.Rows.Count<count)
			{
				count=TableIDs.Rows.Count-1;
			}
			for (int i=0;i<count;i++)
			{
				str+=TableIDs.Rows[i]["ID"]+", ";
			}
			str+=TableIDs.Rows[TableIDs.Rows.Count-1]["ID"]+" ";
			return str;
		}
		/// <summary>
		/// Собрать id слов в строки блоками
		/// </summary>
		/// <param name="TableIDs">rtable из GetIDs</param>
		/// <param name="block_count">Размер блока</param>
		/// <returns>id слов в строки </returns>
		private static ArrayList GenerateNameIDs(DataTable TableIDs,int block_count)
		{
			// Splits the IDs into strings of up to block_count IDs. Each block takes block_count-1
			// IDs with commas and one more without, stopping once row_count passes count. For 45
			// rows and blocks of 20, count is 44 and three blocks come back, holding rows 0-19,
			// 20-39 and 40-44.
			ArrayList list=new ArrayList();
			string str;
			int count=500;
			if (TableIDs.Rows.Count<count)
			{
				count=TableIDs.Rows.Count-1;
			}
			int block=(TableIDs.Rows.Count/block_count)+1;
			int row_count=0;
			for (int i=0;i<block;i++)
			{
				str="";
				for (int j=0;j<(block_count-1);j++)
				{
					if (row_count>=count)
						break;
					str+=TableIDs.Rows[row_count]["ID"]+",";
					row_count++;					
				}				
				// This test ends the loop when the previous block already used the last row. With
				// 40 rows, for example, the third pass finds nothing left and adds no empty block.
				if (row_count>count)
					break;
				str+=TableIDs.Rows[row_count]["ID"]+" ";
				row_count++;
				list.Add(str);
			}
			return list;
		}
		/// <summary>
		/// Сгенерировать Sql запрос 
		/// </summary>
		/// <param name="words">Искомые слова</param>
		/// <param name="exclude">Исключительные слова</param>
		/// <param name="filter">Слова расширений</param>
		/// <returns>Sql запрос</returns>
		private static string FullTextReq(string[] words,string[] exclude,string[] filter)
		{
			// No search words returns null, which GetIDs takes as nothing to search.
			string stringsql=null;

			if (words.Length==0)
			{
				return null;
			}
			else 
				if (words.Length==1 && exclude.Length==0 && filter.Length==0)
			{
				// A single plain word matches by prefix, so "foo" also finds "football", and the
				// union adds sharesname rows whose name starts with the word; no other case
				// searches names directly.
				stringsql=" select list_accordance.document_id as id  from   list_accordance , list_words ";
				stringsql+=" where  ";
				stringsql+=" list_accordance.word_id = list_words.word_id ";
				stringsql+=" and list_words.word like '"+EscapeLiteral(words[0])+"%' ";
				stringsql+=" union ";
				//ADDED NAME SEARCH WORD
				stringsql+=" select sharesname.id  from sharesname where sharesname.name like '"+EscapeLiteral(words[0])+"%'   ";
			}
			else
			{
				string select="";
				string wherestr="";
				string excludestr="";
				string excludewherestr="";
				int j=0;
				int i=0;
				// Each word becomes a derived table t0, t1, ... of document ids that have a word
				// starting with it. Joining every table to t0 on document_id keeps only documents
				// that contain all the words; for "foo bar" the where clause reads t0.document_id
				// = t1.document_id.
				while (i<words.Length)
				{						
					select+=" ( select  list_accordance.document_id from   list_accordance , list_words ";
					select+=" where   list_accordance.word_id = list_words.word_id ";
					select+=" and  list_words.word like '"+EscapeLiteral(words[i])+"%' ) "+" t"+j+" ";
					if (i>0)
					{
						wherestr+=" t0.document_id = "+"t"+j+".document_id ";
						if (i<(words.Length-1))
						{
							wherestr+=" and ";
						}
					}
					if (i<words.Length-1)
					{
						select+=" , ";
					}
					i++;j++;
				}
				// Extensions are matched exactly, not by prefix, through one more table t_filter
				// joined to t0; with a single word, no "and" is needed before it.
				if (filter.Length>0)
				{
					select+=", ( select  list_accordance.document_id from   list_accordance , list_words ";
					select+=" where   list_accordance.word_id = list_words.word_id ";
					select+=" and  list_words.word in ( ";
					for (int j1=0;j1<filter.Length;j1++)
					{
						select+=" '"+EscapeLiteral(filter[j1])+"' ";
						if (j1<filter.Length-1)
						{
							select+=" , ";
						}
					}
					select+="))  t_filter ";
					if (words.Length>1)
					{
						wherestr+=" and ";
					}
					wherestr+=" t0.document_id = t_filter.document_id  ";
				}
				// Without exclusions, the distinct t0 ids are the result.
				if (exclude.Length==0)
				{
					stringsql=" select  distinct t0.document_id as id from "+select+" where "+wherestr+"  ";;
				}
				else
				{					
					// Exclusions become one not exists test, so a document is dropped when any of
					// its words starts with any excluded term.
					excludestr+=" select  list_accordance.document_id from   list_accordance , list_words ";
					excludestr+=" where   list_accordance.word_id = list_words.word_id and ( ";
					int k=0;
					while (k<exclude.Length)
					{							
						excludestr+=" list_words.word like '"+EscapeLiteral(exclude[k])+"%' ";
						if (k<(exclude.Length-1))
						{
							excludestr+=" or ";
						}							
						k++;j++;
					}
					excludestr+=" ) ";
					excludewherestr+= " t0.document_id = t"+j+".document_id ";					
					stringsql=" select  distinct  tob.document_id as id from  ";
					// With one word and no filter there is no join condition, so the inner select
					// has no where clause.
					if (wherestr!="")
					{						
						stringsql+=" ( select  t0.document_id from "+select +" ";						
						stringsql+=" where "+wherestr+" ) tob  ";
					}
					else
					{
						stringsql+=" ( select  t0.document_id from "+select +" ";						
						stringsql+="  ) tob  ";
					}	
					stringsql+=" where not exists ( "+excludestr;
					stringsql+=" and tob.document_id = list_accordance.document_id ) ";					
				}
			}
			// Both dialects cap the ID list, at 450 rows on SQL Server and 300 on Firebird.
			if (Configure.SqlServerType==SQLServerType.MSSQL)
			{
				stringsql=" select  top 450 * from ( "+stringsql+" ) theendtable ; ";				
			}
			else
			{
				stringsql=" select  first 300 * from ( "+stringsql+" ) theendtable ; ";												
			}
			return stringsql;
		}
	}
}
