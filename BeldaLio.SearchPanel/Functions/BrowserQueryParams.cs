/*
 * Holds the parameters of a browse request: Check turns null or malformed fields into usable
 * values, and ToString then writes them as a query string. ToString reads each field's Length, so
 * null fields must first be cleared by Check or the constructor.
 */
using System;

namespace BeldaLio.SearchPanel.Functions
{
	/// <summary>
	/// 
	/// BrowserQueryParams
	/// 
	/// </summary>
	public class BrowserQueryParams
	{
		/// <summary>
		/// Computer IP Number
		/// </summary>
		public string Computer;
		public string PathID;
		public string Letter;
		public SearchType Type;
		/// <summary>
		/// default constructor
		/// </summary>
		public BrowserQueryParams()
		{
			Computer="";
			PathID="";
			Letter="";
			Type=SearchType.SMB;
		}
		public void Check()
		{
			//Computer
			if(Computer==null)
			{
				Computer="";
			}
			// Computer and PathID are kept only if they parse as a long; any other text becomes
			// empty.
			try
			{
				long.Parse(Computer);
			}
			catch
			{
				Computer="";
			}

			//PathID
			if(PathID==null)
			{
				PathID="";
			}
			try
			{
				long.Parse(PathID);
			}
			catch
			{
				PathID="";
			}

			//Letter
			if(Letter==null)
			{
				Letter="";
			}
			if(Letter.Length>1)
			{
				Letter=Letter.Substring(0,1);
			}

			if(Type==SearchType.Null) 
			{
				Type=SearchType.SMB;
			}
		}

		public override string ToString()
		{
			string queryText="";
			// With the defaults this yields only st=smb, because empty fields add no pair.
			queryText+="st="+Type.ToString().ToLower();
			if(Computer.Length>0)
			{
				queryText+="&comp="+Computer;
			}
			if(PathID.Length>0)
			{
				queryText+="&pid="+PathID;
			}
			if(Letter.Length>0)
			{
				queryText+="&letter="+Letter;
			}

			return queryText;
		}
	}
}
