/*
 * Pings queued addresses and saves the results in batches. Addresses are queued with Add, Start
 * captures the configured timeout, and GoScan skips addresses Configuration rejects, appends one
 * PingInfo per pinged address to List and passes List to ServiceSQL.UpdatePingInfo at each batch
 * end. Pinger wraps one Ping and counts only an IPStatus.Success reply as up.
 */
using System;
using System.Collections;
using BeldaLio.AdvancedNetworkSearch.Config;

namespace BeldaLio.AdvancedNetworkSearch.SearchEngine
{
    public class ScanPing : ThreadRoutine
    {
		private int timeOut;
		private ArrayList ListToScan;
		public ArrayList List;

		public ScanPing()
		{
            List = new ArrayList();
			ListToScan = new ArrayList();
		}
 
		public void Add(string IPs)
		{
			ListToScan.Add(IPs);
		}
		
		public void Start()
		{
            // The timeout is read once here, so a configuration change during a run does not
            // affect it.
            timeOut = Configuration.PingTimeOut;
			base.Start();
		}

		/*@Update Data Methods*/

		private bool UpdatePingInfo()
		{
			ScaningHost = " ";
			try
			{
				Logs.WriteLog(LogMode.Verbose,"(Ping) Start save Ping");
                ServiceSQL.UpdatePingInfo(List);
                Logs.WriteLog(LogMode.Verbose,"(Ping) End save Ping");
			}
			catch(Exception e)
			{
				Logs.WriteLog(LogMode.Error,"(Ping) Save Error: " + e.Message);
				return false;
			}
			return true;
		}
		
		/*@Scan Methods *****/

		protected override void GoScan()
		{
			try
			{
				Logs.WriteLog(LogMode.Info,"(Ping) starting Ping");
				for(int index = 0; index < ListToScan.Count;index++)
				{
					try
					{
						IsScanning = true;
						string ipNumb = (string)ListToScan[index];
						if(!Configuration.invalidIPRange(ipNumb))
						{
							PingHosts(ipNumb);
						}
						IsScanning = false;
						//Save From Ping

						if(List.Count >= 45 || index >= ListToScan.Count - 1  )
						{
							// A batch is saved once List holds 45 results or at the last address;
							// with 100 valid addresses, saves happen after indexes 44, 89 and 99,
							// the last carrying 10 results.
							IsSaving = true;
							if(!UpdatePingInfo())
							{
								Kill = true;   
							}
							// The batch is cleared even when the save failed, so those results are
							// dropped rather than retried.
							List.Clear();
							IsSaving = false;
						}

						if(Kill)
						{
						IsScanning = false;
						IsSaving = false;
							break;
						}
					}
					catch(Exception e)
					{
						// An exception for one address is logged and the loop moves on to the
						// next.
						Logs.WriteLog(LogMode.Error,"(Ping) GOin Error:" + e.Message);
					}
				}
				Logs.WriteLog(LogMode.Info,"(Ping) finished Ping");
			}
			catch(Exception e)
			{
				Logs.WriteLog(LogMode.Error,"(Ping) GO Error:" + e.Message);
			}
			SetStop();
		}

		public void PingHosts(string IPs)
		{
			PingInfo ipinfo;
			
			bool isHostUp = GarveLor.PingComp(IPs, timeOut);
			
			ipinfo = new PingInfo( IPs, isHostUp);
			List.Add(ipinfo);
		}
		
		public void Clear()
		{
			List.Clear();
		}

		public void ClearListToScan()
		{
			ListToScan.Clear();
		}
    }

    /// <summary>
    /// Data for ping host
    /// </summary>
    public class PingInfo
    {
        public string Name;
        public bool IsActive;

        public PingInfo(string name,bool isActive)
        { 
            Name = name;
            IsActive = isActive;
        }
    }

    internal class Pinger
    {
        private System.Net.NetworkInformation.Ping p;
        public int TimeWait = 500;

        public Pinger()
        {
            // This replaces the 500 from the field initializer, so the parameterless constructor
            // waits 1000 ms.
            TimeWait = 1000;
            p = new System.Net.NetworkInformation.Ping();
        }

        public Pinger(int TimeOut)
        {
            TimeWait = TimeOut;
            p = new System.Net.NetworkInformation.Ping();
        }

        public bool PingHost(string host)
        {
            try
            {
                System.Net.NetworkInformation.PingReply result = p.Send(host, TimeWait);
                if (result.Status == System.Net.NetworkInformation.IPStatus.Success)
                    return true;
                else
                    return false;
            }
            catch { }
            // Any exception from Send, such as for an unresolvable host name, is swallowed and
            // reported as not reachable.
            return false;
        }

    }
}
