/*
 * Runs a background thread that indexes hosts' SMB shares. Start creates the thread on GoScan,
 * which repeats ScanningProc until Kill is set. Each pass fetches hosts due for a share scan and
 * claims one through SetStartHostScanShares. It reads that host's shares with Folder.GetShares,
 * minus the host's permanent exclusions, then saves the tree with UpdateSQL and records the end
 * and total size. A pass returns after the first host whose shares were read; the loop then waits
 * 3 seconds, or 30 seconds when none was. IsScanning, IsSaving and ScaningHost expose progress
 * while a pass runs.
 */
using BeldaLio.AdvancedNetworkSearch.Config;
using System;
using System.Collections;
using System.Threading;

namespace BeldaLio.AdvancedNetworkSearch.SearchEngine
{
    public class SMBScan : ThreadRoutine
    {
        public SMBScan()
        {
        }

        /// <summary>
        /// Kill is cleared before the thread starts, so a stop requested once it runs is kept.
        /// </summary>
        public override void Start()
        {
            Logs.WriteLog(LogMode.Warning, "(SMB) Start thread for search shares");
            this.thread = new Thread(new ThreadStart(this.GoScan));
            this.Kill = false;
            this.thread.Start();
        }

        protected override void GoScan()
        {
            try
            {
                do
                {
                    // True means one host was read and committed, so the next pass starts soon;
                    // false means none was, so the loop waits longer.
                    if (this.ScanningProc())
                    {
                        Thread.Sleep(3000);
                    }
                    else
                    {
                        Thread.Sleep(30000);
                    }
                    this.ScaningHost = " ";
                }
                while (!this.Kill);
                Logs.WriteLog(LogMode.Warning, "(SMB) End thread for search Shares");
            }
            catch (ThreadAbortException exception)
            {
                Logs.WriteLog(LogMode.Error, "(SMB) " + exception.Message);
            }
            catch (Exception exception)
            {
                Logs.WriteLog(LogMode.Error, "(SMB) " + exception.Message);
            }
            // Reached after a normal end of the loop and after either caught exception alike.
            this.SetStop();
        }

        private bool ScanningProc()
        {
            this.IsScanning = true;
            var hostsToSharesScan = ServiceSQL.GetHostsToSharesScan(SearchType.SMB);
            if (hostsToSharesScan.Rows.Count == 0)
            {
                this.IsScanning = false;
                return false;
            }
            for (int i = 0; i < hostsToSharesScan.Rows.Count; i++)
            {
                this.IsScanning = true;
                int hostID = int.Parse(hostsToSharesScan.Rows[i]["ID"].ToString());
                // Hosts for which SetStartHostScanShares does not return true are passed over
                // without a scan.
                if (ServiceSQL.SetStartHostScanShares(hostID, SearchType.SMB))
                {
                    try
                    {
                        this.IsScanning = true;
                        this.ScaningHost = hostsToSharesScan.Rows[i]["IP"].ToString();
                        string server = hostsToSharesScan.Rows[i]["IP"].ToString();
                        // The host's permanent exclusions leave those shares out of the scan.
                        ArrayList exceptions = SharesException.ParseExceptions(hostsToSharesScan.Rows[i]["exceptions"].ToString());
                        Logs.WriteLog(LogMode.Warning, "(SMB) Starting scan " + server + "...");
                        Folder shares = Folder.GetShares(server, exceptions);
                        // A null result covers a blank address, failed enumeration and a host with
                        // no shares. Each is ended with size -1, and the loop then tries the next
                        // host instead of returning.
                        if (shares == null)
                        {
                            ServiceSQL.SetEndHostScanShares(hostID, -1L, SearchType.SMB);
                            Logs.WriteLog(LogMode.Warning, "(SMB) Can't connect to host " + server + ".");
                        }
                        else
                        {
                            // Shares may exist and still none was walked, for example when all
                            // were filtered, excluded or unreadable. Such a host is committed with
                            // size 0 and nothing indexed.
                            if (shares.IsEmpty)
                            {
                                Logs.WriteLog(LogMode.Warning, "(SMB) " + server + " can't connect to host or has no shares.");
                            }
                            else
                            {
                                this.IsSaving = true;
                                this.IsScanning = false;
                                Logs.WriteLog(LogMode.Warning, "(SMB) Scanning " + server + " done");
                                Logs.WriteLog(LogMode.Warning, "(SMB) Indexing " + server);
                                shares.UpdateSQL(hostID, SearchType.SMB);
                                Logs.WriteLog(LogMode.Warning, "(SMB) Indexing " + server + " done");
                            }
                            // The committed size is the sum of the walked shares' totals.
                            ServiceSQL.SetEndHostScanShares(hostID, shares.SizeWithSubDirectory, SearchType.SMB);
                            Logs.WriteLog(LogMode.Warning, "(SMB) Commit " + server + " done");
                            this.ScaningHost = " ";
                            this.IsScanning = false;
                            this.IsSaving = false;
                            this.IsScanning = false;
                            return true;
                        }
                    }
                    catch (Exception exception)
                    {
                        // A host whose scan fails is released like an unreachable one, and the
                        // scan goes on with the next host.
                        Logs.WriteLog(LogMode.Error, "(SMB) " + this.ScaningHost + " " + exception.Message);
                        ServiceSQL.SetEndHostScanShares(hostID, -1L, SearchType.SMB);
                        this.IsSaving = false;
                    }
                }
            }
            // Reached when no host in the table could be read, so GoScan waits the longer
            // interval.
            return false;
        }

        /// <summary>
        /// Tells whether a host row is due: the due time is LastTimeScan plus ScanEvery. An
        /// unparseable LastTimeScan counts as ten years ago and an unparseable ScanEvery as three
        /// days, so a row with both unparseable is always due. For example, a last scan at 08:30
        /// with ScanEvery 00:45:00 is due from 09:15.
        /// </summary>
        private bool CheckHost(System.Data.DataTable table, int index)
        {
            DateTime time;
            try
            {
                time = DateTime.Parse(table.Rows[index]["LastTimeScan"].ToString());
            }
            catch
            {
                time = DateTime.Now.AddYears(-10);
            }
            TimeSpan span;
            try
            {
                span = TimeSpan.Parse(table.Rows[index]["ScanEvery"].ToString());
            }
            catch
            {
                span = TimeSpan.FromDays(3.0);
            }
            DateTime due = time.AddMinutes(span.TotalMinutes);
            return (due <= DateTime.Now);
        }

        public void StopScan()
        {
            // Kill is checked only after a pass and its wait, so the loop ends after the running
            // scan and up to 30 more seconds.
            this.Kill = true;
        }
    }
}
