/*
 * Discovers the network: the Windows network browse in GetResNames yields server names, DNS turns
 * them into addresses, and the addresses are merged into ranges written a.b.c.x-y. GetResources
 * runs GetNames, waits, then runs GetIPs and GetIPRanges, and returns IPRanges. The exclusion flag
 * and the local address list are static, so every instance shares them, as does the static
 * GetIPsByName, which the browse calls.
 */
using System;
using System.Net;
using System.Collections;
using System.Threading;

using System.Net.Sockets;
using BeldaLio.AdvancedNetworkSearch.Config;

namespace BeldaLio.AdvancedNetworkSearch.SearchEngine
{
	/// <summary>
	/// Summary description for NetworkResurces.
	/// </summary>
	public class NetworkResurces
	{
		public bool IsSearching;

		public static  bool ExcludeLocalIPs;
		public static ArrayList LocalIPList;

		public ArrayList NamesList;
		public ArrayList IPList;
		public ArrayList IPRanges;

		/// <summary>
		/// Excluding overload; a null LocalIPs keeps the stored list. GetNames makes the browse
		/// push each server's addresses onto StackList, and this method then polls every 5 ms until
		/// StackList is empty. Nothing here removes items, so it waits for another party to drain
		/// the list.
		/// </summary>
		public ArrayList GetResources(ArrayList LocalIPs, ref ArrayList StackList)
		{
			ExcludeLocalIPs = true;
			if (LocalIPs != null) LocalIPList = LocalIPs;
			IsSearching = true;
			GetNames(ref StackList);
			while(StackList.Count != 0)
			{
				Thread.Sleep(5);
			}
			GetIPs();
			GetIPRanges();
			IsSearching = false;
			return IPRanges;
		}
		/// <summary>
		/// Turns exclusion off, swallows failures from resolving and merging, and writes each range
		/// to the SQL log.
		/// </summary>
		public ArrayList GetResources(ref ArrayList StackList)
		{
			ExcludeLocalIPs = false;
			Logs.WriteLog(LogMode.Info, "(INFO) Detecting network.");
			IsSearching = true;
			GetNames(ref StackList);
			while(StackList.Count != 0)
			{
				Thread.Sleep(5);
			}
			try{

				GetIPs();
				GetIPRanges();
			}
			catch{}
			IsSearching = false;
			for (int i=0; i<IPRanges.Count; i++)
			{
				ServiceSQL.WriteLog("(IPRanges) " + IPRanges[i]);
			}
			Logs.WriteLog(LogMode.Info, "(INFO) Detecting network...done.");
			return IPRanges;
		}

		public static ArrayList GetLocalIPs()
		{
			ArrayList ips = new ArrayList();
			try
			{

				IPHostEntry hostEntry = Dns.GetHostEntry(Dns.GetHostName());
				for (int i=0; i<hostEntry.AddressList.Length; i++)
				{
					ips.Add(hostEntry.AddressList[i].ToString());
				}
			}
			catch {}
			return ips;
		}
		
		
		private bool IsLocalIPs(string ip)
		{
			for (int i=0; i<LocalIPList.Count; i++)
			{
				if ((string)LocalIPList[i] == ip )return true;
			}
			return false;
		}

		public NetworkResurces()
		{
			IsSearching = false;
			NamesList = new ArrayList();
			IPList =new ArrayList();
			IPRanges = new ArrayList();
			// This resets the shared static list, clearing any local addresses stored by an
			// earlier call.
			LocalIPList = new ArrayList();
		}

		public void GetNames(ref ArrayList IPStack)
		{
			try{
			// Only the network entry whose remote name equals this text is walked; true makes the
			// browse resolve each server onto IPStack.
			NamesList = GetResNames.RootWNETOE( null, "Microsoft Windows Network", true, ref IPStack );
			}
			catch {}

		}

		/// <summary>
		/// A failed DNS lookup yields an empty list. Addresses that Configuration.invalidIPRange
		/// reports are dropped, and so are addresses that string-equal a local address while
		/// excluding.
		/// </summary>
		public static ArrayList GetIPsByName(string name)
		{
			ArrayList localips = new ArrayList();
			bool Exclude = ExcludeLocalIPs;
			if (Exclude) localips = LocalIPList;
			ArrayList IPList = new ArrayList();
			try
			{
				IPHostEntry IP = Dns.GetHostEntry(name);
				for (int j=0; j<IP.AddressList.Length; j++)
				{
					if (!Configuration.invalidIPRange(IP.AddressList[j].ToString()))
					{
						if (Exclude)
						{
							bool exsist = false;
							for (int l=0; l<localips.Count; l++)
							{
								if ((string)localips[l] == IP.AddressList[j].ToString())
								{
									exsist = true;
									break;
								}
							}
							if (exsist) continue;
						}
						IPList.Add(IP.AddressList[j].ToString());
					}
				}
			}
			catch {}
			for (int k=0; k<IPList.Count; k++)
			{
				Logs.WriteLog(LogMode.Debug, "(IPRanges) " + name + " has ip " + IPList[k]);
			}
			return IPList;
		}

		public void GetIPs()
		{
			IPList = new ArrayList();
			for (int i=0; i<NamesList.Count; i++)
			{
				string name = (string)NamesList[i];
				ArrayList list = GetIPsByName(name);
				for (int j = 0; j<list.Count;j++)
				{
					IPList.Add((string)list[j]);
				}
			}			
		}

		public void GetIPRanges()
		{
			for (int i=0; i<IPList.Count;i++)
			{
				bool need = false;
				for (int j=0; j<IPRanges.Count; j++)
				{
					if ( SearchInIPRange((string)IPList[i], (string)IPRanges[j]))
					{
						need = true;
						break;
					}
				}
				if (!need)
				{
					if (IPRanges.Count == 0 ) 
					{
						IPRanges.Add(IPList[i]);
					}
					else
					{
						bool find = false;
						byte[] ip = ParseIPs((string)IPList[i]);
						for (int j=0; j<IPRanges.Count; j++)
						{
							byte[] range = ParseIPs((string)IPRanges[j]);
							if ((range[0] == ip[0]) && (range[1] == ip[1]) &&
								(range[2] <= ip[2]) && (range[3] >= ip[3]))
							{
								if (range[4] > ip[4])
								{
									string numip = range[0].ToString() + "." + range[1].ToString() + "." + range[2].ToString()
										+ "." + ip[4].ToString() + "-" + range[5].ToString();
									IPRanges[j] = numip;
									find = true;
								}
								if (range[5] < ip[5])
								{
									string numip = range[0].ToString() + "." + range[1].ToString() + "." + range[2].ToString()
										+ "." + range[4].ToString() + "-" + ip[5].ToString();
									IPRanges[j] = numip;
									find = true;
								}

							}
						}
						if (!find)
						{
							IPRanges.Add(IPList[i]);
						}
					}
				}
			}
			if (ExcludeLocalIPs)
			{
				for (int i=0; i<LocalIPList.Count; i++)
				{
					string ip = (string)LocalIPList[i];
					for (int j=0; j<IPRanges.Count; j++)
					{
						string range = (string)IPRanges[j];
						if (SearchInIPRange(ip, range))
						{						
							byte[] r = ParseIPs(range);
							byte[] p = ParseIPs(ip);
							string newrange = r[0].ToString() + "." +r[1].ToString() + "." +r[2].ToString()
								+ ".";

							if (r[4] == p[4] && r[5] == p[5])
							{
								IPRanges.RemoveAt(j);
								j--;
							}
							else if (r[4] == p[4])
							{
								if (r[4] != 255)
								{
									r[4]++;
									newrange = newrange + r[4].ToString() + "-" + r[5].ToString();
									IPRanges[j] = newrange;
								}
								else
								{
									IPRanges.RemoveAt(j);
									j--;
								}
							}
							else if (r[5] == p[5])
							{
								if (r[5] != 0)
								{
									r[5]--;
									newrange = newrange + r[4].ToString() + "-" + r[5].ToString();
									IPRanges[j] = newrange;
								}
								else
								{
									IPRanges.RemoveAt(j);
									j--;
								}
							}
							else
							{
								p[4] --;
								p[5] ++;
								if (r[4] != p[4])
								{
									IPRanges[j] = newrange + r[4].ToString() + "-" + p[4].ToString();
								}
								else
								{
									IPRanges[j] = newrange + r[4].ToString(); 
								}
								if (r[5] != p[5])
								{
									newrange = newrange + p[5].ToString() + "-" + r[5].ToString();
								}
								else
								{
									newrange = newrange + p[5].ToString(); 
								}
								IPRanges.Add(newrange);
							}
						}
					}
				}

			}


		}


		public bool SearchInIPRange(string ip, string iprange)
		{
			byte[] range = ParseIPs(iprange);
			byte[] p = ParseIPs(ip);
			if (range[0] != p[0])return false;
			if (range[1] != p[1])return false;
			if ((range[2] > p[2]) || (range[3] < p[3])) return false;
			if ((range[4] > p[4]) || (range[5] < p[5])) return false;
			return true;
		}

		private byte[] ParseIPs(string IPs)
		{
			byte[] ret = new byte[6];
			string[] ips = IPs.Split('.');
			string[] ip;
			for (int i =0; i<ips.Length;i++)
			{
				string num = ips[i];
				if ((i> 1) && (num.IndexOf("-") >= 0))
				{
					ip = num.Split('-');
					try
					{
						ret[i*2 - 2] = Byte.Parse(ip[0]);
						ret[i*2 - 1] = Byte.Parse(ip[1]);
					}
					catch {};

				}
				else
				{
					try
					{
						if (i<2)ret[i] = Byte.Parse(num);
						else {ret[i*2 - 2] = Byte.Parse(num);ret[i*2 - 1] = Byte.Parse(num);}
					}
					catch {};
				}
			}
			return ret;
		}
	}
}
