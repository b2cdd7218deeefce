/*
 * Holds the fields of an MP3 search form. Check normalises them, CreateArray splits the query into
 * words to find and words to exclude, and ToString writes the fields back as a URL query string.
 * Check should run before CreateArray, which reads Query.Length.
 */
using System;
using System.Web;

namespace BeldaLio.SearchPanel.MP3
{
	/// <summary>
	/// 
	/// MP3QueryParams
	/// 
	/// </summary>
	public class MP3QueryParams
	{
		public string Size;
		public string Query;
		public string Title;
		public string Artist;
		public string Year;
		public string Genre;
		public string Albom;
		public string Page;
		public string From;
		public string Count;
		public string[] search;
		public string[] exclude;

		/// <summary>
		/// default constructor
		/// </summary>
		public MP3QueryParams()
		{
			Query="";
			Year="";
			From="";
			Count="";
			Genre="";
			Page="";
			search=null;
			exclude=null;
		}
		/// <summary>
		/// Queries of two characters or fewer give empty arrays. Otherwise a leading minus sends a
		/// word to exclude and a leading plus is dropped, e.g. the words rock, -live and +band give
		/// search {rock, band} and exclude {live}.
		/// </summary>
		public void CreateArray()
		{
			if(Query.Length>2)
			{
				Query=Functions.Lib.ClearSymbols(Query);
				Query=Functions.Lib.ClearSpaces(Query);
			}
			else
			{
				search=new string[0];
				exclude=new string[0];
				return;
			}

			
			string[] arr=Query.Split(new char[]{' '}, StringSplitOptions.RemoveEmptyEntries);
			int s=0,e=0;
			for(int i=0;i<arr.Length;i++)
			{
				// A lone + or - is ignored; the first pass only counts, so both arrays are sized
				// exactly before filling. Empty words were dropped by the split.
				if((arr[i][0]=='-' || arr[i][0]=='+') && arr[i].Length==1)
				{
				}
				else 
				{
					if(arr[i][0]=='-')
					{
						e++;
					}
					else
					{
						s++;
					}
				}
			}
			search=new string[s];
			exclude=new string[e];

			s=0;
			e=0;
			for(int i=0;i<arr.Length;i++)
			{
				if((arr[i][0]=='-' || arr[i][0]=='+') && arr[i].Length==1)
				{
				}
				else
				{
					if(arr[i][0]=='-')
					{
						exclude[e]=arr[i].Substring(1);
						e++;
					}
					else if(arr[i][0]=='+')
					{
						search[s]=arr[i].Substring(1);
						s++;
					}
					else
					{
						search[s]=arr[i];
						s++;
					}
				}
			}
		}

		/// <summary>
		/// Nulls become empty; Year is kept only if it parses as a long and Genre only if it parses
		/// as a byte, e.g. a Genre of 300 is cleared.
		/// </summary>
		public void Check()
		{
			if(Query==null)
			{
				Query="";
			}
			Query=Query.Trim();

			if(Year==null)
			{
				Year="";
			}
			Year=Year.Trim();
			if(Year!="")
			{
				try
				{
					long.Parse(Year);
				}
				catch
				{
					Year="";
				}
			}

			if(Genre==null)
			{
				Genre="";
			}
			Genre=Genre.Trim();
			if(Genre!="")
			{
				try
				{
					byte.Parse(Genre);
				}
				catch
				{
					Genre="";
				}
			}

			if(Page==null)
			{
				Page="";
			}
			if(From==null)
			{
				From="";
			}
			if(Count==null)
			{
				Count="";
			}
		}
		/// <summary>
		/// Перевод в строку
		/// </summary>
		/// <returns></returns>
		public override string ToString()
		{
			// Only Query is URL-encoded; Page and the tag fields are not written.
			string QueryCoded=HttpUtility.UrlEncodeUnicode(Query);
			
			string queryText="q=" + QueryCoded + "&y=" + Year
				+ "&g=" + Genre + "&f=" + From + "&c=" + Count;

			return queryText;
		}
	}
}
