/*
 * Runs a background loop that indexes FTP hosts listed in the database. Each pass asks ServiceSQL
 * for hosts due for a share scan and claims one with SetStartHostScanShares. It walks that host's
 * tree through Folder.GetFtpShares, saves the tree with UpdateSQL and records the end and total
 * size with SetEndHostScanShares. A pass stops after the first host whose tree was read; the loop
 * then waits 3 seconds, or 30 seconds when no host was read. IsScanning, IsSaving and ScaningHost
 * report progress, and StopScan sets Kill to end the loop.
 */
namespace BeldaLio.AdvancedNetworkSearch.SearchEngine
{
    using BeldaLio.AdvancedNetworkSearch.Config;
    using System;
    using System.Data;
    using System.Threading;

    public class FTPScan : ThreadRoutine
    {
        public FTPScan()
        {
        }

        protected override void GoScan()
        {
            try
            {
                do
                {
                    // True means one host was read and committed, so the next pass starts soon;
                    // false means none was, so the loop backs off for longer.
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
                Logs.WriteLog(LogMode.Warning, "(FTP) End thread for search Shares");
            }
            catch (ThreadAbortException exception)
            {
                Logs.WriteLog(LogMode.Error, "(FTP) " + exception.Message);
            }
            catch (Exception exception)
            {
                Logs.WriteLog(LogMode.Error, "(FTP) " + exception.Message);
            }
            // Reached after a normal end of the loop and after either caught exception alike.
            this.SetStop();
        }

        private bool ScanningProc()
        {
            this.IsScanning = true;
            DataTable hostsToSharesScan = ServiceSQL.GetHostsToSharesScan(SearchType.FTP);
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
                if (ServiceSQL.SetStartHostScanShares(hostID, SearchType.FTP))
                {
                    try
                    {
                        this.IsScanning = true;
                        this.ScaningHost = hostsToSharesScan.Rows[i]["IP"].ToString();
                        string server = hostsToSharesScan.Rows[i]["IP"].ToString();
                        Logs.WriteLog(LogMode.Warning, "(FTP) Starting scan " + server + "...");
                        Folder ftpShares = Folder.GetFtpShares(server);
                        // A null tree means the connection failed. The host is ended with size -1
                        // and the loop moves on to the next host instead of returning.
                        if (ftpShares == null)
                        {
                            Logs.WriteLog(LogMode.Warning, "(FTP) " + server + " can't connect to host.");
                            ServiceSQL.SetEndHostScanShares(hostID, -1L, SearchType.FTP);
                        }
                        else
                        {
                            // An empty tree is still committed below with its size, but nothing is
                            // indexed.
                            if (ftpShares.IsEmpty)
                            {
                                Logs.WriteLog(LogMode.Warning, "(FTP) " + server + " can't connect to host or has no shares.");
                            }
                            else
                            {
                                this.IsSaving = true;
                                this.IsScanning = false;
                                Logs.WriteLog(LogMode.Warning, "(FTP) Scanning " + server + " done");
                                Logs.WriteLog(LogMode.Warning, "(FTP) Indexing " + server);
                                ftpShares.UpdateSQL(hostID, SearchType.FTP);
                                Logs.WriteLog(LogMode.Warning, "(FTP) Indexing " + server + " done");
                            }
                            // The committed size is the root's SizeWithSubDirectory, the sum of
                            // the sizes of every file kept by the walk.
                            ServiceSQL.SetEndHostScanShares(hostID, ftpShares.SizeWithSubDirectory, SearchType.FTP);
                            Logs.WriteLog(LogMode.Warning, "(FTP) Commit " + server + " done");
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
                        Logs.WriteLog(LogMode.Error, "(FTP) " + this.ScaningHost + " " + exception.Message);
                        ServiceSQL.SetEndHostScanShares(hostID, -1L, SearchType.FTP);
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
        /// days, so a row with both unparseable is always due. For example, a last scan at 10:00
        /// with ScanEvery 02:00:00 is due from 12:00.
        /// </summary>
        private bool CheckHost(DataTable table, int index)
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
