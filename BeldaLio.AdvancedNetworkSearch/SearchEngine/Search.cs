/*
 * Runs a network search engine whose main loop, on its own thread, starts and reaps scanner
 * workers (ping, SMB, FTP and NetBios) held in a shared CollecterThreads list, and runs database
 * upkeep on timers. StartSearch resets every timer and launches ProccesSearch, which polls every
 * 100 ms: the Proccesing methods remove finished workers, and the Periodic methods start new
 * workers or jobs once their interval has passed. Status is the shared switch that the public stop
 * and pause methods flip from the caller's thread and that the loop reads to decide what to run
 * and when to exit. Statistics, full-text catalog updates and network detection each run on a
 * separate thread whose field is cleared when the job ends.
 */
using System;
using System.Data;
using System.Collections;
using System.Threading;


using BeldaLio.AdvancedNetworkSearch.Config;
namespace BeldaLio.AdvancedNetworkSearch.SearchEngine
{
    public class Search
    {
        /// <summary>
        /// Every running worker with its type. The Periodic methods add to it, and the Proccesing
        /// methods remove workers whose Destroyed flag is set.
        /// </summary>
        private CollecterThreads threads;

        /// <summary>
        /// Read by the main loop on every pass. Stoped ends the loop, Paused skips all starting and
        /// upkeep, and Waiting skips only the start of new workers.
        /// </summary>
        public SearchThreadState Status;
        /// <summary>
        /// Set by a soft stop and cleared by StartSearch, so that PauseSearch can return a paused
        /// engine to Waiting rather than Running.
        /// </summary>
        private bool Wait;

        /// <summary>
        /// Throttle stamps. Each one holds the last time its method ran past the interval check,
        /// and StartSearch resets them all to the start time.
        /// </summary>
        private DateTime LastTimePing;
        private DateTime LastTimeShare;
        private DateTime LastTimeNetBios;

        private DateTime LastTimePeriodicPing;
        private DateTime LastTimePeriodicShares;
        private DateTime LastTimeDelete;
        private DateTime LastTimePeriodicFtpShares;
        private DateTime LastTimeFtpShare;
        /// <summary>
        /// Stamp for the database log shrink. Because StartSearch sets it, the first shrink comes
        /// three hours after a start.
        /// </summary>
        private DateTime LastTimeShrink;


        /// <summary>
        /// True from the moment a ping batch starts until ProccesingPing finds no ping workers
        /// left, so only one batch of ping workers exists at a time.
        /// </summary>
        private bool LockPeriodicPing;
        
        public DataTable TableImage;

        private Thread StatisticThread;
        private Thread UpdateFullTextCatalogThread;
        private Thread GetResursesThread;

        /// <summary>
        /// Hosts that GetResurses finds. PeriodicNetBios takes one per call from the front and
        /// moves it into Configuration.IPRange.
        /// </summary>
        private ArrayList NetBiosStack;
        Thread SearchServiceThread;

        /// <summary>
        /// The engine starts out Stoped with an empty worker list and an empty host stack, and the
        /// log is created here, before any method writes to it.
        /// </summary>
        public Search()
        {
            threads = new CollecterThreads();

            Status = SearchThreadState.Stoped;

            NetBiosStack = new ArrayList();

            Logs.CreateLog();
        }

        /// <summary>
        /// Lets a host tell whether it can close: true only when the main loop is stopped or was
        /// never started.
        /// </summary>
        public bool MayClose
        {
            get
            {
                if (Status == SearchThreadState.Stoped)
                    return true;
                else
                    return false;
            }
        }

        /// <summary>
        /// Body of the main loop thread. Processing runs even while paused, so finished workers are
        /// still removed. The periodic services run when the engine is Running or Waiting, and new
        /// workers start only while it is Running.
        /// </summary>
        public void ProccesSearch()
        {
            do
            {
                // A 100 ms tick. Each called method also has its own interval check, so most calls
                // return at once.
                Thread.Sleep(100);
                #region PERIODIC MAIN SERVICE

                try
                {
                    #region PROCCESING
                    ProccesingPing();
                    ProccesingNetBios();
                    ProccesingShares();
                    ProccesingFtpShares();
                    #endregion
                }
                catch (Exception exp)
                {
                    Logs.WriteLog(LogMode.System, "Proccesing block Error: " + exp.Message);
                }

                //if job is done
                if (Status == SearchThreadState.Waiting && threads.Count == 0)
                {
                    Status = SearchThreadState.Stoped;
                }

                #region thread starter

                if (Status != SearchThreadState.Paused)
                {
                    // Reached when HardStopSearch sets Stoped, or when the check above has just
                    // ended a soft stop.
                    if (Status == SearchThreadState.Stoped)
                        break;

                    #region PERIODIC SERVICE
                    try
                    {
                        PeriodicUpdateFullTextCatalog();
                        PeriodicDelete();
                        PeriodicStatistic();
                    }
                    catch (Exception exp)
                    {
                        Logs.WriteLog(LogMode.System, "Periodic service Error: " + exp.Message);
                    }
                    #endregion

                    if (Status != SearchThreadState.Waiting)
                    {
                        #region Periodic Thread Starter
                        try
                        {
                            PeriodicPing();
                            PeriodicShares();
                            PeriodicFtpShares();
                            PeriodicNetBios();
                        }
                        catch (Exception exp)
                        {
                            Logs.WriteLog(LogMode.System, "Periodic main Error: " + exp.Message);
                        }
                        #endregion
                    }
                }
                #endregion

                #endregion
            } while (Status != SearchThreadState.Stoped);

            #region Last check to complete all work
            // After the loop ends, keeps removing finished ping, NetBios and share workers for
            // about one second before the list is cleaned.
            DateTime endTime = DateTime.Now.AddSeconds(1);
            do
            {
                ProccesingPing();
                ProccesingNetBios();
                ProccesingShares();
                Thread.Sleep(100);
            } while (endTime > DateTime.Now);
            #endregion

            // Clears the worker list once the loop is over.
            threads.Clean();

            Logs.WriteLog(LogMode.Info, "Network search engine stoped");
        }

        public void StartSearch()
        {
            // A start is ignored unless the engine is Stoped, so only one main loop runs.
            if (Status != SearchThreadState.Stoped)
                return;

            // Without a database connection nothing is started and Status stays Stoped.
            if (!Configuration.CheckDatabaseConnection())
            {
                ServiceSQL.WriteLog("Can't connect to SQL Server");
                return;
            }

            LastTimePing = DateTime.Now;
            LastTimeShare = DateTime.Now;
            LastTimeNetBios = DateTime.Now;

            LastTimePeriodicPing = DateTime.Now;
            LastTimePeriodicShares = DateTime.Now;
            LastTimeDelete = DateTime.Now;
            LastTimePeriodicFtpShares = DateTime.Now;
            LastTimeFtpShare = DateTime.Now;
            LastTimeShrink = DateTime.Now;

            // Called before the loop thread starts, after every throttle stamp has been reset to
            // now.
            ServiceSQL.SetIsNotScanning();
            //Start main loop
            try
            {
                SearchServiceThread = new Thread(new ThreadStart(ProccesSearch));

                // Status is set before the loop thread starts, because the loop exits as soon as
                // it sees Stoped. A new start forgets an earlier soft stop.
                Status = SearchThreadState.Running;
                Wait = false;

                SearchServiceThread.Start();
            }
            catch (Exception exp)
            {
                Logs.WriteLog(LogMode.Info, "Failed to start Search Engine: " + exp.Message);
            }

            // Written even when the thread start above threw.
            Logs.WriteLog(LogMode.Info, "Network search engine started");


            #region NetBios
            try
            {
                //Start Detect Resourses
                if (Configuration.AutoDetectIPs)
                {
                    try
                    {
                        GetResursesThread = new Thread(new ThreadStart(GetResurses));
                        GetResursesThread.Start();
                    }
                    catch (Exception exp)
                    {
                        Logs.WriteLog(LogMode.Info, "(IPRanges) Start Error: " + exp.Message);
                    }
                }
                else
                {
                    // Moving the stamp back 25 minutes makes the 20-minute check in
                    // PeriodicNetBios pass at once. Example: a last scan at 10:00 becomes 9:35,
                    // plus 20 minutes gives 9:55, which is already past.
                    Configuration.LastTimeNetBios = Configuration.LastTimeNetBios.AddMinutes(-25);
                    PeriodicNetBios();
                }
            }
            catch { }
            #endregion
        }

        /// <summary>
        /// Runs on GetResursesThread. It fills NetBiosStack through the ref argument and stores the
        /// ranges it returns as Configuration.IPRange. Clearing the field at the end lets
        /// HardStopSearch skip a thread that has already finished.
        /// </summary>
        private void GetResurses()
        {
            Logs.WriteLog(LogMode.Info, "(IPRanges) Starting detect network...");
            try
            {
                NetworkResurces resources = new NetworkResurces();
                Configuration.IPRange = resources.GetResources(ref this.NetBiosStack);
            }
            catch (Exception exp)
            {
                Logs.WriteLog(LogMode.Error, "(IPRanges) GetResurses Error: " + exp.Message);
            }
            Logs.WriteLog(LogMode.Info, "(IPRanges) Finished detect network");
            GetResursesThread = null;
        }

        /// <summary>
        /// Each worker is told to finish its current scan and then end. Waiting stops new workers
        /// from starting, and the loop sets Stoped once the list is empty.
        /// </summary>
        public void SoftStopSearch()
        {
            if (Status == SearchThreadState.Stoped)
                return;

            // Walks the list backwards with null checks, and swallows any error from a single
            // worker so that the rest are still told to stop.
            for (int i = threads.Count - 1; i >= 0; i--)
            {
                ThreadRoutine t = threads.GetThread(i);

                try
                {
                    if (t != null)
                        t.KillAfterScan();
                }
                catch { }
            }
            Wait = true;
            Status = SearchThreadState.Waiting;
        }

        /// <summary>
        /// Paused is set first, so the main loop stops starting workers while each one is killed.
        /// The helper threads are then aborted and joined, so they are no longer running when
        /// Stoped is set at the end.
        /// </summary>
        public void HardStopSearch()
        {
            Status = SearchThreadState.Paused;
            for (int i = threads.Count - 1; i >= 0; i--)
            {
                ThreadRoutine t = threads.GetThread(i);

                try
                {
                    if (t != null)
                        t.KillHard();
                }
                catch { }
            }

            try
            {
                if (GetResursesThread != null)
                {
                    GetResursesThread.Abort();
                    GetResursesThread.Join();
                }
            }
            catch { }

            try
            {
                if (StatisticThread != null)
                {
                    StatisticThread.Abort();
                    StatisticThread.Join();
                }
            }
            catch { }

            try
            {
                if (UpdateFullTextCatalogThread != null)
                {
                    UpdateFullTextCatalogThread.Abort();
                    UpdateFullTextCatalogThread.Join();
                }
            }
            catch { }

            Status = SearchThreadState.Stoped;
        }

        /// <summary>
        /// Acts as a toggle. Running becomes Paused, and Paused goes back to Waiting if a soft stop
        /// came first, or to Running if not. In every one of these states each worker's Pause is
        /// called. A Stoped engine is left alone.
        /// </summary>
        public void PauseSearch()
        {
            if (Status == SearchThreadState.Running ||
                    Status == SearchThreadState.Paused ||
                    Status == SearchThreadState.Waiting)
            {
                for (int i = threads.Count - 1; i >= 0; i--)
                {
                    ThreadRoutine t = threads.GetThread(i);

                    try
                    {
                        if (t != null)
                            t.Pause();
                    }
                    catch { }
                }
            }
            else
                return;

            if (Status == SearchThreadState.Running)
            {
                Status = SearchThreadState.Paused;
            }
            else if (Wait)
            {
                Status = SearchThreadState.Waiting;
            }
            else
            {
                Status = SearchThreadState.Running;
            }
        }

        #region Statictic
        /// <summary>
        /// Starts statistics on its own thread, never while a run is still in progress. The
        /// interval grows with the digit count of the stored file count: the formula is (digits -
        /// 3) * 15 + 15, with a floor of 10 and a cap of 60 minutes.
        /// </summary>
        private void PeriodicStatistic()
        {
            if (StatisticThread != null)
                return;

            DateTime timeNow = DateTime.Now;
            // Examples: "12345" has 5 digits, so (5-3)*15+15 = 45 minutes. A 2-digit count gives a
            // negative value, so 10 is used. 3 digits give 15, and 7 digits give 75, which is
            // capped to 60.
            int min = (Configuration.Statistica.FilesCount.Length - 3) * 15;
            if (min < 0)
                min = 10;
            else
            {
                min += 15;
                if (min > 60)
                    min = 60;
            }

            DateTime timePlusInterval = Configuration.LastTimeStatistic.AddMinutes(min);

            if (timePlusInterval > timeNow)
                return;

            try
            {
                StatisticThread = new Thread(new ThreadStart(ProccesStatistic));
                StatisticThread.Start();
            }
            catch (Exception exp)
            {
                Logs.WriteLog(LogMode.Error, "(Stats) Start Stats Error: " + exp.Message);
            }

            // Set again by ProccesStatistic when it finishes, so the next interval counts from the
            // end of a run as well.
            Configuration.LastTimeStatistic = DateTime.Now;
        }

        /// <summary>
        /// Starts a catalog update at most every two minutes, and only when none is running.
        /// </summary>
        private void PeriodicUpdateFullTextCatalog()
        {
            if (UpdateFullTextCatalogThread != null)
                return;

            DateTime timeNow = DateTime.Now;
            DateTime timePlusInterval = Configuration.LastTimeUpdateCatalog.AddMinutes(2);

            if (timePlusInterval > timeNow)
                return;

            try
            {
                UpdateFullTextCatalogThread = new Thread(new ThreadStart(ProccesFullTextCatalog));
                UpdateFullTextCatalogThread.Start();
            }
            catch { }

            Configuration.LastTimeUpdateCatalog = DateTime.Now;
        }

        /// <summary>
        /// Runs on StatisticThread. Each counter sums the SMB and FTP results, and a result of "0"
        /// leaves the stored value as it was, so an empty count does not wipe earlier figures.
        /// </summary>
        private void ProccesStatistic()
        {
            try
            {
                int count;
                long longCount;
                string result;

                count = ServiceSQL.GetCountOfHosts();
                result = count.ToString();
                if (result != "0")
                    Configuration.Statistica.HostsCount = result;

                // Sleep takes milliseconds, so this pause between queries is 2 ms.
                Thread.Sleep(2);

                // The sum for "2" is stored as FilesCount and the sum for "1" as FoldersCount.
                // PeriodicStatistic uses the length of FilesCount to set its next interval.
                count = ServiceSQL.GetCountOfShares("2", SearchType.SMB) + ServiceSQL.GetCountOfShares("2", SearchType.FTP);
                result = count.ToString();
                if (result != "0")
                    Configuration.Statistica.FilesCount = result;

                Thread.Sleep(2);

                count = ServiceSQL.GetCountOfShares("1", SearchType.SMB) + ServiceSQL.GetCountOfShares("1", SearchType.FTP);
                result = count.ToString();
                if (result != "0")
                    Configuration.Statistica.FoldersCount = result;

                Thread.Sleep(2);

                longCount = ServiceSQL.GetSumSizeOfShares(SearchType.SMB) + ServiceSQL.GetSumSizeOfShares(SearchType.FTP);
                result = longCount.ToString();
                if (result != "0")
                    Configuration.Statistica.TotalSize = result;

                Thread.Sleep(2);

                count = ServiceSQL.GetCountOfExtension("mp3", SearchType.SMB) + ServiceSQL.GetCountOfExtension("mp3", SearchType.FTP);
                result = count.ToString();
                if (result != "0")
                    Configuration.Statistica.MP3FilesCount = result;

                Thread.Sleep(2);

                Logs.WriteLog(LogMode.Info, "(Stats) Statistic calculated.. comps: " +
                                                            Configuration.Statistica.HostsCount + " size: " +
                                                            Configuration.Statistica.TotalSize + ".");

                Configuration.LastTimeStatistic = DateTime.Now;
            }
            catch (Exception exp)
            {
                Logs.WriteLog(LogMode.Error, "(Stats) Statistic Error: " + exp.Message);
            }
            finally
            {
                // Also after a hard stop's abort, so the next start runs statistics again.
                StatisticThread = null;
            }
        }

        /// <summary>
        /// Runs on UpdateFullTextCatalogThread. Clearing the field in finally lets
        /// PeriodicUpdateFullTextCatalog start the next run even after an error.
        /// </summary>
        private void ProccesFullTextCatalog()
        {
            try
            {
                ServiceSQL.UpdateFullTextCatalog();
            }
            catch (Exception exp)
            {
                Logs.WriteLog(LogMode.Error, "(FullText) Error: " + exp.Message);
            }
            finally
            {
                UpdateFullTextCatalogThread = null;
            }
        }
        #endregion

        #region Delete
        /// <summary>
        /// Two timers run here. The log shrink runs every three hours and, on failure, is tried
        /// again on the next tick because its stamp is not moved. Old shares and hosts are removed
        /// every twelve hours, and that stamp moves even when the delete fails.
        /// </summary>
        private void PeriodicDelete()
        {
            DateTime timeNow = DateTime.Now;

            DateTime timeShrink = LastTimeShrink.AddHours(3);

            if (timeShrink <= timeNow)
            {
                try
                {
                    ServiceSQL.ShrinkDatabaseLog();
                    LastTimeShrink = DateTime.Now;
                }
                catch (Exception exp)
                {
                    Logs.WriteLog(LogMode.Error, "(Shrink) Error: " + exp.Message);
                }
            }

            DateTime timePlusInterval = Configuration.LastTimeRemove.AddHours(12);

            if (timePlusInterval > timeNow)
                return;

            try
            {
                ServiceSQL.DeleteOldShares();
                ServiceSQL.DeleteOldHost();
            }
            catch (Exception exp)
            {
                Logs.WriteLog(LogMode.Error, "(Del) Error: " + exp.Message);
            }

            Configuration.LastTimeRemove = DateTime.Now;
        }
        #endregion

        #region Periodic shares
        /// <summary>
        /// Every 0.2 minutes (12 seconds) at most one SMB worker is added, until
        /// NumberOfSearchingThread are running. The stamp moves even when none is started.
        /// </summary>
        private void PeriodicShares()
        {
            DateTime timeNow = DateTime.Now;
            DateTime timePlusInterval = LastTimePeriodicShares.AddMinutes(0.2);

            if (timePlusInterval > timeNow)
                return;

            int count = 0;
            count = threads.CountByType(SearchThreadType.Share);

            if (count < Configuration.NumberOfSearchingThread)
            {
                try
                {
                    SMBScan scanner = new SMBScan();
                    scanner.Start();
                    threads.AddThread(scanner, SearchThreadType.Share);
                }
                catch (Exception exp)
                {
                    Logs.WriteLog(LogMode.Error, "(SMB) Start Error: " + exp.Message);
                }
            }

            LastTimePeriodicShares = DateTime.Now;
        }
        #endregion

        #region Periodic FtpShares
        /// <summary>
        /// Same pattern as PeriodicShares for FTP workers, capped by NumberOfSearchingFtpThread.
        /// </summary>
        private void PeriodicFtpShares()
        {
            DateTime timeNow = DateTime.Now;
            DateTime timePlusInterval = LastTimePeriodicFtpShares.AddMinutes(0.2);

            if (timePlusInterval > timeNow)
                return;

            int count = 0;
            count = threads.CountByType(SearchThreadType.FTP);

            if (count < Configuration.NumberOfSearchingFtpThread)
            {
                try
                {
                    FTPScan scanner = new FTPScan();
                    scanner.Start();
                    threads.AddThread(scanner, SearchThreadType.FTP);
                }
                catch (Exception exp)
                {
                    Logs.WriteLog(LogMode.Error, "(FTP) Start Error: " + exp.Message);
                }
            }

            LastTimePeriodicFtpShares = DateTime.Now;
        }
        #endregion

        #region Periodic Ping
        /// <summary>
        /// Every 120 seconds, if no ping workers are running, fetches the hosts to ping and splits
        /// them across NumberOfPingingThread workers. A successful start sets LockPeriodicPing, and
        /// ProccesingPing clears it.
        /// </summary>
        private void PeriodicPing()
        {
            if (LockPeriodicPing)
                return;

            try
            {
                DateTime timeNow = DateTime.Now;
                DateTime timePlusInterval = LastTimePeriodicPing.AddSeconds(120);

                // Returning inside the try skips the stamp update at the end, so the stamp moves
                // only after the interval has passed.
                if (timePlusInterval > timeNow)
                    return;

                DataTable Data = null;
                if (threads.CountByType(SearchThreadType.Ping) == 0)
                    Data = ServiceSQL.GetListToPing();

                int numberOfThread = 0;
                if (Data != null && Data.Rows.Count > 0)
                    numberOfThread = Configuration.NumberOfPingingThread;

                if (numberOfThread != 0)
                {
                    int numberPerThread = Configuration.NumberOfHostsByPingingThread;

                    try
                    {
                        // Hosts per worker is the row count divided by the worker count, raised to
                        // NumberOfHostsByPingingThread if lower. Example: 1003 rows and 4 workers
                        // give 250 each, and the last worker also takes the 3 left over. With 100
                        // rows and a minimum of 50, two workers take every row and the loop stops.
                        numberPerThread = Data.Rows.Count / numberOfThread;
                    }
                    catch
                    {
                        numberPerThread = Configuration.NumberOfHostsByPingingThread;
                    }

                    if (numberPerThread < Configuration.NumberOfHostsByPingingThread)
                        numberPerThread = Configuration.NumberOfHostsByPingingThread;

                    for (int i = 0, j = 0; j < numberOfThread && i < Data.Rows.Count; j++)
                    {
                        ScanPing scanner = new ScanPing();
                        for (int k = 0; k < numberPerThread && i < Data.Rows.Count; k++, i++)
                        {
                            scanner.Add(Data.Rows[i]["IP"].ToString());
                        }

                        // Integer division can leave rows over, so the last worker takes all of
                        // them.
                        if (j == numberOfThread - 1)
                            if (i < Data.Rows.Count)
                            {
                                for (; i < Data.Rows.Count; i++)
                                {
                                    scanner.Add(Data.Rows[i]["IP"].ToString());
                                }
                            }

                        try
                        {
                            scanner.Start();
                            threads.AddThread(scanner, SearchThreadType.Ping);
                            LockPeriodicPing = true;
                        }
                        catch (Exception exp)
                        {
                            Logs.WriteLog(LogMode.Error, "(Ping) Start Error: " + exp.Message);
                        }
                    }
                }
            }
            catch (Exception exp)
            {
                Logs.WriteLog(LogMode.Error, "(Ping) Start Cicle Error: " + exp.Message);
            }
            LastTimePeriodicPing = DateTime.Now;
        }
        #endregion

        #region Proccesing Ping
        /// <summary>
        /// Every 2 seconds, counts the ping workers and removes the ones marked Destroyed. When
        /// none are left, the lock is released so PeriodicPing can start a new batch.
        /// </summary>
        private void ProccesingPing()
        {
            DateTime timeNow = DateTime.Now;
            DateTime timePlusInterval = LastTimePing.AddSeconds(2);

            if (timePlusInterval > timeNow)
                return;

            int CountActivePingingThread = 0;
            for (int i = 0; i < threads.Count; i++)
            {
                if (threads.GetThreadType(i) == SearchThreadType.Ping)
                {
                    CountActivePingingThread++;
                    ScanPing t = (ScanPing)threads.GetThread(i);
                    try
                    {
                        if (t.Destroyed)
                        {
                            threads.RemoveThread(i);
                            CountActivePingingThread--;
                        }
                    }
                    catch (Exception exp)
                    {
                        Logs.WriteLog(LogMode.Error, "(Ping) Destroy Error: " + exp.Message);
                    }
                }
            }

            if (CountActivePingingThread == 0)
                LockPeriodicPing = false;

            LastTimePing = DateTime.Now;
        }
        #endregion

        #region Proccesing Shares
        /// <summary>
        /// Every 2 seconds, removes SMB workers whose Destroyed flag is set, which frees slots for
        /// PeriodicShares.
        /// </summary>
        private void ProccesingShares()
        {
            DateTime timeNow = DateTime.Now;
            DateTime timePlusInterval = LastTimeShare.AddSeconds(2);

            if (timePlusInterval > timeNow)
                return;

            for (int i = 0; i < threads.Count; i++)
            {
                if (threads.GetThreadType(i) == SearchThreadType.Share)
                {
                    SMBScan t = (SMBScan)threads.GetThread(i);
                    try
                    {
                        if (t.Destroyed)
                        {
                            threads.RemoveThread(i);
                        }
                    }
                    catch (Exception exp)
                    {
                        Logs.WriteLog(LogMode.Error, "(SMB) Destroy Error: " + exp.Message);
                    }
                }
            }

            LastTimeShare = DateTime.Now;
        }
        #endregion

        #region Proccesing FtpShares
        /// <summary>
        /// Every 2 seconds, removes FTP workers that are marked Destroyed, which frees slots for
        /// PeriodicFtpShares.
        /// </summary>
        private void ProccesingFtpShares()
        {
            DateTime timeNow = DateTime.Now;
            DateTime timePlusInterval = LastTimeFtpShare.AddSeconds(2);

            if (timePlusInterval > timeNow)
                return;

            for (int i = 0; i < threads.Count; i++)
            {
                if (threads.GetThreadType(i) == SearchThreadType.FTP)
                {
                    FTPScan t = (FTPScan)threads.GetThread(i);
                    try
                    {
                        if (t.Destroyed)
                        {
                            threads.RemoveThread(i);
                        }
                    }
                    catch (Exception exp)
                    {
                        Logs.WriteLog(LogMode.Error, "(FTP) Destroy Error: " + exp.Message);
                    }
                }
            }

            LastTimeFtpShare = DateTime.Now;
        }
        #endregion

        #region Proccesing NetBios
        /// <summary>
        /// Every 10 seconds, removes finished NetBios workers.
        /// </summary>
        private void ProccesingNetBios()
        {
            DateTime timeNow = DateTime.Now;
            DateTime timePlusInterval = LastTimeNetBios.AddSeconds(10);

            if (timePlusInterval > timeNow)
                return;

            for (int i = 0; i < threads.Count; i++)
            {
                if (threads.GetThreadType(i) == SearchThreadType.NetBios)
                {
                    NetBiosScan t = (NetBiosScan)threads.GetThread(i);
                    try
                    {
                        if (t.Destroyed)
                        {
                            threads.RemoveThread(i);
                            // Stamping the finish time means the 20 or 40 minute wait in
                            // PeriodicNetBios counts from the end of a scan, not only from its
                            // start.
                            Configuration.LastTimeNetBios = DateTime.Now;
                        }
                    }
                    catch (Exception exp)
                    {
                        Logs.WriteLog(LogMode.Error, "(NetBios) Destroy Error: " + exp.Message);
                    }
                }
            }

            LastTimeNetBios = DateTime.Now;
        }
        #endregion

        #region Periodic NetBios
        /// <summary>
        /// Two paths. If detected hosts are waiting, the first one is scanned right away, with no
        /// interval or worker-count check, and added to Configuration.IPRange. Otherwise every
        /// configured range is scanned, at most one scan at a time, 20 minutes after the last one,
        /// or 40 with auto-detection.
        /// </summary>
        private void PeriodicNetBios()
        {
            NetBiosScan scanner;
            if (NetBiosStack.Count > 0)
            {
                string host = (string)NetBiosStack[0];

                scanner = new NetBiosScan();
                scanner.Add(host);

                // Removing the host both drains the stack and makes sure it is scanned only once
                // on this path.
                NetBiosStack.Remove(host);

                ArrayList ranges = Configuration.IPRange;
                ranges.Add(host);
                Configuration.IPRange = ranges;
            }
            else
            {
                DateTime timeNow = DateTime.Now;
                DateTime timePlusInterval = Configuration.LastTimeNetBios.AddMinutes(20);

                if (timePlusInterval > timeNow)
                    return;

                // With auto-detection the wait doubles: the first check passed at 20 minutes, and
                // this one needs 40.
                if (Configuration.AutoDetectIPs)
                    timePlusInterval = timePlusInterval.AddMinutes(20);

                if (timePlusInterval > timeNow)
                    return;

                if (threads.CountByType(SearchThreadType.NetBios) > 0)
                    return;

                scanner = new NetBiosScan();
                ArrayList ranges = Configuration.IPRange;
                for (int i = 0; i < ranges.Count; i++)
                {
                    scanner.Add((string)ranges[i]);
                }
            }

            try
            {
                // Both paths share this start. The stamp below is set even if the start fails,
                // which delays the next full scan.
                scanner.Start(true);
                threads.AddThread(scanner, SearchThreadType.NetBios);
            }
            catch (Exception exp)
            {
                Logs.WriteLog(LogMode.Error, "(NetBios) Start Error: " + exp.Message);
            }

            Configuration.LastTimeNetBios = DateTime.Now;
        }
        #endregion
    }
}
