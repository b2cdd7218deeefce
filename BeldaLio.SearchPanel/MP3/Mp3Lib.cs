/*
 * Runs the MP3 tag search and renders the result as ASP.NET controls. FindMp3Files normalises the
 * parameters, relies on the connection flag left by Configure.CheckConnection, and calls
 * RunMP3Query, which builds one SQL statement for the configured server kind with word filters
 * from GeneratLikeCondition. Rows are grouped by file name and size: each file gets a header row
 * from ShowMP3Head and a nested table with one link row per location. A missing connection, errors
 * and empty results come back as message controls inside a plain parent Control.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Collections;
using FirebirdSql.Data.FirebirdClient;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using BeldaLio.SearchPanel.Functions;
namespace BeldaLio.SearchPanel.MP3
{
	public class Mp3lib
	{
		/// <summary>
		/// Maps a genre number to a name by its position in a fixed list; a number at or past the
		/// end gives null, and callers pass only non-negative numbers.
		/// </summary>
		public static string GetGenre(int genre)
		{
			string[] genreList= new string[]{	"Blues",	"Classic Rock",	"Country",	"Dance",	"Disco",	"Funk",	"Grunge",
													"Hip-Hop",	"Jazz",	"Metal",	"New Age",	"Oldies",	"Other",	"Pop",	"R&B",
													"Rap",	"Reggae",	"Rock",	"Techno",	"Industrial",	"Alternative",	"Ska",	
													"Death Metal",	"Pranks",	"Soundtrack",	"Euro-Techno",	"Ambient",	"Trip-Hop",	"Vocal",
													"Jazz+Funk",	"Fusion",	"Trance",	"Classical",	"Instrumental",	"Acid",	"House",	
													"Game",	"Sound Clip",	"Gospel",	"Noise",	"Alt. Rock",	"Bass",	"Soul",	
													"Punk",	"Space",	"Meditative",	"Instrumental Pop",	"Instrumental Rock",	"Ethnic",	"Gothic",	
													"Darkwave",	"Techno-Industrial",	"Electronic",	"Pop-Folk",	"Eurodance",	"Dream",	"Southern Rock",	
													"Comedy",	"Cult",	"Gangsta Rap",	"Top 40",	"Christian Rap",	"Pop/Funk",	"Jungle",	
													"Native American",	"Cabaret",	"New Wave",	"Psychedelic",	"Rave",	"Showtunes",	"Trailer",	
													"Lo-Fi",	"Tribal",	"Acid Punk",	"Acid Jazz",	"Polka",	"Retro",	"Musical",
													"Rock & Roll",	"Hard Rock",	"Folk",	"Folk/Rock",	"National Folk",	"Swing",	"Fast-Fusion",
													"Bebob",	"Latin",	"Revival",	"Celtic",	"Bluegrass",	"Avantgarde",	"Gothic Rock",
													"Progressive Rock",	"Psychedelic Rock",	"Symphonic Rock",	"SlowRock",	"Big Band",	"Chorus",
													"Easy Listening",	"Acoustic",	"Humour",	"Speech",	"Chanson",	"Opera",	"Chamber Music",
													"Sonata",	"Symphony",	"Booty Bass",	"Primus",	"Porn Groove",	"Satire",	"Slow Jam",
													"Club",	"Tango",	"Samba",	"Folklore",	"Ballad",	"Power Ballad",	"Rhythmic Soul",	
													"Freestyle",	"Duet",	"Punk Rock",	"DrumSolo",	"A Cappella",	"Euro-House",	"Dance Hall",
													"Goa",	"Drum & Bass",	"Club-House",	"Hardcore",	"Terror",	"Indie",	"BritPop",	
													"Negerpunk",	"Polsk Punk",	"Beat",	"Christian Gangsta Rap",	"Heavy Metal",	"Black Metal",	"Crossover",
													"Contemporary Christian",	"Christian Rock",	"Merengue",	"Salsa",	"Thrash Metal",	"Anime",	"JPop",
													"Synthpop"
				};
			if(genre>=genreList.Length)return null;
			return genreList[genre];
		}

		/// <summary>
		/// Returns the results table when anything is shown, otherwise a container with one or two
		/// message controls.
		/// </summary>
		public static Control FindMp3Files(MP3QueryParams parameters)
		{
			parameters.Check();
			parameters.CreateArray();

			Control parent=new Control();
			
			// The flag is not re-tested here, so CheckConnection must have run earlier.
			if(!Configure.IsConnection)
			{
				parent.Controls.Add(Lib.NoConnection());
				parent.Controls.Add(Lib.Error(Configure.Message));
				return parent;
			}

			// run query
			DataTable res;
			try
			{
				res=RunMP3Query(parameters);
			}
			catch(Exception e)
			{
				parent.Controls.Add(Lib.Error(e.Message));
				return parent;
			}

			if(res==null)
			{
				parent.Controls.Add(Lib.Error("Inside Error"));
				return parent;
			}

			if(res.Rows.Count==0)
			{
				parent.Controls.Add(Lib.FoundNothing());
				return parent;
			}

			Table t=new Table();
			TableCell cell;
			TableRow row;

			string name;
			long size;
			string title,artist, albom;
			int genre=-1,year=-1;
			ArrayList list=new ArrayList();
			// The MP3Test list records each file already shown, so a later row with the same name
			// and size is skipped.
			for(int i=0;i<res.Rows.Count;i++)
			{
				// Rows whose columns cannot be read are skipped; an unparsable Size, Year or Genre
				// becomes 0, -1 or -1.
				try
				{
					name=res.Rows[i]["Name"].ToString();
					try{size=long.Parse(res.Rows[i]["Size"].ToString());}catch{size=0;}
					try{year=int.Parse(res.Rows[i]["Year"].ToString());}catch{year=-1;}
					title=res.Rows[i]["Title"].ToString();
					albom=res.Rows[i]["Albom"].ToString();
					artist=res.Rows[i]["Artist"].ToString();
					try{genre=int.Parse(res.Rows[i]["Genre"].ToString());}catch{genre=-1;}
				}catch{continue;}
				
				// проверить возможность объединения записей
				bool flag=false;
				for(int j=0;j<list.Count;j++)
				{
					if(((MP3Test)list[j]).Compare(name,size)){
						flag=true;
						break;
					}
				}
				if(flag)continue;

				// для тех, что не объединили
				{
					MP3Test test=new MP3Test(name,size);
					list.Add(test);

					Table t1=new Table();
					int k=0;
					// Scans from the current row to the end and gathers every location of the same
					// file into t1.
					for(int j=i;j<res.Rows.Count;j++)
					{
						try
						{
							// Here a Size that does not parse skips the row instead of counting as
							// 0.
							if(!test.Compare(res.Rows[j]["Name"].ToString(),long.Parse(res.Rows[j]["Size"].ToString())))continue;
						}
						catch{continue;}
						string type;
						string path;
						string virtPath;
						string downloadPath="";
						string explorerPath="";

						type=res.Rows[j]["SearchType"].ToString();
						path=res.Rows[j]["PATH"].ToString();
						string serverName;
						string ip=res.Rows[j]["IP"].ToString();

						if(type==SearchType.SMB.ToString())
						{
							serverName=res.Rows[j]["NetBiosName"].ToString();
							virtPath="file://"+serverName+path+name;
							explorerPath=@"\\"+serverName+(path+name).Replace('/','\\');
							downloadPath="file://"+ip+path+name;
						}
						else
						{
							// Any other type is treated as FTP and uses the DNS name.
							serverName=res.Rows[j]["DNSName"].ToString();
							virtPath="ftp://"+serverName+path+name;
							explorerPath="ftp://"+serverName+path+name;
							downloadPath="ftp://"+ip+path+name;
						}
						string _isActive = res.Rows[j]["IsActive"].ToString();
						bool isActive;
						// Any text starting with T counts as active, which covers both 'T' and
						// True.
						if(_isActive.Length>0 && _isActive[0]=='T')isActive=true;
						else isActive=false;

						// вывести вверху данные
						if(t1.Rows.Count==0)
						{
							// The header is added only with the first matching location, so a file
							// with no readable location shows nothing.
							t.Rows.Add(ShowMP3Head(name,size,title,artist,albom,genre,year));
						}
						// основной вывод
						row = new TableRow();

						cell=new TableCell();
						HyperLink linkPic=new HyperLink();
						if(isActive)
						{
							linkPic.ImageUrl=@"./images/online.gif";
							linkPic.Text="Online. Open in Windows Explorer.";
						}
						else
						{
							linkPic.ImageUrl=@"./images/offline.gif";
							linkPic.Text="Offline";
						}
						linkPic.NavigateUrl=downloadPath;	
						cell.Controls.Add(linkPic);
						cell.Width=Unit.Pixel(25);
						row.Cells.Add(cell);

						cell=new TableCell();
						
						HyperLink link=new HyperLink();
						link.Text=HttpUtility.HtmlEncode(explorerPath);
						link.NavigateUrl=virtPath;
						cell.Controls.Add(link);
						row.Cells.Add(cell);

						k++;
						t1.Rows.Add(row);
					}
					if(t1.Rows.Count>0)
					{
						row = new TableRow();
						cell=new TableCell();
						cell.Controls.Add(t1);
						row.Cells.Add(cell);
						t.Rows.Add(row);
					}
				}
			}

			// If every row was skipped, the empty table is replaced by the nothing-found message.
			if(t.Rows.Count==0)
			{
				parent.Controls.Add(Lib.FoundNothing());
				return parent;
			}

			return t;
		}

		/// <summary>
		/// Show Header of MP3
		/// </summary>
		/// <param name="name">name</param>
		/// <param name="size">size</param>
		/// <param name="Title">title</param>
		/// <param name="Artist">artist</param>
		/// <param name="Albom">album</param>
		/// <param name="genre">genre</param>
		/// <param name="year">year</param>
		/// <returns></returns>
		private static TableRow ShowMP3Head(string name, long size,
			string Title, string Artist, string Albom, int genre,int year)
		{
			TableRow row;
			row = new TableRow();

			TableCell cell=new TableCell();

			// An empty album or artist shows as unknown, and an empty title drops the song line.
			if(Albom.Length==0)Albom="unknown";
			if(Artist.Length==0)Artist="unknown";
	
			string gen;
			Literal link=new Literal();
			link.Text = "";
			if(Title.Length>0)
			{
				link.Text+="<b>Song: </b>"+HttpUtility.HtmlEncode(Title)+"  ";
			}
			link.Text+="<table border=\"0\"><tr><td width=\"300\">";
			link.Text+="<b>Artist:</b> "+HttpUtility.HtmlEncode(Artist)+"  ";
			link.Text+="</td><td>";
			// A genre or year of -1 leaves its cell empty; a genre past the end of the list shows
			// unknown.
			if(genre>=0)
			{
				gen=GetGenre(genre);
				if(gen!=null)
					link.Text+="<b>Genre:</b> "+gen+"  ";
				else
					link.Text+="<b>Genre:</b> unknown  ";
			}
			link.Text+="</td></tr><tr><td>";
			link.Text+="<b>Albom:</b> "+HttpUtility.HtmlEncode(Albom)+" ";
			link.Text+="</td><td>";
			if(year>=0)
			{
				link.Text+="<b>Year:</b> "+year+"  ";
			}
			link.Text+="</td></tr></table>";

			cell.Controls.Add(link);
			cell.Font.Name="Arial";

			row.Cells.Add(cell);

			return row;
		}


		/// <summary>
		/// Runs the MP3 search query
		/// </summary>
		/// <param name="parameters"></param>
		/// <returns></returns>
		private static DataTable RunMP3Query(MP3QueryParams parameters)
		{
			// Builds one SELECT of at most 400 rows joining names, tags, paths and hosts, using
			// TOP for SQL Server and FIRST for Firebird, and keeps active tags tested as 1 or 'T'
			// depending on the server kind.
			string query="";
			string condText="";
			string cond="";

			// using query in SMB
			if(Configure.SqlServerType == SQLServerType.MSSQL)
			{
				query = "SELECT top 400 ";
			}
			else
			{
				query = "SELECT first 400 ";
			}
			query+=@" SharesName.Name ,
 mp3tegs.""SIZE"" ,mp3tegs.Title , mp3tegs.Artist , mp3tegs.Albom, 
 mp3tegs.Genre, mp3tegs.""Year"",  mp3tegs.HostID, mp3tegs.PathID , 
 SharesPath.Path , 
 HostList.IsActive , HostList.DNSName ,  HostList.NetBiosName , HostList.IP ,  'SMB' as SearchType 
  FROM SharesName ,mp3tegs, SharesPath, hostlist 
";

			query+=" WHERE ";
			if(BeldaLio.SearchPanel.Functions.Configure.SqlServerType == SQLServerType.MSSQL)
			{
				query+=" mp3tegs.IsActive = 1 ";
			}
			else
			{
				query+=" mp3tegs.IsActive = 'T' ";
			}
			// JOIN 
			query+=" AND SharesName.ID = mp3tegs.NameID "+
				"\n and SharesPath.PathID = mp3tegs.PathID and mp3tegs.hostid = hostlist.id \n";

			// condition

			// step 2: search word
			if(parameters.search.Length>0)
			{
				// search and exclude must come from CreateArray, since they start as null.
				condText=GeneratLikeCondition(parameters.search,true,BeldaLio.SearchPanel.Functions.Configure.SqlServerType);
				if(condText.Length>0)
				{
					cond+=" and ("+condText+") ";
				}
			}
			// step 2: exclude word
			if(parameters.exclude.Length>0)
			{
				condText=GeneratLikeCondition(parameters.exclude,false,BeldaLio.SearchPanel.Functions.Configure.SqlServerType);
				if(condText.Length>0)
				{
					cond+=" and ("+condText+") ";
				}
			}

			if(parameters.Genre.Length>0)
			{
				// Genre and Year go in as bare numbers, relying on Check having cleared anything
				// that does not parse.
				cond+="\n and genre = "+parameters.Genre+" ";
			}
			if(parameters.Year.Length>0)
			{
				cond+="\n and \"Year\" = "+parameters.Year+" ";
			}
			query+=cond;

			query+="\n order by sharesname.name , \"SIZE\" ; ";

			DataTable t=new DataTable();

			if(Configure.SqlServerType == BeldaLio.SearchPanel.Functions.SQLServerType.MSSQL)
			{
				SqlDataAdapter mda=new SqlDataAdapter();
				mda.SelectCommand=new SqlCommand();
				mda.SelectCommand.Connection=new SqlConnection(Configure.ConnectionString);
				mda.SelectCommand.CommandText=query;
				// Fill opens and closes the new connection itself.
				mda.Fill(t);
			}
			else
			{
				FbDataAdapter mda=new FbDataAdapter();
				mda.SelectCommand=new FbCommand();
				mda.SelectCommand.Connection=new FbConnection(Configure.ConnectionString);
				mda.SelectCommand.CommandText=query;
				mda.Fill(t);
			}
			return t;
		}

		/// <summary>
		/// Makes one parenthesised group per word, joined by AND. Inside a group the three tag
		/// fields are joined by OR for wanted words and by AND for excluded ones, so an excluded
		/// word must be absent from all three. E.g. the wanted words a and b on SQL Server give
		/// (Title like '%a%' or Artist like '%a%' or Albom like '%a%') and the same group for b.
		/// Single quotes in a word are doubled.
		/// </summary>
		private static string GeneratLikeCondition(string[] list, bool need,BeldaLio.SearchPanel.Functions.SQLServerType SqlType)
		{
			string cond="";
			string[] fields=new string[]{"Title","Artist","Albom"};
			if(list.Length>0)
			{
				for(int i=0;i<list.Length;i++)
				{
					// Firebird lowercases both the field and the word, changing the caller's array
					// in place.
					if(SqlType==BeldaLio.SearchPanel.Functions.SQLServerType.Embedded)
					{
						list[i]=list[i].ToLower();
					}
					if(i>0)cond+=" and ";
					cond+=" ( ";
					for(int j=0;j<fields.Length;j++)
					{
						if(j>0)
						{
							if(need)
							{
								cond+=" or ";
							}
							else
							{
								cond+=" and ";								
							}
						}

						if(SqlType==BeldaLio.SearchPanel.Functions.SQLServerType.MSSQL)
						{
							cond+=fields[j];
						}
						else
						{
							cond+=" lower("+fields[j]+" ) ";
						}
						
						cond+=(need?" like ":" not like ")+" '%"+list[i].Replace("'","''")+"%' ";
					}
					cond+=" ) ";
				}
			}
			return cond;
		}
	
	}
}
