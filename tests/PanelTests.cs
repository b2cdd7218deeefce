/*
 * Drives the search panel's page-building library directly against a database filled by the
 * engine's indexing code, then reads back what a page would show. A static constructor indexes one
 * host, ZEBRA31, once for the class. Each test flattens the returned control tree with Show and
 * checks it for the expected link and text strings. PathID looks up folder ids so the expected
 * browser URLs can be built. The tests that change shared state, such as duplicate path rows or
 * the database name setting, undo it in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Web.UI;
using System.Web.UI.WebControls;
using BeldaLio.AdvancedNetworkSearch.SearchEngine;
using BeldaLio.SearchPanel.Functions;
using BeldaLio.SearchPanel.MP3;
using Xunit;

namespace BeldaLio.Tests
{
    /// <summary>
    /// The pages' jobs through the panel's library, as the pages join it, over a host that the
    /// engine's ServiceSQL indexed.
    /// </summary>
    public class PanelTests
    {
        /// <summary>
        /// This is the base URL handed to the browser builders, and every expected browser link
        /// starts with it.
        /// </summary>
        const string Browse = "./browser.aspx?";
        static readonly int HostID;

        /// <summary>
        /// Runs once before any test in the class. The host is added and scanned, then the
        /// full-text catalog is refreshed so word searches can match its files.
        /// </summary>
        static PanelTests()
        {
            Database.MakeTree("127.0.0.31");
            HostID = Database.AddHost("127.0.0.31", "ZEBRA31");
            Database.ScanSmb(HostID, "127.0.0.31");
            ServiceSQL.UpdateFullTextCatalog();
            ServiceSQL.UpdateFullTextCatalog();
        }

        /// <summary>The links (url, text) and the texts of a control's tree.</summary>
        static List<string> Show(Control control)
        {
            // Walks the tree depth first, parents before children. A HyperLink therefore appears
            // as "url text", followed by whatever its own child controls contain.
            List<string> shown = new List<string>();
            if (control is HyperLink) shown.Add(((HyperLink)control).NavigateUrl + " " + ((HyperLink)control).Text);
            if (control is LiteralControl) shown.Add(((LiteralControl)control).Text);
            if (control is Literal) shown.Add(((Literal)control).Text);
            foreach (Control child in control.Controls) shown.AddRange(Show(child));
            return shown;
        }

        static string PathID(string path)
        {
            // min picks the lowest id when a path has several rows, as happens after the duplicate
            // inserts in the browser test.
            return Database.Query("select min(PathID) from sharespath where Path = @p0", path).Rows[0][0].ToString();
        }

        [Fact]
        public void SearchFindsAFileByAWordAndLinksToTheBrowser()
        {
            Assert.True(Configure.CheckConnection());
            QueryParams query = new QueryParams();
            query.Query = "loud";
            query.Type = "smb";
            List<string> shown = Show(Lib.GenerateTable("./default.aspx?", query));
            Assert.Contains(@"file://ZEBRA31/music/rock/Loud Song.mp3 \\ZEBRA31\music\rock\Loud Song.mp3", shown);
            Assert.Contains("./browser.aspx?st=smb&comp=" + HostID + "&pid=" + PathID("/music/rock/") + " open in browser", shown);

            // One word with an excluded word keeps the file kind's extensions (as CreateArray takes
            // them from web.config's UserType-Documents), so a document is found among more songs
            // of that word than the 300 ids searched.
            string root = Helpers.NewFolder();
            string dir = Path.Combine(root, "127.0.0.33", "quux");
            Directory.CreateDirectory(dir);
            // All 320 one-byte songs match the word quux, which is more than the 300 ids searched.
            for (int i = 0; i < 320; i++) File.WriteAllBytes(Path.Combine(dir, "quux " + i + ".ogg"), new byte[1]);
            Helpers.SetSetting("ShareRoot", root);
            int quux = Database.AddHost("127.0.0.33", "QUUX33");
            Database.ScanSmb(quux, "127.0.0.33");
            // The text file is written only after the first scan, so the second scan adds it after
            // all 320 songs.
            File.WriteAllBytes(Path.Combine(dir, "quux notes.txt"), new byte[1]);
            Database.ScanSmb(quux, "127.0.0.33");
            ServiceSQL.UpdateFullTextCatalog();
            query = new QueryParams();
            query.Query = "quux -zzz";
            query.Check();
            query.CreateArray();
            query.Filter = "Documents";
            query.filter = new[] { "txt", "doc", "pdf", "odt" };
            DataTable found = SqlRequest.GetIDs(query);
            // Only the text file survives, because none of the .ogg names carries a document
            // extension.
            Assert.Equal(1, found.Rows.Count);
            Assert.Equal("quux notes.txt", found.Rows[0][0]);

            // A query of symbols alone finds nothing.
            query = new QueryParams();
            // The query is three apostrophes and nothing else. The check only demands that no
            // shown string contains Error.
            query.Query = "\'\'\'";
            Assert.DoesNotContain(Show(Lib.GenerateTable("./default.aspx?", query)), s => s.Contains("Error"));
        }

        [Fact]
        public void BrowserWalksFromALetterToAHostAShareAndAFolder()
        {
            Assert.True(Configure.CheckConnection());
            // Hosts are listed under their first letter. The link text is the lowercased name
            // followed by its search type in brackets, and in this URL comp comes before st.
            Assert.Contains(Browse + "comp=" + HostID + "&st=smb zebra31 [smb]", Show(WebBrowser.GenerateListHost("Z", Browse)));
            string music = PathID("/music/");
            // Share and folder links put st first, and show the name after a bar and a
            // non-breaking space.
            Assert.Contains(Browse + "st=smb&comp=" + HostID + "&pid=" + music + " |&nbsp;music",
                Show(WebBrowser.GenerateSharesByHost(HostID.ToString(), SearchType.SMB, Browse)));
            List<string> folder = Show(WebBrowser.GenerateShares(HostID.ToString(), music, SearchType.SMB, Browse));
            Assert.Contains("|&nbsp;notes.txt", folder);
            Assert.Contains(Browse + "st=smb&comp=" + HostID + "&pid=" + PathID("/music/rock/") + " |&nbsp;rock", folder);
            // The crumbs for rock include a link back to its parent folder, music.
            List<string> crumbs = Show(WebBrowser.GeneratePath(HostID.ToString(), PathID("/music/rock/"), SearchType.SMB, Browse));
            Assert.Contains(Browse + "st=smb&comp=" + HostID + "&pid=" + music + " music", crumbs);

            // A path stored twice still lists the share and the folder.
            Database.Execute("insert into sharespath (Path) values ('/music/')");
            Database.Execute("insert into sharespath (Path) values ('/music/rock/')");
            try
            {
                // EndsWith is used because a listed link may carry either PathID of a duplicated
                // path.
                Assert.Contains(Show(WebBrowser.GenerateSharesByHost(HostID.ToString(), SearchType.SMB, Browse)), s => s.EndsWith(" |&nbsp;music"));
                Assert.Contains(Show(WebBrowser.GenerateShares(HostID.ToString(), music, SearchType.SMB, Browse)), s => s.EndsWith(" |&nbsp;rock"));
            }
            finally
            {
                // Removes the rows of the two paths whose PathID lies above the lowest rock id, so
                // the duplicates do not outlive this test.
                Database.Execute("delete from sharespath where PathID > @p0 and Path in ('/music/', '/music/rock/')", int.Parse(PathID("/music/rock/")));
            }
        }

        [Fact]
        public void Mp3SearchFindsATaggedFileByItsArtist()
        {
            Assert.True(Configure.CheckConnection());
            MP3QueryParams query = new MP3QueryParams();
            query.Query = "noisy band";
            // Joining every shown string lets one substring check cover texts spread over several
            // controls.
            string shown = string.Join("\n", Show(Mp3lib.FindMp3Files(query)));
            // The artist query has to match through the ID3 tag, because the file name contains
            // neither word.
            Assert.Contains("Loud Song.mp3", shown);
            Assert.Contains("Noisy Band", shown);

            query = new MP3QueryParams();
            query.Query = "\'\'\'";
            Assert.DoesNotContain(Show(Mp3lib.FindMp3Files(query)), s => s.Contains("Error"));
        }

        [Fact]
        public void AQueryWithNoConnectionShowsTheNoConnectionMessage()
        {
            // Pointing DatabaseName at a file that does not exist, then reloading the connection
            // string, makes every later query fail to connect.
            Helpers.SetSetting("DatabaseName", "/nonexistent/index.fdb");
            Configure.GetConnectionString();
            try
            {
                Assert.False(Configure.CheckConnection());
                QueryParams query = new QueryParams();
                query.Query = "loud";
                Assert.Contains("Can not connect to SQL Server", string.Join("\n", Show(Lib.GenerateTable("./default.aspx?", query))));
            }
            finally
            {
                // Restores the name and reloads it so the other tests reach the indexed database
                // again. Because tests run one at a time, no other test sees the broken setting in
                // the meantime.
                Helpers.SetSetting("DatabaseName", Database.Name);
                Configure.GetConnectionString();
            }
        }
    }
}
