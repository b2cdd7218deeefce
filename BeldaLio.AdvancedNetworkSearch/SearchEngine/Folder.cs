/*
 * Builds an in-memory tree of a host's folders and files and saves it to the database.
 * GetFtpShares connects to an FTP server, and SearchFtpChildren walks it depth-first over one
 * connection, parsing each listing line. GetShares enumerates a host's SMB shares, and
 * SearchChildren walks each share root through DirectoryInfo. Both walks keep a folder's own file
 * sizes in Size, add each child's total into SizeWithSubDirectory and drop files refused by the
 * configured filter, except SMB files read as MP3. UpdateSQL then saves the finished tree through
 * SaveSQLTree. GetQueryString and ClearSpaces turn typed words into a quoted query string.
 */
namespace BeldaLio.AdvancedNetworkSearch.SearchEngine
{
    using BeldaLio.AdvancedNetworkSearch.Config;
    using BeldaLio.AdvancedNetworkSearch.Ftp;
    using BeldaLio.AdvancedNetworkSearch.MP3;
    using System;
    using System.Collections;
    using System.Data;
    using System.IO;
    using System.Text.RegularExpressions;
    using System.Threading;

    public class Folder
    {
        public string Name;
        public long Size;
        /// <summary>
        /// Own file sizes plus every child's SizeWithSubDirectory; it is set by the tree walks, and
        /// a folder found empty keeps 0.
        /// </summary>
        public long SizeWithSubDirectory;
        private int CountFiles = 0;
        private int CountFolders = 0;
        /// <summary>
        /// Stays true until a walk finds at least one listed entry. The scan loops index a host
        /// only when its root has IsEmpty false.
        /// </summary>
        public bool IsEmpty = true;
        public CollecterFolders folders;
        /// <summary>
        /// IsFolders and IsFiles are set only when the matching collection is created, and
        /// SaveSQLTree reads them to decide what to save. The collection fields stay null while
        /// these flags are false.
        /// </summary>
        private bool IsFolders = false;
        public CollecterFiles files;
        private bool IsFiles = false;

        private void CreateCollecterFolders()
        {
            this.folders = new CollecterFolders();
            this.IsFolders = true;
        }

        private void CreateCollecterFiles()
        {
            this.files = new CollecterFiles();
            this.IsFiles = true;
        }

        /// <summary>
        /// Sizing the collection to the listed count means it never grows during a walk; files
        /// refused by the filter just leave slots unused.
        /// </summary>
        private void CreateCollecterFolders(int StartCount)
        {
            this.folders = new CollecterFolders((uint) StartCount);
            this.IsFolders = true;
        }

        private void CreateCollecterFiles(int StartCount)
        {
            this.files = new CollecterFiles((uint) StartCount);
            this.IsFiles = true;
        }

        public static Folder GetFtpShares(string server)
        {
            // Logs in anonymously with the user name and password passed on here.
            return GetFtpShares(server, "anonymous", "anonymous@");
        }

        /// <summary>
        /// Returns null when the connection fails or is refused. After a connect, a failure while
        /// walking the tree still returns the partly built tree, because the outer catch swallows
        /// it after closing the connection.
        /// </summary>
        public static Folder GetFtpShares(string server, string user, string password)
        {
            // folder stays null until the connection is up, so each early return gives null.
            Folder folder = null;
            FTPClient client = null;
            try
            {
                try
                {
                    client = new FTPClient();
                    client.Connect(server, user, password);
                }
                catch (Exception exception)
                {
                    Logs.WriteLog(LogMode.Error, "(FTP) Connection Warning: " + exception.Message);
                    return folder;
                }
                // Connect can return without throwing yet leave the client disconnected; that case
                // also gives null.
                if (!client.IsConnected)
                {
                    return folder;
                }
                // The root folder is named after the server, and the walk starts at "/".
                folder = new Folder(server);
                folder.SearchFtpChildren(ref client, "/");
                if (client.IsConnected)
                {
                    client.Disconnect();
                }
            }
            catch
            {
                if (client != null && client.IsConnected) client.Disconnect();
            }
            return folder;
        }

        /// <summary>
        /// Lists foldername on the shared client and builds this folder's files and subfolders from
        /// it. Returns false when the connection is gone or a listing fails, which makes every
        /// caller up the chain stop walking its remaining subfolders. Returns true on success, and
        /// also when the change of directory fails with a 550 reply, so that folder stays empty and
        /// its siblings are still walked. Paths are absolute and end in '/': child "docs" of
        /// "/pub/" is walked as "/pub/docs/".
        /// </summary>
        private bool SearchFtpChildren(ref FTPClient client, string foldername)
        {
            if (!client.IsConnected)
            {
                return false;
            }
            try
            {
                client.ChDir(foldername);
                Logs.WriteLog(LogMode.Debug, "(FTP) Chdir to '" + foldername + "'");
            }
            catch (Exception exception)
            {
                Logs.WriteLog(LogMode.Error, "(FTP) Can't chdir to '" + foldername + "' . " + exception.Message);
                if (exception.Message.Substring(0, 4) == "550 ")
                {
                    return true;
                }
                return false;
            }
            ArrayList list = null;
            try
            {
                list = client.SafeDir();
            }
            catch (Exception exception)
            {
                Logs.WriteLog(LogMode.Error, "(FTP) Can't list '" + foldername + "'. Connected '" + client.IsConnected + "'." + exception.Message);
                return false;
            }
            int fileCount = 0;
            int folderCount = 0;
            // Only lines the parser recognizes are kept, and their counts decide which collections
            // are created.
            ArrayList entries = new ArrayList(list.Count);
            Logs.WriteLog(LogMode.Debug, "(FTP) Got " + list.Count + " strings");
            for (int i = 0; i < list.Count; i++)
            {
                string str = (string) list[i];
                Logs.WriteLog(LogMode.Debug, " " + i + " " + str);
                FTPResponseParser parser = FTPResponseParser.Parse(str);
                if (parser.type != ShareType.UNKNOW)
                {
                    entries.Add(parser);
                    if (parser.type == ShareType.DIRECTORY)
                    {
                        folderCount++;
                    }
                    if (parser.type == ShareType.FILE)
                    {
                        fileCount++;
                    }
                }
            }
            // A listing with no files or folders leaves this folder empty, with both sizes at 0.
            if ((fileCount == 0) && (folderCount == 0))
            {
                this.IsEmpty = true;
            }
            else
            {
                this.IsEmpty = false;
                if (fileCount != 0)
                {
                    this.CreateCollecterFiles(fileCount);
                    for (int j = 0; j < entries.Count; j++)
                    {
                        FTPResponseParser entry = (FTPResponseParser) entries[j];
                        // Files refused by the FTP filter are neither stored nor counted in Size.
                        if ((entry.type == ShareType.FILE) && this.FileFilterOK(entry.Name, Configuration.FTPFilterConf))
                        {
                            DFile item = new DFile(entry.Name);
                            item.Size = entry.Size;
                            this.files.Add(item);
                            this.Size += item.Size;
                        }
                    }
                }
                // The total starts from this folder's own files, and each child's total is added
                // as that child finishes.
                this.SizeWithSubDirectory = this.Size;
                if (folderCount != 0)
                {
                    this.CreateCollecterFolders(folderCount);
                    for (int k = 0; k < entries.Count; k++)
                    {
                        FTPResponseParser entry = (FTPResponseParser) entries[k];
                        if (entry.type == ShareType.DIRECTORY)
                        {
                            Folder folder = new Folder(entry.Name);
                            // The child call changes the client's working directory. The next
                            // child is still entered correctly because it is reached by its
                            // absolute path.
                            bool connected = folder.SearchFtpChildren(ref client, foldername + folder.Name + "/");
                            this.SizeWithSubDirectory += folder.SizeWithSubDirectory;
                            this.folders.Add(folder);
                            // The child is added before its result is checked, so a partly scanned
                            // subtree is kept and counted in the sizes.
                            if (!connected)
                            {
                                return false;
                            }
                        }
                    }
                }
            }
            // A 1 ms sleep after each finished folder briefly yields the thread.
            Thread.Sleep(1);
            return true;
        }

        /// <summary>
        /// Shares named by a permanent entry of exceptionss (SharesException) are left out. Returns
        /// null for a blank server or when enumeration fails. With no shares it also returns null,
        /// so callers cannot tell this case from a failure.
        /// </summary>
        public static Folder GetShares(string server, ArrayList exceptionss)
        {
            ShareCollection shares = null;
            Folder folder = null;
            if (server == null)
            {
                return folder;
            }
            // Surrounding whitespace is removed, and a blank result gives null.
            server = server.Trim();
            if (server.Length == 0)
            {
                return folder;
            }
            try
            {
                // Any exception from enumeration is swallowed and leads to the null return below.
                shares = ShareCollection.GetShares(server);
            }
            catch
            {
            }
            if (shares == null)
            {
                Logs.WriteLog(LogMode.Error, "(SMB) Unable to enumerate the shares on " + server + ".");
                return folder;
            }
            if (shares.Count > 0)
            {
                folder = new Folder(server);
            }
            else
            {
                Logs.WriteLog(LogMode.Info, "(SMB) Nothing on " + server + ".");
                return folder;
            }
            // The root holds one child per share that was walked; the root's own Size stays 0.
            folder.CreateCollecterFolders();
            FolderFilterType folderFilter = Configuration.SMBFilterConf.FolderFilter;
            for (int i = 0; i < shares.Count; i++)
            {
                Share share = shares[i];
                // Only file-system shares with a non-empty name are considered.
                if (share.IsFileSystem && (share.NetName.Length != 0))
                {
                    FolderFilterType shareType = FolderFilterType.COMMON;
                    // A name ending in '$' counts as a hidden share. The configured folder filter
                    // flags must include HIDDEN (or COMMON for the others) for the share to be scanned.
                    if (share.NetName[share.NetName.Length - 1] == '$')
                    {
                        shareType = FolderFilterType.HIDDEN;
                    }
                    else
                    {
                        shareType = FolderFilterType.COMMON;
                    }
                    // Only permanent entries (except true) exclude a share; timed entries in the
                    // list have no effect here.
                    bool excepted = false;
                    if (exceptionss != null)
                        foreach (SharesException exception in exceptionss)
                            if (exception.except && exception.Name == share.NetName) excepted = true;
                    // With a filter of COMMON only, "docs" is scanned and "admin$" is skipped.
                    if ((folderFilter & shareType) != 0 && !excepted)
                    {
                        Folder shareFolder = new Folder(share.NetName);
                        shareFolder.IsEmpty = false;
                        Logs.WriteLog(LogMode.Info, "(SMB) ShareName = " + shareFolder.Name);
                        try
                        {
                            // A share without a root is skipped without being added and without
                            // the pause.
                            DirectoryInfo root = share.Root;
                            if (root == null)
                            {
                                continue;
                            }
                            // If reading the root lists or walking them throws, the share is
                            // logged and left out of the root.
                            shareFolder.SearchChildren(root.GetDirectories(), root.GetFiles());
                            folder.folders.Add(shareFolder);
                            folder.IsEmpty = false;
                            Thread.Sleep(2);
                        }
                        catch (Exception exception)
                        {
                            Logs.WriteLog(LogMode.Error, "(SMB) Warning: " + exception.Message.Replace("\r\n", "  "));
                        }
                    }
                }
            }
            // The root total is recomputed as the sum of its shares' totals. If no share was
            // added, this is 0, the root keeps IsEmpty true, and the scan loop commits the host
            // without indexing.
            folder.SizeWithSubDirectory = 0L;
            for (int j = 0; j < folder.folders.Count; j++)
            {
                folder.SizeWithSubDirectory += folder.folders.folders[j].SizeWithSubDirectory;
            }
            return folder;
        }

        public Folder(string name)
        {
            this.Name = name;
            this.CountFiles = 0;
            this.CountFolders = 0;
            this.IsFolders = false;
            this.IsFiles = false;
            this.IsEmpty = true;
        }

        /// <summary>
        /// The regex is matched against the lower-cased name. If the pattern is invalid, every file
        /// is kept. InList keeps the matching names, and ExceptList keeps the names that do not
        /// match.
        /// </summary>
        private bool FileFilterOK(string filename, FTPFilter Filter)
        {
            if (Filter.FileFilter == FileFilterType.NoFilter)
            {
                return true;
            }
            // GetRE supplies the pattern. Because names are lower-cased first, upper-case letters
            // in a pattern cannot match.
            string pattern = Filter.GetRE;
            filename = filename.ToLower();
            bool matches = false;
            try
            {
                matches = Regex.IsMatch(filename, pattern);
            }
            catch
            {
                return true;
            }
            if ((Filter.FileFilter == FileFilterType.InList) && matches)
            {
                return true;
            }
            if ((Filter.FileFilter == FileFilterType.ExceptList) && !matches)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Fills this folder from directory and file lists that have already been read, and
        /// recurses into each subdirectory by reading its lists. When MP3 tag indexing is on and
        /// ID3v1.Check accepts a name, the file is kept whatever the SMB filter says. Its tag is
        /// then read from the full path, and IsMp3 is set only when a tag was found. All other
        /// files go through the SMB filter. A file or subfolder that throws is skipped with a
        /// console message, and the rest go on.
        /// </summary>
        private void SearchChildren(DirectoryInfo[] DI, FileInfo[] FI)
        {
            this.CountFiles = FI.Length;
            this.CountFolders = DI.Length;
            if ((this.CountFiles == 0) && (this.CountFolders == 0))
            {
                this.IsEmpty = true;
            }
            else
            {
                this.IsEmpty = false;
                if (this.CountFiles > 0)
                {
                    this.CreateCollecterFiles(this.CountFiles);
                    for (int i = 0; i < this.CountFiles; i++)
                    {
                        try
                        {
                            DFile file;
                            string name = FI[i].Name;
                            file = null;
                            if (Configuration.IndexMP3Tegs && ID3v1.Check(name))
                            {
                                file = new DFile(name);
                                file.Size = FI[i].Length;
                                file.mp3teg = new ID3v1(FI[i].FullName, true);
                                file.mp3teg.FileName = file.Name;
                                file.mp3teg.FileSize = (int) file.Size;
                                if (file.mp3teg.HasID3Tag)
                                {
                                    file.IsMp3 = true;
                                }
                                Thread.Sleep(1);
                            }
                            if ((file == null) && !this.FileFilterOK(name, Configuration.SMBFilterConf))
                            {
                                continue;
                            }
                            if (file == null)
                            {
                                file = new DFile(name);
                                file.Size = FI[i].Length;
                            }
                            this.files.Add(file);
                            this.Size += file.Size;
                        }
                        catch
                        {
                            Console.WriteLine(" error file");
                        }
                    }
                }
                // As in the FTP walk, the total starts from this folder's own files and grows by
                // each finished child.
                this.SizeWithSubDirectory = this.Size;
                if (this.CountFolders > 0)
                {
                    this.CreateCollecterFolders(this.CountFolders);
                    for (int j = 0; j < this.CountFolders; j++)
                    {
                        try
                        {
                            Folder folder = new Folder(DI[j].Name);
                            // A subfolder whose lists cannot be read is left out entirely, size
                            // included.
                            folder.SearchChildren(DI[j].GetDirectories(), DI[j].GetFiles());
                            this.folders.Add(folder);
                            this.SizeWithSubDirectory += folder.SizeWithSubDirectory;
                        }
                        catch
                        {
                            Console.WriteLine(" error folder");
                        }
                    }
                }
                Thread.Sleep(1);
            }
        }

        /// <summary>
        /// Saves this folder and, recursively, its subfolders. The root call (PathID 0) gets path
        /// "/", and every deeper folder appends its own name: root "/", child "music" "/music/",
        /// its child "rock" "/music/rock/". The root's own name is never part of a path. A folder
        /// with neither collection saves nothing and returns true. Returns false only when SavePath
        /// gives an id of 0 or less. A path over 449 characters skips the whole subtree but still
        /// returns true, and children's results are not checked.
        /// </summary>
        private bool SaveSQLTree(int HostID, int PathID, string Path, SearchType Type)
        {
            if (this.IsFiles || this.IsFolders)
            {
                if (PathID == 0)
                {
                    Path = "/";
                }
                else
                {
                    Path = Path + this.Name + "/";
                }
                if (Path.Length > 449)
                {
                    return true;
                }
                PathID = ServiceSQL.SavePath(Path);
                if (PathID <= 0)
                {
                    return false;
                }
            }
            else
            {
                return true;
            }
            if (this.IsFiles)
            {
                // For SMB, IndexSMBSkip turns off the file and folder rows, while MP3 tags can
                // still be saved; FTP always saves its files.
                if (Type == SearchType.SMB)
                {
                    if (!Configuration.IndexSMBSkip)
                    {
                        ServiceSQL.SaveSQLFiles(ref this.files, PathID, HostID, Type);
                    }
                    // Only files with a found ID3 tag are collected. Such files come only from the
                    // SMB walk with tag reading on.
                    if (Configuration.IndexMP3Tegs)
                    {
                        Mp3Tegs tegs = new Mp3Tegs();
                        for (int i = 0; i < this.files.Count; i++)
                        {
                            if (this.files.files[i].IsMp3)
                            {
                                tegs.AddTeg(this.files.files[i].mp3teg);
                            }
                        }
                        ServiceSQL.SaveMp3s(tegs, PathID, HostID);
                    }
                }
                if (Type == SearchType.FTP)
                {
                    ServiceSQL.SaveSQLFiles(ref this.files, PathID, HostID, Type);
                }
            }
            if (this.IsFolders)
            {
                // Folder rows are saved before recursing, and each child receives this folder's
                // PathID and path as its parent's.
                if ((Type == SearchType.FTP) || ((Type == SearchType.SMB) && !Configuration.IndexSMBSkip))
                {
                    ServiceSQL.SaveSQLFolders(ref this.folders, PathID, HostID, Type);
                }
                for (int j = 0; j < this.folders.Count; j++)
                {
                    this.folders.folders[j].SaveSQLTree(HostID, PathID, Path, Type);
                    // Once its subtree is saved, each child is replaced by an empty placeholder.
                    // Placeholders have no collections, so a later save of this tree writes no
                    // rows beneath them.
                    this.folders.folders[j] = new Folder("deleted");
                }
            }
            return true;
        }

        /// <summary>
        /// Entry point for saving a built tree; HostID ties every saved row to its host.
        /// </summary>
        public void UpdateSQL(int HostID, SearchType Type)
        {
            this.SaveSQLTree(HostID, 0, "/", Type);
        }

        /// <summary>
        /// Searches row by row for the first row whose NameID and Type match, comparing them as
        /// strings. Returns that row's ID, or 0 when no row matches.
        /// </summary>
        private long FindItemInTable(DataTable table, long ItemNameID, string ItemType)
        {
            for (int i = 0; i < table.Rows.Count; i++)
            {
                if ((table.Rows[i]["NameID"].ToString() == ItemNameID.ToString()) && (table.Rows[i]["Type"].ToString() == ItemType))
                {
                    return long.Parse(table.Rows[i]["ID"].ToString());
                }
            }
            return 0L;
        }

        /// <summary>
        /// Builds a quoted query from words. A string without spaces is only wrapped in quotes.
        /// Otherwise outer spaces are trimmed, runs of spaces are collapsed to one, and each word
        /// is quoted and joined with " and ". For example, "  red  car " gives "\"red\"  and
        /// \"car\" ", with a doubled space before "and" and a trailing space. A string of only
        /// spaces gives an empty pair of quotes and a space.
        /// </summary>
        private string GetQueryString(string str)
        {
            if (str.IndexOf(" ") == -1)
            {
                str = "\"" + str + "\"";
                return str;
            }
            str = this.ClearSpaces(str);
            int index = 0;
            // Each round removes one space of a run, so three spaces take two rounds to become
            // one.
            while ((index = str.IndexOf("  ")) != -1)
            {
                str = str.Substring(0, index) + str.Substring(index + 1);
            }
            string[] words = str.Split(' ');
            string query = null;
            for (int i = 0; i < words.Length; i++)
            {
                query = query + "\"" + words[i] + "\" ";
                if (i != (words.Length - 1))
                {
                    query = query + " and ";
                }
            }
            return query;
        }

        /// <summary>
        /// Trims only the ' ' character from both ends. Tabs stay, and a string of only spaces
        /// becomes empty.
        /// </summary>
        private string ClearSpaces(string str)
        {
            int index = str.Length - 1;
            while (index >= 0)
            {
                if (str[index] != ' ')
                {
                    break;
                }
                index--;
            }
            str = str.Substring(0, index + 1);
            index = 0;
            while (index < str.Length)
            {
                if (str[index] != ' ')
                {
                    break;
                }
                index++;
            }
            return str.Substring(index);
        }
    }
}
