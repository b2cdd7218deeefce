/*
 * Exercises the engine's SQL layer against the shared test database: host inserts and ping
 * updates, a staged share scan, statistics and the full-text catalog, pruning, a commit that
 * fails, the SMB scanner thread, and a second database. All tests share one database, so each uses
 * its own loopback IP. The statistics test compares against counts taken before its own scan.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.IO;
using BeldaLio.AdvancedNetworkSearch.Config;
using BeldaLio.AdvancedNetworkSearch.SearchEngine;
using Xunit;

namespace BeldaLio.Tests
{
    public class DatabaseTests
    {
        [Fact]
        public void HostsAreInsertedPingedAndUpdated()
        {
            string ip = "127.0.0.21";
            HostInfo host = new HostInfo(ip, "PC21");
            host.DnsName = "pc21";
            host.IsActive = true;
            // Updating a host that is not yet stored returns false.
            Assert.False(ServiceSQL.UpdateHostInfo(host));
            Database.AddHost(ip, "PC21");
            // A newly added active host is due for pings and for both kinds of share scan.
            Assert.Contains(ip, Ips(ServiceSQL.GetListToPing()));
            Assert.Contains(ip, Ips(ServiceSQL.GetHostsToSharesScan(SearchType.SMB)));
            Assert.Contains(ip, Ips(ServiceSQL.GetHostsToSharesScan(SearchType.FTP)));

            ArrayList pings = new ArrayList();
            pings.Add(new PingInfo(ip, false));
            // Marking the host unreachable sets IsActive to 'F', stamps the ping time, and takes
            // the host off the SMB scan list.
            Assert.True(ServiceSQL.UpdatePingInfo(pings));
            DataRow row = Database.Query("select IsActive, LastTimePing from hostlist where IP = @p0", ip).Rows[0];
            Assert.Equal("F", row[0]);
            Assert.InRange((DateTime)row[1], DateTime.Now.AddMinutes(-1), DateTime.Now.AddMinutes(1));
            Assert.DoesNotContain(ip, Ips(ServiceSQL.GetHostsToSharesScan(SearchType.SMB)));

            host.Workgroup = "OFFICE";
            // An update with the host active sets IsActive back to 'T' and stores the new
            // workgroup.
            Assert.True(ServiceSQL.UpdateHostInfo(host));
            row = Database.Query("select IsActive, Workgroup, DNSName from hostlist where IP = @p0", ip).Rows[0];
            Assert.Equal("T", row[0]);
            Assert.Equal("OFFICE", row[1]);
            Assert.Equal("pc21", row[2]);
        }

        static List<string> Ips(DataTable table)
        {
            List<string> ips = new List<string>();
            foreach (DataRow row in table.Rows) ips.Add(row["IP"].ToString());
            return ips;
        }

        [Fact]
        public void AScanIsStagedThenCommittedAndARescanKeepsAddedTime()
        {
            string ip = "127.0.0.22";
            Database.MakeTree(ip);
            int hostID = Database.AddHost(ip, "PC22");
            Assert.True(ServiceSQL.SetStartHostScanShares(hostID, SearchType.SMB));
            // A second start on a host whose scan is already under way is refused.
            Assert.False(ServiceSQL.SetStartHostScanShares(hostID, SearchType.SMB));
            Folder shares = Folder.GetShares(ip, null);
            shares.UpdateSQL(hostID, SearchType.SMB);
            // UpdateSQL only stages rows as inactive. The four entries are the folders music and
            // rock and the files Loud Song.mp3 and notes.txt.
            Assert.Equal(0, Count("select count(*) from shares where hostid = @p0 and IsActive = 'T'", hostID));
            Assert.Equal(4, Count("select count(*) from shares where hostid = @p0 and IsActive = 'F'", hostID));
            // Ending the scan turns the staged rows active and stores the host size: 1128 bytes of
            // mp3 plus 50 of notes.txt gives 1178.
            Assert.True(ServiceSQL.SetEndHostScanShares(hostID, shares.SizeWithSubDirectory, SearchType.SMB));
            Assert.Equal(4, Count("select count(*) from shares where hostid = @p0 and IsActive = 'T'", hostID));
            Assert.Equal(1178, Count("select \"SIZE\" from hostlist where ID = @p0", hostID));

            DataRow mp3 = Database.Query("select n.Name, m.Artist, m.\"Year\", p.Path from mp3tegs m, sharesname n, sharespath p " +
                "where m.hostid = @p0 and m.IsActive = 'T' and n.ID = m.NameID and p.PathID = m.PathID", hostID).Rows[0];
            Assert.Equal("Loud Song.mp3", mp3[0]);
            Assert.Equal("Noisy Band", mp3[1]);
            Assert.Equal(1999, mp3[2]);
            // Paths are stored relative to the share, with slashes at both ends.
            Assert.Equal("/music/rock/", mp3[3]);

            DateTime added = new DateTime(2020, 5, 1);
            // AddedTime is set back to a fixed date to show whether a rescan keeps it.
            Database.Execute("update shares set AddedTime = @p0 where hostid = @p1", added, hostID);
            Database.ScanSmb(hostID, ip);
            DataTable rows = Database.Query("select AddedTime from shares where hostid = @p0 and IsActive = 'T'", hostID);
            Assert.Equal(4, rows.Rows.Count);
            // After the rescan, every active row keeps that date, no inactive row is left, and the
            // mp3 tag row is not duplicated.
            foreach (DataRow row in rows.Rows) Assert.Equal(added, row[0]);
            Assert.Equal(0, Count("select count(*) from shares where hostid = @p0 and IsActive = 'F'", hostID));
            Assert.Equal(1, Count("select count(*) from mp3tegs where hostid = @p0", hostID));
        }

        /// <summary>
        /// Reads the first cell, so it also serves for single values such as the SIZE column.
        /// </summary>
        static long Count(string sql, params object[] values)
        {
            return Convert.ToInt64(Database.Query(sql, values).Rows[0][0]);
        }

        [Fact]
        public void StatisticsAndTheFullTextCatalogFollowTheIndex()
        {
            int hosts = ServiceSQL.GetCountOfHosts();
            // "2" counts files and "1" folders. One scanned tree adds two of each: the mp3 and
            // notes.txt, and the folders music and rock.
            int files = ServiceSQL.GetCountOfShares("2", SearchType.SMB);
            int folders = ServiceSQL.GetCountOfShares("1", SearchType.SMB);
            int mp3s = ServiceSQL.GetCountOfExtension("mp3", SearchType.SMB);
            long size = ServiceSQL.GetSumSizeOfShares(SearchType.SMB);

            string ip = "127.0.0.23";
            Database.MakeTree(ip);
            int hostID = Database.AddHost(ip, "PC23");
            Database.ScanSmb(hostID, ip);
            Assert.Equal(hosts + 1, ServiceSQL.GetCountOfHosts());
            Assert.Equal(files + 2, ServiceSQL.GetCountOfShares("2", SearchType.SMB));
            Assert.Equal(folders + 2, ServiceSQL.GetCountOfShares("1", SearchType.SMB));
            Assert.Equal(mp3s + 1, ServiceSQL.GetCountOfExtension("mp3", SearchType.SMB));
            Assert.Equal(size + 1178, ServiceSQL.GetSumSizeOfShares(SearchType.SMB));

            // Even after two updates, only one link from the word "loud" to the file's name may
            // exist.
            ServiceSQL.UpdateFullTextCatalog();
            ServiceSQL.UpdateFullTextCatalog();
            Assert.Equal(1, Count("select count(*) from list_words w, list_accordance a, sharesname n " +
                "where w.word = 'loud' and a.word_id = w.word_id and n.ID = a.document_id and n.Name = 'Loud Song.mp3'"));
        }

        [Fact]
        public void OldSharesAndHostsWithoutSharesArePruned()
        {
            string ip = "127.0.0.24";
            Database.MakeTree(ip);
            int kept = Database.AddHost(ip, "PC24");
            Database.ScanSmb(kept, ip);
            int gone = Database.AddHost("127.0.0.25", "PC25");
            // Both hosts are dated 100 days back, and only the one without shares is deleted.
            Database.Execute("update hostlist set AddedTime = @p0, LastTimeActive = @p0 where ID in (@p1, @p2)", DateTime.Now.AddDays(-100), kept, gone);

            ServiceSQL.DeleteOldHost();
            Assert.Equal(1, Count("select count(*) from hostlist where ID = @p0", kept));
            Assert.Equal(0, Count("select count(*) from hostlist where ID = @p0", gone));

            // Once the host's shares are old they are deleted, and a second pruning then removes
            // the host that no longer has any.
            Database.Execute("update shares set LastTimeScan = @p0 where hostid = @p1", DateTime.Now.AddDays(-100), kept);
            ServiceSQL.DeleteOldShares();
            Assert.Equal(0, Count("select count(*) from shares where hostid = @p0", kept));
            ServiceSQL.DeleteOldHost();
            Assert.Equal(0, Count("select count(*) from hostlist where ID = @p0", kept));
        }

        [Fact]
        public void ACommitThatFailsEndsTheScanAsAFailure()
        {
            string ip = "127.0.0.26";
            Database.MakeTree(ip);
            int hostID = Database.AddHost(ip, "PC26");
            Assert.True(ServiceSQL.SetStartHostScanShares(hostID, SearchType.SMB));
            Folder.GetShares(ip, null).UpdateSQL(hostID, SearchType.SMB);
            // The trigger raises on any update of mp3tegs, so ending the scan fails, and
            // SetEndHostScanShares reports that as false.
            Database.Execute("create exception no_commit 'no commit'");
            Database.Execute("create trigger no_commit for mp3tegs before update as begin exception no_commit; end");
            try
            {
                Assert.False(ServiceSQL.SetEndHostScanShares(hostID, 1178, SearchType.SMB));
            }
            finally
            {
                // Dropped in finally so that later tests on the shared database can commit.
                Database.Execute("drop trigger no_commit");
                Database.Execute("drop exception no_commit");
            }
        }

        [Fact]
        public void TheShareScannerLeavesOutExcludedSharesAndGoesOnAfterAHostThatFails()
        {
            string root = Helpers.NewFolder();
            foreach (string host in new[] { "127.0.0.27", "127.0.0.28" })
            {
                Directory.CreateDirectory(Path.Combine(root, host, "music"));
                Directory.CreateDirectory(Path.Combine(root, host, "docs"));
                File.WriteAllBytes(Path.Combine(root, host, "music", "a.txt"), new byte[10]);
                File.WriteAllBytes(Path.Combine(root, host, "docs", "b.txt"), new byte[20]);
            }
            // Each host gets a music share with 10 bytes and a docs share with 20.
            Helpers.SetSetting("ShareRoot", root);
            int failing = Database.AddHost("127.0.0.27", "PC27");
            int excepting = Database.AddHost("127.0.0.28", "PC28");
            // The first host's list lacks its closing bracket, and it is due first.
            Database.Execute("update hostlist set Exceptions = @p0, LastTimeScan = @p1 where ID = @p2", "\"music\" [0", new DateTime(1999, 1, 1), failing);
            // The second host excludes music, so its scanned size is the 20 bytes of docs alone.
            Database.Execute("update hostlist set Exceptions = @p0 where ID = @p1", "\"music\" [0]:", excepting);
            SMBScan scanner = new SMBScan();
            scanner.Start();
            try
            {
                // Polls, with a limit of 60, until the excepting host's size reaches 20. That this
                // host, due after the failing one, gets scanned shows the scanner went on.
                Assert.True(Helpers.WaitFor(() => Count("select \"SIZE\" from hostlist where ID = @p0", excepting) == 20, 60));
            }
            finally
            {
                // KillHard stops the scanner thread even when the wait fails.
                scanner.KillHard();
            }
            // The failing host is not left marked as being scanned.
            Assert.Equal("F", Database.Query("select IsScaning from hostlist where ID = @p0", failing).Rows[0][0]);
        }

        [Fact]
        public void ADatabaseIsCreatedAtANameSetInTheSameProcess()
        {
            Assert.True(Database.Created);
            string name = Path.Combine(Helpers.NewFolder(), "second.fdb");
            // A name set in the same process must be used by CreateDatabase and by the connection
            // check.
            Configuration.DatabaseName = name;
            try
            {
                Assert.True(Configuration.CreateDatabase());
                Assert.True(File.Exists(name));
                Assert.True(Configuration.CheckDatabaseConnection());
            }
            finally
            {
                // Put back in finally so that other tests keep using the shared database.
                Configuration.DatabaseName = Database.Name;
            }
        }
    }
}
