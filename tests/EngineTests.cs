/*
 * Tests the scanning engine end to end on local resources. These include an FTP server process
 * over loopback, folder trees read as SMB shares through the ShareRoot setting, network detection,
 * and ID3 tag reading and writing. They also cover share exception strings, key checks, the log
 * file, and a NetBIOS node status answer sent from a UDP socket on port 137. Asserted sizes are
 * sums of the bytes each test writes. A file from WriteTaggedMp3 is 1128 bytes: 1000 before its
 * 128-byte trailing tag.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using BeldaLio.AdvancedNetworkSearch.Config;
using BeldaLio.AdvancedNetworkSearch.Ftp;
using BeldaLio.AdvancedNetworkSearch.MP3;
using BeldaLio.AdvancedNetworkSearch.SearchEngine;
using Xunit;

namespace BeldaLio.Tests
{
    public class EngineTests
    {
        [Fact]
        public void FtpSharesAreWalkedOverARealServer()
        {
            string dir = Helpers.NewFolder();
            Directory.CreateDirectory(Path.Combine(dir, "pub", "deep"));
            File.WriteAllBytes(Path.Combine(dir, "root.txt"), new byte[10]);
            File.WriteAllBytes(Path.Combine(dir, "pub", "a.bin"), new byte[300]);
            File.WriteAllBytes(Path.Combine(dir, "pub", "deep", "b.bin"), new byte[20]);
            // The walk goes through the real control connection and passive data connections of
            // the server serving dir.
            Process ftp = Helpers.StartFtp(dir);
            try
            {
                Folder root = Folder.GetFtpShares("127.0.0.1");
                Assert.False(root.IsEmpty);
                // 330 = 10 + 300 + 20 bytes over all three levels.
                Assert.Equal(330, root.SizeWithSubDirectory);
                // Index 0 works because each level holds at most one file and one folder.
                Assert.Equal("root.txt", root.files.files[0].Name);
                Folder pub = root.folders.folders[0];
                Assert.Equal("pub", pub.Name);
                Assert.Equal(300, pub.files.files[0].Size);
                Assert.Equal("b.bin", pub.folders.folders[0].files.files[0].Name);
                // pub counts its own 300 bytes plus the 20 in deep.
                Assert.Equal(320, pub.SizeWithSubDirectory);
            }
            finally
            {
                ftp.Kill();
                ftp.WaitForExit();
            }
            // With the server stopped, GetFtpShares returns null instead of throwing.
            Assert.Null(Folder.GetFtpShares("127.0.0.1"));
        }

        [Fact]
        public void FtpListingLinesAreParsedInBothForms()
        {
            FTPResponseParser p = FTPResponseParser.Parse("-rw-r--r--   1 owner    group        1234 Jan 02 10:00 a file.mp3");
            Assert.Equal(ShareType.FILE, p.type);
            Assert.Equal("a file.mp3", p.Name);
            Assert.Equal(1234, p.Size);
            // A line with no group column and a year in place of the time still matches.
            p = FTPResponseParser.Parse("drwxr-xr-x 2 owner 4096 Mar  5  2019 music");
            Assert.Equal(ShareType.DIRECTORY, p.type);
            Assert.Equal("music", p.Name);
            p = FTPResponseParser.Parse("01-02-20  10:00AM       <DIR>          Old Stuff");
            Assert.Equal(ShareType.DIRECTORY, p.type);
            Assert.Equal("Old Stuff", p.Name);
            p = FTPResponseParser.Parse("01-02-20  10:00PM              77 readme.txt");
            Assert.Equal(ShareType.FILE, p.type);
            Assert.Equal(77, p.Size);
            // "total 12", the parent entry and a link all come back UNKNOW.
            Assert.Equal(ShareType.UNKNOW, FTPResponseParser.Parse("total 12").type);
            Assert.Equal(ShareType.UNKNOW, FTPResponseParser.Parse("drwxr-xr-x 2 o g 4096 Mar  5 10:00 ..").type);
            Assert.Equal(ShareType.UNKNOW, FTPResponseParser.Parse("lrwxrwxrwx 1 o g 4 Mar  5 10:00 up -> ..").type);
        }

        [Fact]
        public void SmbSharesAreReadThroughTheShareList()
        {
            string root = Helpers.NewFolder();
            string host = Path.Combine(root, "127.0.0.1");
            Directory.CreateDirectory(Path.Combine(host, "music", "rock"));
            // C$ is read like any other share, so there are two shares and 1133 = 1128 + 5 bytes.
            Directory.CreateDirectory(Path.Combine(host, "C$"));
            Helpers.WriteTaggedMp3(Path.Combine(host, "music", "rock", "song.mp3"), "Song", "The Band", "Album", "1999");
            File.WriteAllBytes(Path.Combine(host, "C$", "boot.ini"), new byte[5]);
            Helpers.SetSetting("ShareRoot", root);

            Folder server = Folder.GetShares("127.0.0.1", null);
            Assert.Equal(2, (int)server.folders.Count);
            Assert.Equal(1133, server.SizeWithSubDirectory);
            // Share order is not asserted, so music is picked by name.
            Folder music = server.folders.folders[0].Name == "music" ? server.folders.folders[0] : server.folders.folders[1];
            DFile song = music.folders.folders[0].files.files[0];
            Assert.True(song.IsMp3);
            Assert.Equal("The Band", song.mp3teg.Id3Artist);
            // FileSize is the whole file, trailing tag included.
            Assert.Equal(1128, song.mp3teg.FileSize);

            // A server with no folder under the root makes GetShares return null.
            Assert.Null(Folder.GetShares("missing-host", null));

            // A file filter's pattern follows edits of its list.
            SMBFilter filter = new SMBFilter();
            filter.FileFilter = FileFilterType.ExceptList;
            filter.List.Add("*.ini");
            Configuration.SMBFilterConf = filter;
            try
            {
                // ExceptList leaves out matching files, so dropping boot.ini's 5 bytes gives 1128.
                Assert.Equal(1128, Folder.GetShares("127.0.0.1", null).SizeWithSubDirectory);
                Configuration.SMBFilterConf.List[0] = "*.txt";
                // After the entry is changed to *.txt, boot.ini counts again and the total is back
                // to 1133.
                Assert.Equal(1133, Folder.GetShares("127.0.0.1", null).SizeWithSubDirectory);
            }
            finally
            {
                // A new filter is set so that later tests scan unfiltered.
                Configuration.SMBFilterConf = new SMBFilter();
            }
        }

        [Fact]
        public void NetworkDetectionQueuesTheServersOfTheNetworkAndReturnsTheirRange()
        {
            string root = Helpers.NewFolder();
            foreach (string server in new[] { "127.0.0.3", "127.0.0.1", "127.0.0.2" })
            {
                Directory.CreateDirectory(Path.Combine(root, server, "share"));
            }
            Helpers.SetSetting("ShareRoot", root);
            ArrayList stack = new ArrayList();
            ArrayList queued = new ArrayList();
            // GetResources adds servers to stack while this thread drains it under a lock on
            // stack, until all three are taken.
            System.Threading.Thread consumer = new System.Threading.Thread(() =>
            {
                while (queued.Count < 3)
                {
                    lock (stack)
                    {
                        if (stack.Count > 0) { queued.Add(stack[0]); stack.RemoveAt(0); }
                    }
                }
            });
            consumer.Start();
            ArrayList ranges = new NetworkResurces().GetResources(ref stack);
            consumer.Join();
            // The three addresses, created in mixed order, come back as one range.
            Assert.Equal(new ArrayList { "127.0.0.1-3" }, ranges);
            queued.Sort();
            Assert.Equal(new ArrayList { "127.0.0.1", "127.0.0.2", "127.0.0.3" }, queued);
        }

        [Fact]
        public void Id3TagsAreReadUpdatedAndRemoved()
        {
            string file = Path.Combine(Helpers.NewFolder(), "t.mp3");
            Helpers.WriteTaggedMp3(file, "Title", "Artist", "Album", "2001");
            ID3v1 tag = new ID3v1(file, true);
            Assert.True(tag.HasID3Tag);
            Assert.Equal("Title", tag.Id3Title);
            Assert.Equal("2001", tag.Id3Year);
            Assert.Equal(7, tag.Id3TrackNumber);
            Assert.Equal("Rock", tag.Id3GenreString);

            tag.Id3Title = "A title much longer than thirty characters";
            tag.Update();
            // The tag is rewritten in place, so the length stays 1128, and the title is cut to the
            // 30 characters its field holds.
            Assert.Equal(1128, new FileInfo(file).Length);
            Assert.Equal("A title much longer than thirt", new ID3v1(file, true).Id3Title);

            tag.Remove();
            // Removing the tag leaves the 1000 bytes in front of it.
            Assert.Equal(1000, new FileInfo(file).Length);
            Assert.False(new ID3v1(file, true).HasID3Tag);

            // Without a trailing tag, the ID3v2.3 tag at the start is read: text frames of encoding 0,
            // no padding, then MPEG frames. The tag's size, 502, is synchsafe 00 00 03 76.
            List<byte> v2 = new List<byte>();
            foreach (string frame in new[] { "TRCK3/12", "TENC" + new string('e', 385), "TIT2Morning Tide", "TPE1Grey Gulls", "TALBHarbour", "TYER2004", "TCON(7)" })
            {
                // A frame's size counts the encoding byte and the text: the string length minus
                // the four-letter ID, plus one.
                int size = frame.Length - 3;
                v2.AddRange(Encoding.ASCII.GetBytes(frame.Substring(0, 4)));
                // Four size bytes, two flag bytes, then the encoding byte 0.
                v2.AddRange(new byte[] { 0, 0, (byte)(size >> 8), (byte)size, 0, 0, 0 });
                v2.AddRange(Encoding.ASCII.GetBytes(frame.Substring(4)));
            }
            // Each frame takes its string length plus 7 bytes. The strings total 453, and 453 + 7
            // * 7 = 502.
            Assert.Equal(502, v2.Count);
            // The ten-byte header is put in front after the count is taken, so its size covers the
            // frames only. 502 >> 7 = 3 and 502 & 0x7F = 118.
            v2.InsertRange(0, new byte[] { 0x49, 0x44, 0x33, 3, 0, 0, 0, 0, (byte)(v2.Count >> 7), (byte)(v2.Count & 0x7F) });
            // 400 bytes of repeated frame headers follow the tag as audio.
            for (int i = 0; i < 100; i++) v2.AddRange(new byte[] { 0xFF, 0xFB, 0x90, 0x00 });
            File.WriteAllBytes(file, v2.ToArray());
            tag = new ID3v1(file, true);
            // "(7)" in TCON reads as Hip-Hop, genre 7 of the ID3v1 list.
            Assert.Equal(new[] { "Morning Tide", "Grey Gulls", "Harbour", "2004", "Hip-Hop" },
                new[] { tag.Id3Title, tag.Id3Artist, tag.Id3Album, tag.Id3Year, tag.Id3GenreString });

            // With no trailing tag, Update appends one after the audio, and the ID3v2 tag's
            // removal cuts its 512 bytes from the start.
            tag.Update();
            byte[] updated = File.ReadAllBytes(file);
            // The bytes up to the end of the ID3v2 tag are unchanged, and the new trailing tag
            // starts with "TAG" and the title.
            Assert.Equal(v2.ToArray(), updated.Take(v2.Count));
            Assert.Equal("TAGMorning Tide", Encoding.ASCII.GetString(updated, v2.Count, 15));
            new ID3v2(file, true).Remove();
            Assert.Equal(updated.Skip(512), File.ReadAllBytes(file));
        }

        [Fact]
        public void SharesExceptionsAreWrittenAndParsedBack()
        {
            ArrayList list = new ArrayList();
            list.Add(new SharesException("music"));
            list.Add(new SharesException("old files"));
            string text = SharesException.GenerateExceptions(list);
            // Each entry is written as the quoted name, a bracketed value and a colon; a plain
            // exception writes 0.
            Assert.Equal("\"music\" [0]:\"old files\" [0]:", text);

            // ParseExceptions keeps only the entries with [0], so two of the four come back.
            ArrayList parsed = SharesException.ParseExceptions(text + "\"timed\" [5]:\"old\" [2001-01-01T10:00:00 5]:");
            Assert.Equal(2, parsed.Count);
            Assert.Equal("old files", ((SharesException)parsed[1]).Name);
            Assert.True(((SharesException)parsed[1]).except);

            // Timed entries come back with their time; only an elapsed interval is due for a scan.
            text = SharesException.GenerateExceptions(new ArrayList {
                new SharesException("music", DateTime.Now.AddHours(-3), 60), new SharesException("docs", DateTime.Now, 600) });
            // ParseTimeExceptions keeps the timed entries and drops the [0] one, so three come
            // back.
            parsed = SharesException.ParseTimeExceptions(text + "\"old\" [2001-01-01T10:00:00 5]:\"kept\" [0]:");
            Assert.Equal(3, parsed.Count);
            SharesException music = (SharesException)parsed[0], old = (SharesException)parsed[2];
            // old, dated 2001 with a 5-minute interval, is due, while music is not.
            Assert.Equal(new object[] { "music", 60, false, "docs", 600, "old", new DateTime(2001, 1, 1, 10, 0, 0), true },
                new object[] { music.Name, music.Minutes, music.forScan, ((SharesException)parsed[1]).Name,
                    ((SharesException)parsed[1]).Minutes, old.Name, old.Date, old.forScan });
            Assert.InRange(music.Date, DateTime.Now.AddSeconds(-5), DateTime.Now);
        }

        [Fact]
        public void NoRegistrationKeyPassesAndTheTrialRuns()
        {
            // Neither a patterned key nor free text is accepted.
            Assert.False(Configuration.RegisterKeyIsValid("AAAA-AAAA"));
            Assert.False(Configuration.RegisterKeyIsValid("no key"));
            // The trial end falls within the next 30 days.
            Assert.InRange(Configuration.EndOfTrial, DateTime.Now, DateTime.Now.AddDays(30));
        }

        [Fact]
        public void LogFileGetsTheMessagesOfTheConfiguredLevel()
        {
            Assert.True(Logs.CreateLog());
            // The log is written as log.txt in the folder of the engine's assembly.
            string file = Path.Combine(Path.GetDirectoryName(typeof(Logs).Assembly.Location), "log.txt");
            string mark = Guid.NewGuid().ToString("N");
            // A unique mark picks out this run's lines; at the configured level the Error line is
            // written and the Debug line is not.
            Logs.WriteLog(LogMode.Error, "error " + mark);
            Logs.WriteLog(LogMode.Debug, "debug " + mark);
            string text = File.ReadAllText(file);
            Assert.Contains("error " + mark, text);
            Assert.DoesNotContain("debug " + mark, text);
        }

        [Fact]
        public void NetBiosScanStoresTheMachineWorkgroupAndUserThatAHostReports()
        {
            Assert.True(Database.Created);
            // A node status reply as a Windows host sends it: names of 15 characters padded with
            // spaces, each followed by its type; the user's name has type 3.
            byte[] reply = new byte[57 + 18 * 3];
            reply[0] = 6;
            reply[7] = 1;
            string[] names = { "PC32", "OFFICE", "JOHN" };
            // Entries start at byte 57 and take 18 bytes each, so JOHN starts at 93 and its type
            // byte is at 93 + 15 = 108.
            for (int i = 0; i < 3; i++) Encoding.ASCII.GetBytes(names[i].PadRight(15)).CopyTo(reply, 57 + 18 * i);
            reply[57 + 18 * 2 + 15] = 3;
            using (UdpClient host = new UdpClient(new IPEndPoint(IPAddress.Parse("127.0.0.32"), 137)))
            {
                // Takes one request and answers its sender with the prepared bytes.
                System.Threading.Thread answer = new System.Threading.Thread(() =>
                {
                    IPEndPoint from = null;
                    host.Receive(ref from);
                    host.Send(reply, reply.Length, from);
                });
                answer.Start();
                CollecterInfo found = new CollecterInfo();
                new ScanNet().ScanNetForInfo("127.0.0.32", ref found, false, true);
                answer.Join();
            }
            // The first name is stored as the NetBIOS name, the second as the workgroup and the
            // type-3 name as the user, and the host is marked active.
            Assert.Equal(new object[] { "PC32", "OFFICE", "JOHN", "T" },
                Database.Query("select NetBiosName, Workgroup, UserName, IsActive from hostlist where IP = '127.0.0.32'").Rows[0].ItemArray);
        }
    }
}
