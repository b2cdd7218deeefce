/*
 * Runs the search engine service end to end against real local servers and checks what it writes
 * to the database; a second test checks the start, pause and stop rules of the engine's search
 * loop. A nested subclass exposes the protected service callbacks so a test can call them in the
 * order a service host does. The service test prepares a share tree, an FTP folder, a NetBIOS host
 * and stale database rows, then starts the service. It polls the hostlist and word tables with
 * WaitFor until the indexing, ping and catalog passes have run, and tears down the service and
 * helper processes in finally.
 */
using System;
using System.Collections;
using System.Data;
using System.Diagnostics;
using System.IO;
using BeldaLio.AdvancedNetworkSearch.Config;
using BeldaLio.AdvancedNetworkSearch.SearchEngine;
using Xunit;

namespace BeldaLio.Tests
{
    public class ServiceTests
    {
        /// <summary>The service as mono-service runs it: OnStart, OnPause and OnContinue, then OnStop.</summary>
        class Service : BeldaLio.SearchEngine.Service.SearchEngine
        {
            /// <summary>
            /// OnStart gets an empty argument array, as when the service is started with no
            /// parameters.
            /// </summary>
            public void Start() { OnStart(new string[0]); }
            public void Pause() { OnPause(); }
            public void Continue() { OnContinue(); }
            public void Stop() { OnStop(); }
        }

        static string Bin
        {
            // This is the test assembly's own folder: log.txt is read from it, and netbios-host.sh
            // from its parent.
            get { return Path.GetDirectoryName(typeof(ServiceTests).Assembly.Location); }
        }

        static void NetBiosHost(string action)
        {
            // The script runs to completion and must exit with 0, so a failed up or down fails the
            // test at once.
            Process p = Process.Start(new ProcessStartInfo("bash", Path.Combine(Bin, "..", "netbios-host.sh") + " " + action) { UseShellExecute = false });
            p.WaitForExit();
            Assert.Equal(0, p.ExitCode);
        }

        static DataRow Host(string ip)
        {
            DataTable table = Database.Query("select * from hostlist where IP = @p0", ip);
            // Returns null instead of throwing when the IP has no row, so WaitFor conditions can
            // test for a host that is not yet added.
            return table.Rows.Count == 0 ? null : table.Rows[0];
        }

        /// <summary>
        /// The hosts come from IPRange, or with AutoDetectIPs on from the network provider's
        /// stand-in, whose servers are the folders of the share tree.
        /// </summary>
        static ArrayList Sorted(ArrayList list)
        {
            // ArrayList.Sort sorts in place and returns the same list, so the comparison does not
            // depend on the order the hosts were detected in.
            list.Sort();
            return list;
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void TheServiceIndexesANetworkOfRealServersAndStops(bool autoDetect)
        {
            Assert.True(Database.Created);
            string ftp = Helpers.NewFolder();
            File.WriteAllBytes(Path.Combine(ftp, "movie.avi"), new byte[700]);
            string root = Helpers.NewFolder();
            // Each top folder of the share tree is named after an IP and holds that host's shares.
            Directory.CreateDirectory(Path.Combine(root, "127.0.0.1", "music"));
            Directory.CreateDirectory(Path.Combine(root, "10.237.0.2", "docs"));
            Helpers.WriteTaggedMp3(Path.Combine(root, "127.0.0.1", "music", "tune.mp3"), "Tune", "Service Band", "Live", "2004");
            File.WriteAllBytes(Path.Combine(root, "10.237.0.2", "docs", "report.txt"), new byte[77]);
            Helpers.SetSetting("ShareRoot", root);
            Configuration.AutoDetectIPs = autoDetect;
            // With auto-detection on, the range starts empty, so the hosts must be found on the
            // network and added to IPRange, which is checked later.
            Configuration.IPRange = autoDetect ? new ArrayList() : new ArrayList { "127.0.0.1", "10.237.0.2" };
            // Removing earlier rows makes Host return null until the service adds them again, so
            // the wait below cannot pass on stale data.
            Database.Execute("delete from hostlist where IP in ('127.0.0.1', '10.237.0.2')");
            // A last removal one day ago makes a removal pass due. The host inserted next, added
            // and last active 100 days ago and with no shares, is the one the test expects it to
            // drop.
            Configuration.LastTimeRemove = DateTime.Now.AddDays(-1);
            Database.Execute("insert into hostlist (IP, AddedTime, LastTimeActive) values ('127.0.0.99', @p0, @p0)", DateTime.Now.AddDays(-100));

            NetBiosHost("up");
            Process ftpServer = Helpers.StartFtp(ftp);
            Service service = new Service();
            try
            {
                // start is taken before OnStart, so the ping check can tell a ping made by this
                // run.
                DateTime start = DateTime.Now;
                service.Start();
                // NetBIOS (nmbd) and ping (127.0.0.1) find the hosts, then the SMB and FTP threads index them.
                Assert.True(Helpers.WaitFor(() => Host("10.237.0.2") != null && (long)Host("10.237.0.2")["SIZE"] == 77
                    && Host("127.0.0.1") != null && (long)Host("127.0.0.1")["SIZE"] == 1128 && (long)Host("127.0.0.1")["FTPSIZE"] == 700, 120));
                Assert.Equal("NBHOST", Host("10.237.0.2")["NetBiosName"]);
                Assert.Equal("TESTGROUP", Host("10.237.0.2")["Workgroup"]);
                // The artist comes from the tag field at offset 33 of tune.mp3, read from the
                // host's active mp3 row.
                Assert.Equal("Service Band", Database.Query("select Artist from mp3tegs where IsActive = 'T' and hostid = @p0", Host("127.0.0.1")["ID"]).Rows[0][0]);
                Assert.Equal(1, Database.Query("select * from ftpshares f, sharesname n where f.hostid = @p0 and n.ID = f.NameID and n.Name = 'movie.avi'", Host("127.0.0.1")["ID"]).Rows.Count);
                // The old host without shares was pruned at the first pass.
                Assert.Null(Host("127.0.0.99"));

                // The ping round comes two minutes after the start; the full-text catalog every two minutes.
                Assert.True(Helpers.WaitFor(() => (DateTime)Host("127.0.0.1")["LastTimePing"] > start, 150));
                // Exactly one word-to-document link must tie the word tune to tune.mp3; 150
                // seconds leaves room for a catalog pass that runs every two minutes.
                Assert.True(Helpers.WaitFor(() => Database.Query("select * from list_words w, list_accordance a, sharesname n " +
                    "where w.word = 'tune' and a.word_id = w.word_id and n.ID = a.document_id and n.Name = 'tune.mp3'").Rows.Count == 1, 150));

                // Auto-detection must have filled the empty range with exactly the two IPs,
                // compared after sorting.
                if (autoDetect) Assert.Equal(new ArrayList { "10.237.0.2", "127.0.0.1" }, Sorted(Configuration.IPRange));

                // The counters are reset so the waits below can see the next statistics run write
                // new values.
                Configuration.Statistica.MP3FilesCount = "0";
                Configuration.Statistica.HostsCount = "0";
                // Paused, the due statistics do not start; they start after continue.
                service.Pause();
                // This is set only after pausing, so the statistics it makes due cannot start
                // before the pause takes hold.
                Configuration.LastTimeStatistic = DateTime.MinValue;
                // WaitFor must time out here, with five seconds passing and no change.
                Assert.False(Helpers.WaitFor(() => Configuration.Statistica.MP3FilesCount != "0", 5));
                service.Continue();
                // A non-empty value other than 0 shows that the resumed run wrote a count.
                Assert.True(Helpers.WaitFor(() => Configuration.Statistica.MP3FilesCount != "0" && Configuration.Statistica.MP3FilesCount != "", 30));
                Assert.NotEqual("0", Configuration.Statistica.HostsCount);
            }
            finally
            {
                // Stops the service, then the FTP server and the NetBIOS host, even when an
                // assertion failed.
                service.Stop();
                ftpServer.Kill();
                NetBiosHost("down");
            }
            // The log is read after teardown, and the stop message must appear within ten seconds.
            Assert.True(Helpers.WaitFor(() => File.ReadAllText(Path.Combine(Bin, "log.txt")).Contains("Network search engine stoped"), 10));
        }

        [Fact]
        public void TheEngineRunsOneLoopAndStartsAnewAfterASoftStop()
        {
            Assert.True(Database.Created);
            // With no auto-detection and an empty range, the loop has no hosts to work on.
            Configuration.AutoDetectIPs = false;
            Configuration.IPRange = new ArrayList();
            Search search = new Search();
            try
            {
                search.StartSearch();
                search.PauseSearch();
                // A start while paused is ignored; continue resumes the one loop.
                search.StartSearch();
                Assert.Equal(SearchThreadState.Paused, search.Status);
                // PauseSearch toggles, so this call resumes the paused loop before the soft stop.
                search.PauseSearch();
                search.SoftStopSearch();
                // The soft stop lets the loop end by itself, and the status must reach Stoped
                // within 30 seconds.
                Assert.True(Helpers.WaitFor(() => search.Status == SearchThreadState.Stoped, 30));
                // A new start forgets the soft stop: pause and continue come back to Running.
                search.StartSearch();
                search.PauseSearch();
                // Two pauses in a row toggle back, so the status ends as Running.
                search.PauseSearch();
                Assert.Equal(SearchThreadState.Running, search.Status);
            }
            finally
            {
                // Called in finally, so it runs even after a failed assertion.
                search.HardStopSearch();
            }
        }
    }
}
