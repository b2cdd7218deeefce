/*
 * Carries the known details of one network host in public fields. The DataTable constructor reads
 * only the first row and copies each column whose name matches a case below, so fields without a
 * matching column keep their defaults. The other constructors set just the IP and, optionally, the
 * name. ToString gives a one-line summary.
 */
using System.Data;

namespace BeldaLio.AdvancedNetworkSearch.SearchEngine
{
	/// <summary>
	/// Summary description for HostInfo.
	/// </summary>
	public class HostInfo
	{
		public string NetBiosName;
		public string DnsName;
		public string IP;
		public string Workgroup;
		public string User;
		public string MAC;
		public bool IsActive;
		public bool AllowScan;
		public string LastTimeActive;
		public string Exceptions;
		public string Comment;
		public string PingEvery;
		public string ScanEvery;
		public string NetBiosEvery;
		public string ID;

		/// <summary>
		/// Needs at least one row. AllowScan and IsActive are cast straight to bool, so a DBNull in
		/// either column throws InvalidCastException.
		/// </summary>
		public HostInfo(DataTable table)
		{
			for (int i= 0; i<table.Columns.Count; i++)
			{
				string colname = table.Columns[i].ColumnName;
				switch( colname )
				{
					case "ID":
						ID = table.Rows[0]["ID"].ToString();
                        break;
					case "NetBiosName":
						NetBiosName = table.Rows[0]["NetBiosName"].ToString();
						break;
					case "IP":
						IP = table.Rows[0]["IP"].ToString();
						break;
					case "Workgroup":
						Workgroup = table.Rows[0]["Workgroup"].ToString();
						break;
					case "Exceptions":
						Exceptions = table.Rows[0]["Exceptions"].ToString();
						break;
					case "AllowScan":
						AllowScan = (bool)table.Rows[0]["AllowScan"];
						break;
					case "Comment":
						Comment = table.Rows[0]["Comment"].ToString();
						break;
					case "PingEvery":
						PingEvery = table.Rows[0]["PingEvery"].ToString();
						break;
					case "ScanEvery":
						ScanEvery = table.Rows[0]["ScanEvery"].ToString();
						break;
					case "NetBiosEvery":
						NetBiosEvery = table.Rows[0]["NetBiosEvery"].ToString();
						break;
					case "IsActive":
						IsActive = (bool)table.Rows[0]["IsActive"];
						break;

				}
			}			
		}
		override public string ToString()
		{
			string ret = "";
			ret = "NetBiosName=" + NetBiosName + "; DNS=" + DnsName + "; IP=" +IP +  "; Active=" + IsActive + ";";
			return ret;
		}
		public HostInfo(string ip, string name)
		{
			IP =ip;
			NetBiosName = name;
			// The MAC gets a fixed placeholder here, while the IP-only constructor leaves it null.
			MAC = "00-00";
		}

		public HostInfo(string ip)
		{
			IP = ip;
		}

	}
}
