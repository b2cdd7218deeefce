/*
 * Keeps the program's settings as values in the local machine registry and exposes them as typed
 * properties, each falling back to a fixed default when a value is missing or does not parse. Most
 * properties reopen the key on every read. The two filters, the database type, the log mode and
 * the database connection string are cached in static fields, and the setters that feed the
 * connection string clear its cache. SqlServerType decides whether host, user, password and
 * database name come from stored SQL Server values or from embedded defaults; these build the
 * connection strings used to test a connection or to create a database from a GO-separated
 * resource script. The static constructor loads a trial end date from isolated storage,
 * RegisterKeyIsValid checks a signed licence key with DSA, and WriteError appends log lines to a
 * text file, while the nested Statistica and Times classes hold counters in their own subkey and
 * in-memory copies of the timestamps.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.IO.IsolatedStorage;
using System.Runtime.Serialization.Formatters.Binary;
using System.Reflection;
using System.Text.RegularExpressions;
using FirebirdSql.Data.FirebirdClient;
using System.Collections;
using System.Security.AccessControl;
using System.Security.Principal;
using Microsoft.Win32;
using System.ServiceProcess;


namespace BeldaLio.AdvancedNetworkSearch.Config
{
    public class Configuration
    {
        /// <summary>
        /// All three paths are opened under the local machine hive; Times and IPRange are subkeys
        /// of the main key. Most accessors open a fresh handle and close it after use, so no handle
        /// stays open between calls.
        /// </summary>
        const string registryPath = @"Software\BeldaLio\ANS_3";
        const string registryPathTimes = @"Software\BeldaLio\ANS_3\Times";
        const string registryPathIPRange = @"Software\BeldaLio\ANS_3\IPRange";

        /// <summary>
        /// Number of days added to the current time when the static constructor first writes the
        /// trial file.
        /// </summary>
        const double trialPeriod = 30;

        /// <summary>
        /// Cached filter; null means the registry has not been read yet. Once filled, later reads
        /// do not see registry changes made outside this process.
        /// </summary>
        private static SMBFilter _SMBFilterConf = null;

        public static SMBFilter SMBFilterConf
        {
            get
            {
                // After the first load, the cached object itself is returned. A caller that edits
                // its fields changes what every other caller sees, but nothing is written until
                // the setter runs.
                if (_SMBFilterConf != null) return _SMBFilterConf;
                SMBFilter filter = new SMBFilter();
                RegistryKey key = GetKey;
                // When no key can be opened, a default filter is returned without being cached, so
                // the next read tries the registry again.
                if (key == null) return filter;
                string str = (string)key.GetValue("SMBFilterConfFolder");
                // The folder mode is stored as the enum member name. A missing value or any name
                // other than HIDDEN or COMMON yields ALL. For example, a stored "hidden" fails the
                // case-sensitive comparison and becomes ALL.
                if (str == null)
                {
                    filter.FolderFilter = FolderFilterType.ALL;
                }
                else
                {
                    try
                    {
                        if (str == FolderFilterType.HIDDEN.ToString())
                            filter.FolderFilter = FolderFilterType.HIDDEN;
                        else if (str == FolderFilterType.COMMON.ToString())
                            filter.FolderFilter = FolderFilterType.COMMON;
                        else
                            filter.FolderFilter = FolderFilterType.ALL;
                    }
                    catch (Exception) { filter.FolderFilter = FolderFilterType.ALL; }
                }
                // The file mode follows the same rule: an exact InList or ExceptList selects that
                // mode, and anything else, including no value, gives NoFilter.
                str = (string)key.GetValue("SMBFilterConfFile");
                if (str == null)
                {
                    filter.FileFilter = FileFilterType.NoFilter;
                }
                else
                {
                    try
                    {
                        if (str == FileFilterType.InList.ToString())
                            filter.FileFilter = FileFilterType.InList;
                        else if (str == FileFilterType.ExceptList.ToString())
                            filter.FileFilter = FileFilterType.ExceptList;
                        else
                            filter.FileFilter = FileFilterType.NoFilter;
                    }
                    catch (Exception) { filter.FileFilter = FileFilterType.NoFilter; }
                }
                byte[] list;
                // A value of another registry type fails the byte[] cast; this is logged and
                // treated as though no list were stored.
                try
                {
                    list = (byte[])key.GetValue("SMBFilterConfList");
                }
                catch (Exception e)
                {
                    WriteError("can't read list key:" + e.Message);
                    list = null;
                }
                // When no list is stored, filter.List keeps whatever the new filter was
                // constructed with. Stored bytes go through ListBinder, and any failure, including
                // a type the binder rejects or an empty buffer, replaces the list with an empty
                // ArrayList.
                if (list != null)
                {
                    MemoryStream ms = new MemoryStream(list);
                    BinaryFormatter formatter = new BinaryFormatter();
                    formatter.Binder = new ListBinder();
                    try
                    {
                        filter.List = (ArrayList)formatter.Deserialize(ms);
                    }
                    catch
                    {
                        filter.List = new ArrayList();
                    }
                }
                key.Close();
                _SMBFilterConf = filter;
                return filter;
            }

            set
            {
                // The cache is updated first, so readers in this process see the new filter even
                // if the registry writes below fail.
                _SMBFilterConf = value;

                SetKey("SMBFilterConfFolder", value.FolderFilter.ToString());
                SetKey("SMBFilterConfFile", value.FileFilter.ToString());
                MemoryStream ms = new MemoryStream();
                BinaryFormatter formatter = new BinaryFormatter();
                try
                {
                    // A serialization failure is ignored. Whatever the stream holds at that point
                    // is still stored, and a getter that cannot read it back falls back to an
                    // empty list.
                    formatter.Serialize(ms, _SMBFilterConf.List);
                }
                catch (Exception) { }
                try
                {
                    // GetBuffer returns the stream's whole internal array, which can be longer
                    // than the bytes written; the deserializer stops at the end of the serialized
                    // graph, so the extra bytes are not read.
                    SetKey("SMBFilterConfList", ms.GetBuffer());
                }
                catch (Exception e)
                {
                    WriteError("can't save filter:" + e.Message);
                }
            }
        }

        /// <summary>
        /// The lists kept in the registry are ArrayLists of plain values; no other type is read
        /// back from those bytes.
        /// </summary>
        private class ListBinder : System.Runtime.Serialization.SerializationBinder
        {
            /// <summary>
            /// An exception thrown here surfaces from Deserialize. The two filter getters catch it
            /// and use an empty list, whereas the IPRange getter lets it reach its caller.
            /// </summary>
            public override Type BindToType(string assemblyName, string typeName)
            {
                if (typeName == typeof(ArrayList).FullName) return typeof(ArrayList);
                throw new System.Runtime.Serialization.SerializationException("Type not allowed: " + typeName);
            }
        }

        /// <summary>
        /// Cached the same way as _SMBFilterConf; an FTP filter stores only a file mode and a list,
        /// with no folder mode.
        /// </summary>
        private static FTPFilter _FTPFilterConf = null;

        public static FTPFilter FTPFilterConf
        {
            get
            {
                if (_FTPFilterConf != null) return _FTPFilterConf;
                FTPFilter filter = new FTPFilter();
                RegistryKey key = GetKey;
                // As for SMB, an unopenable key gives an uncached default filter.
                if (key == null) return filter;
                string str;

                // Same name matching as the SMB file mode: only an exact InList or ExceptList is
                // kept, and anything else becomes NoFilter.
                str = (string)key.GetValue("FTPFilterConfFile");
                if (str == null)
                {
                    filter.FileFilter = FileFilterType.NoFilter;
                }
                else
                {
                    try
                    {
                        if (str == FileFilterType.InList.ToString())
                            filter.FileFilter = FileFilterType.InList;
                        else if (str == FileFilterType.ExceptList.ToString())
                            filter.FileFilter = FileFilterType.ExceptList;
                        else
                            filter.FileFilter = FileFilterType.NoFilter;
                    }
                    catch (Exception) { filter.FileFilter = FileFilterType.NoFilter; }
                }
                byte[] list;
                try
                {
                    list = (byte[])key.GetValue("FTPFilterConfList");
                }
                catch (Exception e)
                {
                    WriteError("can't read list key:" + e.Message);
                    list = null;
                }
                if (list != null)
                {
                    MemoryStream ms = new MemoryStream(list);
                    BinaryFormatter formatter = new BinaryFormatter();
                    formatter.Binder = new ListBinder();
                    try
                    {
                        filter.List = (ArrayList)formatter.Deserialize(ms);
                    }
                    catch
                    {
                        filter.List = new ArrayList();
                    }
                }
                key.Close();
                _FTPFilterConf = filter;
                return filter;
            }

            set
            {
                // Mirrors the SMB setter: it updates the cache first, then writes the mode name
                // and the serialized list, ignoring serialization errors and logging write errors.
                _FTPFilterConf = value;

                SetKey("FTPFilterConfFile", value.FileFilter.ToString());
                MemoryStream ms = new MemoryStream();
                BinaryFormatter formatter = new BinaryFormatter();
                try
                {
                    formatter.Serialize(ms, _FTPFilterConf.List);
                }
                catch (Exception) { }
                try
                {
                    SetKey("FTPFilterConfList", ms.GetBuffer());
                }
                catch (Exception e)
                {
                    WriteError("can't save filter:" + e.Message);
                }
            }
        }

        /// <summary>
        /// The integer settings share one pattern. The value is stored as a decimal string, each
        /// read reopens the key with no caching, and a missing or unparsable value gives the
        /// default. For example, a stored "abc" throws FormatException and "99999999999" throws
        /// OverflowException, and both return 24 here.
        /// </summary>
        public static int SMBScanEvery
        {
            get
            {
                string val = GetKeyValue("SMBScanEvery");
                if (val == null) return 24;
                try
                {
                    return Int32.Parse(val);
                }
                catch (Exception) { }
                return 24;
            }
            set
            {
                SetKey("SMBScanEvery", value.ToString());
            }
        }

        /// <summary>
        /// FTP counterpart of SMBScanEvery, with the same default of 24 and the same parsing rules.
        /// </summary>
        public static int FTPScanEvery
        {
            get
            {
                string val = GetKeyValue("FTPScanEvery");
                if (val == null) return 24;
                try
                {
                    return Int32.Parse(val);
                }
                catch (Exception) { }
                return 24;
            }
            set
            {
                SetKey("FTPScanEvery", value.ToString());
            }
        }

        /// <summary>
        /// Defaults to 200 when the value is missing or invalid. No range is enforced, so zero or a
        /// negative number is returned as stored.
        /// </summary>
        public static int PingTimeOut
        {
            get
            {
                string val = GetKeyValue("PingTimeOut");
                if (val == null) return 200;
                try
                {
                    return Int32.Parse(val);
                }
                catch (Exception) { }
                return 200;
            }
            set
            {
                SetKey("PingTimeOut", value.ToString());
            }
        }

        /// <summary>
        /// Defaults to 15 under the same rules; the setter stores any integer unchecked.
        /// </summary>
        public static int PingEvery
        {
            get
            {
                string val = GetKeyValue("PingEvery");
                if (val == null) return 15;
                try
                {
                    return Int32.Parse(val);
                }
                catch (Exception) { }
                return 15;
            }
            set
            {
                SetKey("PingEvery", value.ToString());
            }
        }

        /// <summary>
        /// Defaults to 29, one less than the default of RemoveHostAfter below; neither value is
        /// checked against the other.
        /// </summary>
        public static int RemoveSharesAfter
        {
            get
            {
                string val = GetKeyValue("RemoveSharesAfter");
                if (val == null) return 29;
                try
                {
                    return Int32.Parse(val);
                }
                catch (Exception) { }
                return 29;
            }
            set
            {
                SetKey("RemoveSharesAfter", value.ToString());
            }
        }

        public static int RemoveHostAfter
        {
            get
            {
                string val = GetKeyValue("RemoveHostAfter");
                if (val == null) return 30;
                try
                {
                    return Int32.Parse(val);
                }
                catch (Exception) { }
                return 30;
            }
            set
            {
                SetKey("RemoveHostAfter", value.ToString());
            }
        }

        public static Boolean invalidIPRange(String IPRange)
        {
            if (IPRange == null) return true;
            if (IPRange.Length == 0) return true;
            // Splitting on a literal dot keeps empty parts. "10..1.2" yields an empty second part
            // that fails to parse, and a trailing dot produces a fifth part that fails the count
            // check.
            String[] str = Regex.Split(IPRange, @"\.");
            if (str.Length != 4) return true;
            if (!isIPInt(str[0])) return true;
            if (!isIPInt(str[1])) return true;
            // The non-short-circuit & evaluates both checks, which have no side effects. A part is
            // rejected only when it is neither a number nor a span.
            if (!isIPInt(str[2]) & !isIPRange(str[2])) return true;
            if (!isIPInt(str[3]) & !isIPRange(str[3])) return true;
            return false;
        }

        /// <summary>
        /// Int32.Parse with the default style accepts surrounding whitespace and a leading sign, so
        /// " 7" and "+7" pass. "-1" parses but fails the range test, and "256" is rejected.
        /// </summary>
        private static Boolean isIPInt(String ipPart)
        {
            int val;
            try
            {
                val = Int32.Parse(ipPart);
            }
            catch (Exception)
            {
                return false;
            }
            return (val >= 0) & (val <= 255);
        }

        /// <summary>
        /// A span needs exactly two numbers joined by one hyphen, both from 0 to 255, with the
        /// first strictly smaller. "1-254" passes, "5-5" and "9-3" fail, and "1-2-3" fails on the
        /// part count.
        /// </summary>
        private static Boolean isIPRange(String IPSmallRange)
        {
            String[] str = Regex.Split(IPSmallRange, "-");
            if (str.Length != 2) return false;
            if (!isIPInt(str[0])) return false;
            if (!isIPInt(str[1])) return false;
            int a, b;
            // Both parts have already passed isIPInt, so this parse succeeds for every input that
            // reaches it; the catch still maps a failure to false.
            try
            {
                a = Int32.Parse(str[0]);
                b = Int32.Parse(str[1]);
            }
            catch (Exception)
            {
                return false;
            }
            return a < b;
        }

        /// <summary>
        /// Builds a connection string for a randomly named server with fixed credentials and a
        /// one-second timeout, assigns it to a SqlConnection and reads WorkstationId; Open is never
        /// called. Returns true when none of this throws, and false after logging the exception
        /// message and each entry of its Data collection.
        /// </summary>
        public static Boolean TestMSSQL()
        {
            try
            {
                String cs = "";
                Random ra = new Random();
                // For example, NextDouble giving 0.4815 becomes "0.4815"; the first two characters
                // are dropped and the server name becomes "w4815". A text of two characters or
                // fewer uses "qq" instead.
                String qq = ra.NextDouble() + "";
                if (qq.Length > 2) qq = qq.Substring(2); else qq = "qq";
                cs = cs + "server=w" + qq + ";";
                cs = cs + "uid=w;";
                cs = cs + "pwd=w;";
                cs = cs + "Connect Timeout=1;";
                System.Data.SqlClient.SqlConnection cnn = new System.Data.SqlClient.SqlConnection();
                cnn.ConnectionString = cs;
                String str = cnn.WorkstationId;
            }
            catch (Exception e)
            {
                WriteError(e.Message + " ");
                foreach (string s in e.Data.Keys)
                {
                    WriteError(s + " " + e.Data[s]);
                }
                return false;
            }
            return true;
        }

        /// <summary>
        /// Reads the stored type: the enum name MSSQL selects SQL Server, and anything else,
        /// including a missing value, gives Embedded, so this getter never returns None. It differs
        /// from the public SqlServerType only in the case of its first letter.
        /// </summary>
        private static SQLServerType sqlServerType
        {
            get
            {
                string val = GetKeyValue("SQLServerType");
                if (val != null)
                {
                    if (val == SQLServerType.MSSQL.ToString()) return SQLServerType.MSSQL;
                    if (val == SQLServerType.Embedded.ToString()) return SQLServerType.Embedded;
                    return SQLServerType.Embedded;
                }
                return SQLServerType.Embedded;
            }
            set
            {
                SetKey("SQLServerType", value.ToString());
            }
        }
        /// <summary>
        /// None marks the cache as not loaded. Because the private getter never yields None, the
        /// registry is read once per process unless None is later assigned through the setter.
        /// </summary>
        private static SQLServerType _sqlServerType = SQLServerType.None;
        public static SQLServerType SqlServerType
        {
            get
            {
                if (_sqlServerType == SQLServerType.None)
                {
                    _sqlServerType = sqlServerType;
                }
                return _sqlServerType;
            }
            // Setting the type updates the cache and the registry and clears the cached connection
            // string, so the next ConnectionToDatabaseString call rebuilds it from the host, user,
            // password and name for the new type.
            set
            {
                _sqlServerType = value;
                sqlServerType = value;
                _connectionToDatabaseString = "";
            }
        }

        /// <summary>
        /// Only SQL Server uses a stored host; the embedded type uses localhost whatever is stored.
        /// The setter stores a host only while the current type is SQL Server but clears the cached
        /// connection string in either case, so the type must be switched before host, user,
        /// password or name are set.
        /// </summary>
        public static string DatabaseServerHost
        {
            get
            {
                if (SqlServerType == SQLServerType.MSSQL)
                {
                    string val = GetKeyValue("DatabaseServerHost");
                    if (val != null) return val;
                    return "localhost";
                }
                else return "localhost";
            }
            set
            {
                if (SqlServerType == SQLServerType.MSSQL)
                {
                    SetKey("DatabaseServerHost", value);
                }
                _connectionToDatabaseString = "";
            }
        }
        /// <summary>
        /// Same lookup as DatabaseServerHost, but for a given type instead of the current one, so
        /// the settings of the other type can be read. It neither reads nor clears the cached
        /// connection string.
        /// </summary>
        public static string DatabaseServerHostByType(SQLServerType ServerType)
        {
            if (ServerType == SQLServerType.MSSQL)
            {
                string val = GetKeyValue("DatabaseServerHost");
                if (val != null) return val;
                return "localhost";
            }
            else return "localhost";
        }

        /// <summary>
        /// SQL Server reads the stored user and falls back to a fixed default; the embedded type
        /// returns a fixed user name that is not stored.
        /// </summary>
        public static string DatabaseUser
        {
            get
            {
                if (SqlServerType == SQLServerType.MSSQL)
                {
                    string val = GetKeyValue("DatabaseUser");
                    if (val != null) return val;
                    return "sa";
                }
                else return "sysdba";
            }

            set
            {
                if (SqlServerType == SQLServerType.MSSQL)
                {
                    SetKey("DatabaseUser", value);
                }
                _connectionToDatabaseString = "";
            }
        }
        /// <summary>
        /// Type-parameter form of DatabaseUser with the same defaults; the cache is untouched.
        /// </summary>
        public static string DatabaseUserByType(SQLServerType ServerType)
        {
            if (ServerType == SQLServerType.MSSQL)
            {
                string val = GetKeyValue("DatabaseUser");
                if (val != null) return val;
                return "sa";
            }
            else return "sysdba";
        }

        /// <summary>
        /// The SQL Server password defaults to the empty string. The embedded type returns a fixed
        /// password that the setter cannot change.
        /// </summary>
        public static string DatabaseUserPWD
        {
            get
            {
                if (SqlServerType == SQLServerType.MSSQL)
                {
                    string val = GetKeyValue("DatabaseUserPWD");
                    if (val != null) return val;
                    return "";
                }
                else return "masterkey";
            }
            set
            {
                if (SqlServerType == SQLServerType.MSSQL)
                {
                    // Unlike the other setters, this writes through GetKey directly.
                    RegistryKey key = GetKey;
                    // There is no try here, so a null key or a refused write raises to the caller
                    // instead of being logged.
                    key.SetValue("DatabaseUserPWD", value);
                    key.Close();
                }
                _connectionToDatabaseString = "";
            }
        }
        /// <summary>
        /// Type-parameter form of DatabaseUserPWD with the same defaults.
        /// </summary>
        public static string DatabaseUserPWDByType(SQLServerType ServerType)
        {
            if (ServerType == SQLServerType.MSSQL)
            {
                string val = GetKeyValue("DatabaseUserPWD");
                if (val != null) return val;
                return "";
            }
            else return "masterkey";
        }

        /// <summary>
        /// The two types keep the name in separate values, so switching type does not overwrite the
        /// other type's setting. SQL Server uses a catalog name; the embedded type uses a file path
        /// that defaults to SearchStorage.fdb in the folder of the executing assembly, for example
        /// C:\Tools\SearchStorage.fdb when the assembly lives in C:\Tools.
        /// </summary>
        public static string DatabaseName
        {
            get
            {
                if (SqlServerType == SQLServerType.MSSQL)
                {
                    string val = GetKeyValue("DatabaseNameMSSQL");
                    if (val != null) return val;
                    return "SearchStorage";
                }
                else
                {
                    string val = GetKeyValue("DatabaseName");
                    if (val != null) return val;
                    string path = Assembly.GetExecutingAssembly().Location;
                    string dirName = Path.GetDirectoryName(path);
                    return dirName + "\\SearchStorage.fdb";
                }
            }
            set
            {
                if (SqlServerType == SQLServerType.MSSQL)
                {
                    SetKey("DatabaseNameMSSQL", value);
                }
                else
                {
                    SetKey("DatabaseName", value);
                }
                _connectionToDatabaseString = "";
            }
        }
        /// <summary>
        /// Type-parameter form of DatabaseName, reading the same two values with the same defaults.
        /// </summary>
        public static string DatabaseNameByType(SQLServerType ServerType)
        {
            if (ServerType == SQLServerType.MSSQL)
            {
                string val = GetKeyValue("DatabaseNameMSSQL");
                if (val != null) return val;
                return "SearchStorage";
            }
            else
            {
                string val = GetKeyValue("DatabaseName");
                if (val != null) return val;
                string path = Assembly.GetExecutingAssembly().Location;
                string dirName = Path.GetDirectoryName(path);
                return dirName + "\\SearchStorage.fdb";
            }
        }

        /// <summary>
        /// Acts only for the embedded type, creating the folder that should hold the database file
        /// named by DatabaseName. A bare file name gives an empty folder path, and creating that
        /// throws; such an error is logged and the method returns normally.
        /// </summary>
        public static void checkDirectory()
        {
            if (SqlServerType == SQLServerType.Embedded)
            {
                try
                {
                    string path = Path.GetDirectoryName(DatabaseName);
                    if (!Directory.Exists(path))
                    {
                        Directory.CreateDirectory(path);
                    }
                }
                catch (Exception e)
                {
                    WriteError(e.Message);
                }
            }
        }

        /// <summary>
        /// Creates the embedded database from ConnectionToServerString, opens it with
        /// ConnectionToDatabaseString and runs the embedded resource script piece by piece on one
        /// connection. Returns false after logging the first error. The resource is read before the
        /// try block, so a missing resource raises to the caller instead of producing false.
        /// </summary>
        private static bool CreateFbSQLDatabase()
        {
            string sqlScript;
            Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("BeldaLio.AdvancedNetworkSearch.Config.CreatFBSQLDB.sql");
            using (StreamReader reader = new StreamReader(stream)) sqlScript = reader.ReadToEnd();
            FbConnection connection = new FbConnection();
            bool isError = false;
            try
            {
                FbConnection.CreateDatabase(Configuration.ConnectionToServerString);
                connection.ConnectionString = Configuration.ConnectionToDatabaseString;
                connection.Open();
                FbCommand fbCommand = new FbCommand();
                fbCommand.Connection = connection;
                string test = sqlScript;
                int startPos = 0;
                int endPos = 0;
                while (true)
                {
                    // The script is cut at each line that holds only the two letters "GO", matched
                    // case-sensitively. Each piece before a "GO" runs as one command, and anything
                    // after the last "GO" is never executed.
                    endPos = IndexOfGo(test, startPos);
                    if (endPos < 0) break;
                    fbCommand.CommandText = test.Substring(startPos, endPos - startPos);
                    fbCommand.ExecuteNonQuery();
                    // Skipping the two letters G and O makes the next piece begin with the rest of
                    // the separator line. For example, in "A\nGO\nB\nGO\n" the first GO is at
                    // index 2, so the command is "A\n"; the next search starts at 4 and finds GO
                    // at 7, giving "\nB\n".
                    startPos = endPos + 2;
                }
            }
            catch (Exception e)
            {
                isError = true;
                WriteError("Error: " + e.Message);
            }
            // Close runs whether or not the script failed, and its own errors are ignored so they
            // cannot change the result.
            try
            {
                connection.Close();
            }
            catch (Exception)
            {
            }
            return !isError;
        }

        /// <summary>
        /// The position of the next separator, a line holding only "GO", at or after startPos; -1
        /// when none is left.
        /// </summary>
        private static int IndexOfGo(string script, int startPos)
        {
            // The search runs on the text from startPos, and startPos is added back to the
            // captured index. Multiline lets ^ and $ match at every line, and the optional \r
            // accepts CRLF endings. Lines such as "go", "GO;" or "GOTO" do not match.
            Match go = Regex.Match(script.Substring(startPos), @"^[ \t]*(GO)[ \t]*\r?$", RegexOptions.Multiline);
            return go.Success ? startPos + go.Groups[1].Index : -1;
        }

        /// <summary>
        /// Connects to the server without naming a database, then runs CREATE DATABASE, USE and the
        /// resource script as GO-separated pieces on one connection, so the USE makes the later
        /// commands apply to the new database. On success it logs a line and waits ten seconds
        /// before returning true.
        /// </summary>
        private static bool CreateMsSQLDatabase()
        {
            string sqlScript;
            Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("BeldaLio.AdvancedNetworkSearch.Config.CreatDB.sql");
            using (StreamReader reader = new StreamReader(stream)) sqlScript = reader.ReadToEnd();
            System.Data.SqlClient.SqlConnection connection = new System.Data.SqlClient.SqlConnection();
            bool isError = false;
            try
            {
                connection.ConnectionString = ConnectionToServerString + "Connect Timeout=60;";
                connection.Open();
                System.Data.SqlClient.SqlCommand fbCommand = new System.Data.SqlClient.SqlCommand();
                fbCommand.Connection = connection;
                // Doubling each closing bracket keeps the name inside the bracket-quoted
                // identifier: "a]b" becomes [a]]b].
                string quotedName = Configuration.DatabaseName.Replace("]", "]]");
                // These GO lines have spaces around the letters, which the pattern in IndexOfGo
                // accepts.
                string script = "CREATE DATABASE [" + quotedName + "]  \n GO \n";
                script = script + "USE [" + quotedName + "]  \n GO  \n " + sqlScript;
                int startPos = 0;
                int endPos = 0;
                while (true)
                {
                    endPos = IndexOfGo(script, startPos);
                    if (endPos < 0) break;
                    fbCommand.CommandText = script.Substring(startPos, endPos - startPos);
                    fbCommand.ExecuteNonQuery();
                    startPos = endPos + 2;
                }
            }
            catch (Exception e)
            {
                isError = true;
                WriteError("Error MSSQL: " + e.Message);
            }
            try
            {
                connection.Close();
            }
            catch (Exception)
            {
            }
            if (!isError)
            {
                WriteError("MSSQL Database was created");
                System.Threading.Thread.Sleep(10000);
            }
            return !isError;
        }

        /// <summary>
        /// Resets the last full-text id and all five statistics counters to zero before creating,
        /// and they stay reset even when creation fails. The current SqlServerType picks the path,
        /// and any other type returns false.
        /// </summary>
        public static bool CreateDatabase()
        {
            Configuration.LastFullTextID = 0;
            Statistica.FilesCount = "0";
            Statistica.FoldersCount = "0";
            Statistica.HostsCount = "0";
            Statistica.MP3FilesCount = "0";
            Statistica.TotalSize = "0";       
            if (SqlServerType == SQLServerType.MSSQL)
            {
                return CreateMsSQLDatabase();
            }
            if (SqlServerType == SQLServerType.Embedded)
            {
                return CreateFbSQLDatabase();
            }
            return false;
        }

        /// <summary>
        /// Dispatches a connection test the same way; each path opens and closes one connection and
        /// logs a failure.
        /// </summary>
        public static bool CheckDatabaseConnection()
        {
            if (SqlServerType == SQLServerType.MSSQL)
            {
                return CheckMSSQLDatabaseConnection();
            }
            if (SqlServerType == SQLServerType.Embedded)
            {
                return CheckFbSQLDatabaseConnection();
            }
            return false;
        }

        /// <summary>
        /// Tests a server with the given values rather than the stored ones, using a one-second
        /// timeout and no database. Values are wrapped in double quotes so a semicolon inside them
        /// does not end the field. On failure, msg receives the exception message and the log
        /// records host and user but not the password; on success, msg is left unchanged.
        /// </summary>
        public static bool CheckMSSQLDatabaseConnection(string host, string user, string password, ref string msg)
        {
            string cs = "";
            cs = cs + "server=\"" + host + "\";";
            cs = cs + "uid=\"" + user + "\";";
            cs = cs + "pwd=\"" + password + "\";";
            cs = cs + "Connect Timeout=1;";
            System.Data.SqlClient.SqlConnection connection = new System.Data.SqlClient.SqlConnection();
            bool isError = false;
            try
            {
                connection.ConnectionString = cs;
                connection.Open();
            }
            catch (Exception e)
            {
                isError = true;
                WriteError("Connection MSSQL Error: " + e.Message + "\r\n STR:server=\"" + host + "\";uid=\"" + user + "\";");
                msg = e.Message;
            }
            try
            {
                connection.Close();
            }
            catch (Exception)
            {
            }
            return !isError;
        }
        /// <summary>
        /// Uses the cached ConnectionToDatabaseString, so the test covers the stored database as
        /// well as the server. The error line rebuilds host, database and user from the current
        /// settings, which may differ from the cached string if the registry was changed outside
        /// the setters.
        /// </summary>
        public static bool CheckMSSQLDatabaseConnection()
        {
            System.Data.SqlClient.SqlConnection connection = new System.Data.SqlClient.SqlConnection();
            bool isError = false;
            try
            {
                connection.ConnectionString = ConnectionToDatabaseString;
                connection.Open();

            }
            catch (Exception e)
            {
                isError = true;
                WriteError("Connection MSSQL Error: " + e.Message + "\r\n STR:server=\"" + DatabaseServerHost + "\";database=\"" + DatabaseName + "\";uid=\"" + DatabaseUser + "\";");
            }
            try
            {
                connection.Close();
            }
            catch (Exception)
            {
            }

            return !isError;
        }

        /// <summary>
        /// Embedded counterpart: returns true when the cached connection string opens a connection.
        /// </summary>
        public static bool CheckFbSQLDatabaseConnection()
        {
            FbConnection connection = new FbConnection();
            bool isError = false;
            try
            {
                connection.ConnectionString = Configuration.ConnectionToDatabaseString;
                connection.Open();
            }
            catch (Exception e)
            {
                isError = true;
                WriteError("Connection Error:" + e.Message);
            }
            try
            {
                connection.Close();
            }
            catch (Exception)
            {
            }
            return !isError;
        }

        /// <summary>
        /// The field initializer runs before the static constructor body, so this stays at
        /// DateTime.MaxValue whenever reading the trial file fails.
        /// </summary>
        public static DateTime endOfTrial = DateTime.MaxValue;

        /// <summary>
        /// Loads the trial end date from a file in this assembly's machine-wide isolated store. On
        /// the first run the file is empty, so the current time plus trialPeriod, 30 days, is
        /// serialized into it and read straight back; later runs read the stored date unchanged.
        /// Any exception is logged, and the stream and store are closed in finally.
        /// </summary>
        static Configuration()
        {
            IsolatedStorageFile storage = null;
            IsolatedStorageFileStream stream = null;
            try
            {
                if (!IsWin2000)
                {
                    storage = IsolatedStorageFile.GetMachineStoreForAssembly();
                    stream = new IsolatedStorageFileStream("trial.dat", FileMode.OpenOrCreate, FileAccess.ReadWrite, storage);
                    BinaryFormatter formatter = new BinaryFormatter();
                    if (stream.Length == 0)
                        formatter.Serialize(stream, DateTime.Now.AddDays(trialPeriod));
                    stream.Position = 0;
                    endOfTrial = (DateTime)formatter.Deserialize(stream);
                }
                else
                {
                    // On Windows 2000 it first tries read-write access, then falls back to opening
                    // the existing file read-only. An empty file cannot be written through a
                    // read-only stream, so Serialize throws and the catch leaves endOfTrial
                    // unchanged.
                    storage = IsolatedStorageFile.GetMachineStoreForAssembly();
                    bool fsCreated = false;
                    try
                    {
                        stream = new IsolatedStorageFileStream("trial.dat", FileMode.OpenOrCreate, FileAccess.ReadWrite, storage);
                        fsCreated = true;
                    }
                    catch
                    {
                        fsCreated = false;
                    }
                    if (!fsCreated) stream = new IsolatedStorageFileStream("trial.dat", FileMode.Open, FileAccess.Read, storage);
                    BinaryFormatter formatter = new BinaryFormatter();
                    if (stream.Length == 0)
                        formatter.Serialize(stream, DateTime.Now.AddDays(trialPeriod));
                    stream.Position = 0;
                    endOfTrial = (DateTime)formatter.Deserialize(stream);
                }
            }
            catch (Exception e)
            {
                WriteError(e.Message);
            }
            finally
            {
                if (stream != null) stream.Close();
                if (storage != null) storage.Close();
            }
        }

        /// <summary>
        /// Opens the main key for writing, creating it if needed. If that throws, it falls back to
        /// a read-only open of the existing key, and returns null when that also fails or the key
        /// is missing. The caller owns the handle and must close it; a write through a read-only
        /// handle throws and is caught by SetKey.
        /// </summary>
        private static RegistryKey GetKey
        {
            get
            {
                RegistryKey registryKey;
                try
                {
                    registryKey = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(registryPath);
                }
                catch (Exception e)
                {
                    WriteError("can't open/create key: " + e.Message);
                    registryKey = null;
                }
                if (registryKey != null) return registryKey;

                try
                {
                    registryKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(registryPath);
                }
                catch (Exception e)
                {
                    WriteError("can't open key: " + e.Message);
                    registryKey = null;
                }
                return registryKey;
            }
        }

        /// <summary>
        /// Reads one value as a string and closes the key. A null result means there is no key, no
        /// value, or a value that is not a string, since the failed cast is caught and logged.
        /// </summary>
        private static string GetKeyValue(string keyName)
        {
            RegistryKey key = GetKey;
            if (key == null) return null;
            string result;
            try
            {
                result = (string)key.GetValue(keyName);
            }
            catch (Exception e)
            {
                WriteError("error read key:" + e.Message);
                result = null;
            }
            try
            {
                key.Close();
            }
            catch { }
            return result;
        }

        /// <summary>
        /// Same open-or-fallback rule as GetKey, applied to the Times subkey.
        /// </summary>
        private static RegistryKey GetKeyTimes
        {
            get
            {
                RegistryKey registryKey;
                try
                {
                    registryKey = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(registryPathTimes);
                }
                catch (Exception e)
                {
                    WriteError("can't open/create times key: " + e.Message);
                    registryKey = null;
                }
                if (registryKey != null) return registryKey;
                try
                {
                    registryKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(registryPathTimes);
                }
                catch (Exception e)
                {
                    WriteError("can't open key: " + e.Message);
                    registryKey = null;
                }
                return registryKey;
            }
        }

        /// <summary>
        /// Errors from the write are logged and swallowed, and errors from Close are ignored, so
        /// callers get no signal that a value was not stored.
        /// </summary>
        private static void SetKey(String key, object value)
        {
            RegistryKey registryKey = GetKey;
            if (key == null) return;
            try
            {
                registryKey.SetValue(key, value);
            }
            catch (Exception e)
            {
                WriteError("can't set key: " + e.Message);
            }
            try
            {
                registryKey.Close();
            }
            catch { }
        }

        /// <summary>
        /// Times-key version of SetKey, with the same error handling.
        /// </summary>
        private static void SetKeyTimes(String key, object value)
        {
            RegistryKey registryKey = GetKeyTimes;
            if (key == null) return;
            try
            {
                registryKey.SetValue(key, value);
            }
            catch (Exception e)
            {
                WriteError("can't set time key: " + e.Message);
            }
            try
            {
                registryKey.Close();
            }
            catch { }
        }

        /// <summary>
        /// True only for Windows version 5.0; 5.1 and later give false.
        /// </summary>
        public static Boolean IsWin2000
        {
            get
            {
                if ((Environment.OSVersion.Version.Major == 5) && (Environment.OSVersion.Version.Minor == 0))
                    return true;
                return false;
            }
        }

        /// <summary>
        /// True for every version whose major number is 6; the minor test does not narrow it.
        /// </summary>
        public static Boolean IsWinVista
        {
            get
            {
                if ((Environment.OSVersion.Version.Major == 6) && (Environment.OSVersion.Version.Minor >= 0))
                    return true;
                return false;
            }
        }

        /// <summary>
        /// Grants the NetworkService account query, set-value, create-subkey, enumerate, notify and
        /// read-permission rights on the main key, the Times key and the IPRange key, in that
        /// order. It stops with false at the first key that cannot be opened or updated. Windows
        /// 2000 skips the whole step and reports success.
        /// </summary>
        public static bool SetPermission()
        {
            if (IsWin2000) return true;
            System.Security.AccessControl.RegistrySecurity acl = new RegistrySecurity();
            RegistryKey key = GetKey;
            if (key == null) return false;
            try
            {
                acl.AddAccessRule(new RegistryAccessRule(ServiceAccount.NetworkService.ToString(),
                    RegistryRights.QueryValues | RegistryRights.SetValue | RegistryRights.CreateSubKey |
                    RegistryRights.EnumerateSubKeys | RegistryRights.Notify | RegistryRights.ReadPermissions, AccessControlType.Allow));
                key.SetAccessControl(acl);
            }
            catch (Exception e)
            {
                WriteError("can't apply permissions to: " + e.Message);
                return false;
            }

            key = GetKeyTimes;
            if (key == null) return false;
            try
            {
                acl = new RegistrySecurity();
                acl.AddAccessRule(new RegistryAccessRule(ServiceAccount.NetworkService.ToString(),
                    RegistryRights.QueryValues | RegistryRights.SetValue | RegistryRights.CreateSubKey |
                    RegistryRights.EnumerateSubKeys | RegistryRights.Notify | RegistryRights.ReadPermissions, AccessControlType.Allow));
                key.SetAccessControl(acl);
            }
            catch (Exception e)
            {
                WriteError("can't apply permissions times:  " + e.Message);
                return false;
            }

            try
            {
                acl = new RegistrySecurity();
                acl.AddAccessRule(new RegistryAccessRule(ServiceAccount.NetworkService.ToString(),
                    RegistryRights.QueryValues | RegistryRights.SetValue | RegistryRights.CreateSubKey |
                    RegistryRights.EnumerateSubKeys | RegistryRights.Notify | RegistryRights.ReadPermissions, AccessControlType.Allow));
                // Unlike the first two keys, the IPRange key is opened here directly with
                // CreateSubKey, which also creates it if it does not exist.
                key = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(registryPathIPRange);
                key.SetAccessControl(acl);
            }
            catch (Exception e)
            {
                WriteError("can't apply permissions iprange:" + e.Message);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Read-only view of the date loaded by the static constructor.
        /// </summary>
        public static DateTime EndOfTrial
        {
            get { return endOfTrial; }
        }

        /// <summary>
        /// Verifies a key of the form base64 data, hyphen, base64 signature against the DSA public
        /// key stored in the resources. Base64 text has no hyphen, so a well-formed key splits into
        /// exactly two parts. Bad base64 or a non-matching signature gives false; a null key throws
        /// from Regex.Split before the try.
        /// </summary>
        public static Boolean RegisterKeyIsValid(String userKey)
        {
            DSACryptoServiceProvider dsaCsp = new DSACryptoServiceProvider();
            dsaCsp.FromXmlString(Config.Properties.Resources.public_key);
            String[] str = Regex.Split(userKey, "-");
            if (str.Length != 2) return false;
            try
            {
                byte[] data = Convert.FromBase64String(str[0]);
                byte[] signature = Convert.FromBase64String(str[1]);
                return dsaCsp.VerifyData(data, signature);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Stored as entered; reading it does not verify it, which is the job of
        /// RegisterKeyIsValid.
        /// </summary>
        public static string RegisterKey
        {
            get
            {
                string val = GetKeyValue("RegisterKey");
                if (val != null) return val;
                return "";
            }
            set
            {
                SetKey("RegisterKey", value);
            }
        }

        /// <summary>
        /// Thread counts default to 1; no upper or lower bound is applied to the stored number.
        /// </summary>
        public static int NumberOfSearchingThread
        {
            get
            {
                string val = GetKeyValue("NumberOfSearchingThread");
                if (val == null) return 1;
                try
                {
                    return Int32.Parse(val);
                }
                catch (Exception) { }
                return 1;
            }
            set
            {
                SetKey("NumberOfSearchingThread", value.ToString());
            }
        }

        public static int NumberOfSearchingFtpThread
        {
            get
            {
                string val = GetKeyValue("NumberOfSearchingFtpThread");
                if (val == null) return 1;
                try
                {
                    return Int32.Parse(val);
                }
                catch (Exception) { }
                return 1;
            }
            set
            {
                SetKey("NumberOfSearchingFtpThread", value.ToString());
            }
        }

        /// <summary>
        /// Fixed values with no setter and no registry value behind them.
        /// </summary>
        public static int NumberOfPingingThread
        {
            get
            {
                return 5;
            }
        }

        public static int NumberOfHostsByPingingThread
        {
            get
            {
                return 200;
            }
        }

        /// <summary>
        /// Falls back to the in-memory Times value when the key cannot be opened or the value is
        /// missing or unparsable, then raises anything earlier than DateTime.MinValue plus 10 days
        /// to that floor. For example, a stored DateTime.MinValue comes back as MinValue plus 10
        /// days, so subtracting up to ten days from the result cannot go below DateTime.MinValue.
        /// </summary>
        public static DateTime LastTimeNetBios
        {
            get
            {
                RegistryKey key = GetKeyTimes;
                if (key == null) return Times.LastTimeNetBios;
                String str = (String)key.GetValue("LastTimeNetBios");
                key.Close();
                DateTime res = Times.LastTimeNetBios;
                if (str != null)
                    try
                    {
                        res = DateTime.Parse(str);
                    }
                    catch
                    {
                        res = Times.LastTimeNetBios;
                    }
                if (res < DateTime.MinValue.AddDays(10))
                {
                    res = DateTime.MinValue.AddDays(10);
                }
                return res;
            }
            // Updates the in-memory copy first, then stores value.ToString(). The getters read it
            // back with DateTime.Parse under the current culture, so writer and reader must share
            // a culture, and fractions of a second are lost in the round trip.
            set
            {
                Times.LastTimeNetBios = value;
                SetKeyTimes("LastTimeNetBios", value.ToString());
            }
        }

        /// <summary>
        /// Returns the in-memory value only when the key cannot be opened; a missing or unparsable
        /// value gives DateTime.MinValue. LastTimeStatistic and LastTimeUpdateCatalog follow the
        /// same rules.
        /// </summary>
        public static DateTime LastTimeNetBiosEnd
        {
            get
            {
                RegistryKey key = GetKeyTimes;
                if (key == null) return Times.LastTimeNetBiosEnd;
                String str = (String)key.GetValue("LastTimeNetBiosEnd");
                key.Close();
                if (str == null) return DateTime.MinValue;
                try
                {
                    return DateTime.Parse(str);
                }
                catch (Exception) { }
                return DateTime.MinValue;
            }
            set
            {
                Times.LastTimeNetBiosEnd = value;
                SetKeyTimes("LastTimeNetBiosEnd", value.ToString());
            }
        }

        public static DateTime LastTimeStatistic
        {
            get
            {
                RegistryKey key = GetKeyTimes;
                if (key == null) return Times.LastTimeStatistic;
                String str = (String)key.GetValue("LastTimeStatistic");
                key.Close();
                if (str == null) return DateTime.MinValue;
                try
                {
                    return DateTime.Parse(str);
                }
                catch (Exception) { }
                return DateTime.MinValue;
            }
            set
            {
                Times.LastTimeStatistic = value;
                SetKeyTimes("LastTimeStatistic", value.ToString());
            }
        }

        /// <summary>
        /// Here a missing value returns the in-memory Times.LastTimeRemove, which starts as the
        /// time the Times fields were initialized, while an unparsable value still gives
        /// DateTime.MinValue.
        /// </summary>
        public static DateTime LastTimeRemove
        {
            get
            {
                RegistryKey key = GetKeyTimes;
                if (key == null) return Times.LastTimeRemove;
                String str = (String)key.GetValue("LastTimeRemove");
                key.Close();
                if (str == null) return Times.LastTimeRemove;
                try
                {
                    return DateTime.Parse(str);
                }
                catch { }
                return DateTime.MinValue;
            }
            set
            {
                Times.LastTimeRemove = value;
                SetKeyTimes("LastTimeRemove", value.ToString());
            }
        }

        public static DateTime LastTimeUpdateCatalog
        {
            get
            {
                RegistryKey key = GetKeyTimes;
                if (key == null) return Times.LastTimeUpdateCatalog;
                String str = (String)key.GetValue("LastTimeUpdateCatalog");
                key.Close();
                if (str == null) return DateTime.MinValue;
                try
                {
                    return DateTime.Parse(str);
                }
                catch (Exception) { }
                return DateTime.MinValue;
            }
            set
            {
                Times.LastTimeUpdateCatalog = value;
                SetKeyTimes("LastTimeUpdateCatalog", value.ToString());
            }
        }

        /// <summary>
        /// Integer kept beside the times; returns 0 when missing or unparsable, and CreateDatabase
        /// resets it to 0.
        /// </summary>
        public static int LastFullTextID
        {
            get
            {
                RegistryKey key = GetKeyTimes;
                if (key == null) return Times.LastFullTextID;
                String str = (String)key.GetValue("LastFullTextID");
                key.Close();
                if (str == null) return 0;
                try
                {
                    return Int32.Parse(str);
                }
                catch (Exception) { }
                return 0;
            }
            set
            {
                Times.LastFullTextID = value;
                SetKeyTimes("LastFullTextID", value.ToString());
            }
        }

        /// <summary>
        /// -1 means not read yet. The getter caches the first value it finds and defaults to 3 when
        /// none is stored or it does not parse.
        /// </summary>
        static int logMode = -1;
        public static int LogMode
        {
            get
            {
                if (logMode >= 0) return logMode;
                string str = GetKeyValue("LogMode");
                if (str == null)
                {
                    logMode = 3;
                }
                else
                {
                    try
                    {
                        logMode = Int32.Parse(str);
                    }
                    catch
                    {
                        logMode = 3;
                    }
                }

                return logMode;
            }
            set
            {
                // This writes straight to the key, unlike SetKey.
                RegistryKey key = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(registryPath);
                // There is no try here, so failing to open or write the key raises to the caller.
                key.SetValue("LogMode", value.ToString());
                key.Close();

            }
        }

        /// <summary>
        /// Cache for ConnectionToDatabaseString. The empty string means not built, and the setters
        /// of the type, host, user, password and database name reset it to empty.
        /// </summary>
        private static String _connectionToDatabaseString = "";
        /// <summary>
        /// Built fresh on each call. For SQL Server it names the server and credentials but no
        /// database, which CreateMsSQLDatabase needs before the database exists. For the embedded
        /// type it carries the same fields as the database string, including the file path passed
        /// to FbConnection.CreateDatabase. Values are double-quoted so a semicolon inside them
        /// stays part of the value.
        /// </summary>
        public static string ConnectionToServerString
        {
            get
            {
                String cs = "";
                if (SqlServerType == SQLServerType.MSSQL)
                {
                    cs = cs + "server=\"" + DatabaseServerHost + "\";";
                    cs = cs + "uid=\"" + DatabaseUser + "\";";
                    cs = cs + "pwd=\"" + DatabaseUserPWD + "\";";
                }
                else
                {
                    cs = "ServerType=0;Dialect=3;Port=30052;";
                    cs = cs + "server=\"" + DatabaseServerHost + "\";";
                    cs = cs + "Database=\"" + DatabaseName + "\";";
                    cs = cs + "User=\"" + DatabaseUser + "\";";
                    cs = cs + "Password=\"" + DatabaseUserPWD + "\";";
                }
                return cs;
            }
        }

        public static String ConnectionToDatabaseString
        {
            get
            {
                // The string is built once and cached until one of the settings that it is built
                // from is set again. ConnectionToServerString is not cached.
                if (_connectionToDatabaseString.Length > 0)
                    return _connectionToDatabaseString;
                String cs = "";
                // SQL Server adds the database name and a connect timeout; the embedded form
                // matches ConnectionToServerString field for field.
                if (SqlServerType == SQLServerType.MSSQL)
                {
                    cs = "server=\"" + DatabaseServerHost + "\";";
                    cs = cs + "database=\"" + DatabaseName + "\";";
                    cs = cs + "uid=\"" + DatabaseUser + "\";";
                    cs = cs + "pwd=\"" + DatabaseUserPWD + "\";";
                    cs += "Connect Timeout=180000;";
                }
                else
                {
                    cs = "ServerType=0;Dialect=3;Port=30052;";
                    cs = cs + "server=\"" + DatabaseServerHost + "\";";
                    cs = cs + "Database=\"" + DatabaseName + "\";";
                    cs = cs + "User=\"" + DatabaseUser + "\";";
                    cs = cs + "Password=\"" + DatabaseUserPWD + "\";";
                }
                _connectionToDatabaseString = cs;
                return cs;
            }
        }

        /// <summary>
        /// Appends one line, made of the local time, two spaces and the message, to Error.txt
        /// beside the executing assembly. It also records non-error events such as a created
        /// database, and it swallows its own failures, so a call never throws back into the caller.
        /// </summary>
        public static void WriteError(string str)
        {
            try
            {
                string path = Assembly.GetExecutingAssembly().Location;
                string dirName = Path.GetDirectoryName(path);
                string filename = dirName + "\\Error.txt";
                File.AppendAllText(filename, DateTime.Now.ToString() + "  " + str + "\r\n");
            }
            catch
            {
            }
        }

        /// <summary>
        /// Reads the serialized list from the IPRange subkey on every call, with no cache. A
        /// missing value gives an empty list. The bytes are deserialized through ListBinder without
        /// a try, so corrupt data or a rejected type raises to the caller.
        /// </summary>
        public static ArrayList IPRange
        {
            get
            {
                RegistryKey key;
                // If the subkey cannot be opened or created, the error is logged and an empty list
                // is returned.
                try
                {
                    key = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(registryPathIPRange);
                }
                catch (Exception e)
                {
                    WriteError("can't open/create iprange key:" + e.Message);
                    return new ArrayList();
                }
                byte[] list = null;
                if (key != null)
                {
                    try
                    {
                        list = (byte[])key.GetValue("IPRange");
                    }
                    catch (Exception e)
                    {
                        WriteError("can't read iprange key:" + e.Message);
                        list = null;
                    }
                    key.Close();
                }
                if (list != null)
                {
                    MemoryStream ms = new MemoryStream(list);
                    BinaryFormatter formatter = new BinaryFormatter();
                    formatter.Binder = new ListBinder();
                    ArrayList newList = new ArrayList();
                    newList = (ArrayList)formatter.Deserialize(ms);
                    return newList;
                }
                else return new ArrayList();
            }
            // Serialization errors are ignored, so whatever the stream holds is still written;
            // errors opening or writing the key are logged.
            set
            {
                MemoryStream ms = new MemoryStream();
                BinaryFormatter formatter = new BinaryFormatter();
                try
                {
                    formatter.Serialize(ms, value);
                }
                catch (Exception)
                {
                }
                try
                {
                    RegistryKey key = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(registryPathIPRange);
                    key.SetValue("IPRange", ms.GetBuffer());
                    key.Close();
                }
                catch (Exception e)
                {
                    WriteError("can't save iprange:" + e.Message);
                }
            }
        }

        /// <summary>
        /// Boolean settings are stored as True or False by bool.ToString. Boolean.Parse ignores
        /// case and surrounding spaces, and a missing or unparsable value gives the default, true
        /// here.
        /// </summary>
        public static bool ExcludeLocalIPs
        {
            get
            {
                string val = GetKeyValue("ExcludeLocalIPs");
                if (val == null) return true;
                try
                {
                    return Boolean.Parse(val);
                }
                catch (Exception) { }
                return true;
            }
            set { SetKey("ExcludeLocalIPs", value.ToString()); }
        }

        public static bool IndexMP3Tegs
        {
            get
            {
                string val = GetKeyValue("IndexMP3Tegs");
                if (val == null) return true;
                try
                {
                    return Boolean.Parse(val);
                }
                catch (Exception) { }
                return true;
            }
            set { SetKey("IndexMP3Tegs", value.ToString()); }
        }
        /// <summary>
        /// Defaults to false, unlike most of the neighbouring flags.
        /// </summary>
        public static bool IndexSMBSkip
        {
            get
            {
                string val = GetKeyValue("IndexSMBSkip");
                if (val == null) return false;
                try
                {
                    return Boolean.Parse(val);
                }
                catch (Exception) { }
                return false;
            }
            set { SetKey("IndexSMBSkip", value.ToString()); }
        }
        public static bool AutoDetectIPs
        {
            get
            {
                string val = GetKeyValue("AutoDetectIPs");
                if (val == null) return true;
                try
                {
                    return Boolean.Parse(val);
                }
                catch (Exception) { }
                return true;
            }
            set { SetKey("AutoDetectIPs", value.ToString()); }
        }
        /// <summary>
        /// Returns true once any non-empty value is stored. An absent or empty value returns false
        /// and stores True as a side effect. For example, on a fresh machine the first call returns
        /// false and the second returns true.
        /// </summary>
        public static bool ShowLicenseMessage
        {
            get
            {
                String str = GetKeyValue("ShowLicenseMessage");
                bool res = false;      
                if (str == null) res = false;
                else
                    if (str.Length > 0)
                        res = true;
                    else
                        res = false;
                if (res == false)
                    SetKey("ShowLicenseMessage", true.ToString());
                return res;
            }
        }
        /// <summary>
        /// Defaults to true when missing or unparsable, as does ShowNeedApplyMessage below.
        /// </summary>
        public static bool ShowSuccessStartMessage
        {
            get
            {
                string val = GetKeyValue("ShowSuccessStartMessage");
                if (val == null) return true;
                try
                {
                    return Boolean.Parse(val);
                }
                catch (Exception) { }
                return true;
            }
            set { SetKey("ShowSuccessStartMessage", value.ToString()); }
        }

        public static bool ShowNeedApplyMessage
        {
            get
            {
                string val = GetKeyValue("ShowNeedApplyMessage");
                if (val == null) return true;
                try
                {
                    return Boolean.Parse(val);
                }
                catch (Exception) { }
                return true;
            }
            set { SetKey("ShowNeedApplyMessage", value.ToString()); }
        }


        /// <summary>
        /// Defaults to false when missing or unparsable.
        /// </summary>
        public static bool AutoApplyChanges
        {
            get
            {
                string val = GetKeyValue("AutoApplyChanges");
                if (val == null) return false;
                try
                {
                    return Boolean.Parse(val);
                }
                catch { }
                return false;
            }
            set { SetKey("AutoApplyChanges", value.ToString()); }
        }

        /// <summary>
        /// Defaults to / when unset; a stored value, including an empty string, is returned as is.
        /// </summary>
        public static string VirtualDirectory
        {
            get
            {
                string val = GetKeyValue("VirtualDirectory");
                if (val != null) return val;
                return "/";
            }
            set { SetKey("VirtualDirectory", value); }
        }

        public static string WebFileLocation
        {
            get
            {
                string val = GetKeyValue("WebFileLocation");
                if (val != null) return val;
                return "";
            }
            set { SetKey("WebFileLocation", value); }
        }

        /// <summary>
        /// Defaults to 6515 when missing or unparsable; the stored number is not checked against
        /// any port range.
        /// </summary>
        public static int PortUsing
        {
            get
            {
                string val = GetKeyValue("PortUsing");
                if (val == null) return 6515;
                try
                {
                    return Int32.Parse(val);
                }
                catch { }
                return 6515;
            }
            set { SetKey("PortUsing", value.ToString()); }
        }

        /// <summary>
        /// Keeps display counters as strings in its own Statistica subkey, with a GetKey, SetKey
        /// and permission step that mirror those of the outer class.
        /// </summary>
        public class Statistica
        {
            const String registryPath = @"Software\BeldaLio\ANS_3\Statistica";

            /// <summary>
            /// Same open-or-fallback rule as the outer GetKey, except that a failed create is not
            /// logged.
            /// </summary>
            private static RegistryKey GetKey
            {
                get
                {
                    RegistryKey registryKey;
                    try
                    {
                        registryKey = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(registryPath);
                    }
                    catch
                    {
                        registryKey = null;
                    }
                    if (registryKey != null) return registryKey;
                    try
                    {
                        registryKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(registryPath);
                    }
                    catch (Exception e)
                    {
                        WriteError("can't open key: " + e.Message);
                        registryKey = null;
                    }
                    return registryKey;
                }
            }

            /// <summary>
            /// All errors are swallowed without logging; the handle is closed inside the try, right
            /// after the write.
            /// </summary>
            private static void SetKey(String key, object value)
            {
                RegistryKey registryKey = GetKey;
                if (key == null) return;
                try
                {
                    registryKey.SetValue(key, value);
                    registryKey.Close();
                }
                catch
                {

                }
            }

            /// <summary>
            /// Applies the same NetworkService rule as Configuration.SetPermission to the
            /// Statistica key; a failure returns false without a log line.
            /// </summary>
            public static bool SetPermission()
            {
                if (Configuration.IsWin2000) return true;
                RegistrySecurity acl = new RegistrySecurity();
                acl.AddAccessRule(new RegistryAccessRule(ServiceAccount.NetworkService.ToString(),
                    RegistryRights.QueryValues | RegistryRights.SetValue | RegistryRights.CreateSubKey |
                    RegistryRights.EnumerateSubKeys | RegistryRights.Notify | RegistryRights.ReadPermissions, AccessControlType.Allow));
                RegistryKey key = GetKey;
                if (key == null) return false;
                try
                {
                    key.SetAccessControl(acl);
                }
                catch
                {
                    return false;
                }
                return true;
            }

            /// <summary>
            /// Each counter returns the empty string when the key cannot be opened or the value is
            /// missing; CreateDatabase sets all five to "0".
            /// </summary>
            public static string HostsCount
            {
                get
                {
                    RegistryKey key = GetKey;
                    if (key == null) return "";
                    string str = (string)key.GetValue("HostsCount");
                    key.Close();
                    if (str != null) return str;
                    return "";
                }
                set { SetKey("HostsCount", value); }
            }
            public static string FilesCount
            {
                get
                {
                    RegistryKey key = GetKey;
                    if (key == null) return "";
                    string str = (string)key.GetValue("FilesCount");
                    key.Close();
                    if (str != null) return str;
                    return "";
                }
                set { SetKey("FilesCount", value); }
            }
            public static string FoldersCount
            {
                get
                {
                    RegistryKey key = GetKey;
                    if (key == null) return "";
                    string str = (string)key.GetValue("FoldersCount");
                    key.Close();
                    if (str != null) return str;
                    return "";
                }
                set { SetKey("FoldersCount", value); }
            }
            public static string TotalSize
            {
                get
                {
                    RegistryKey key = GetKey;
                    if (key == null) return "";
                    string str = (string)key.GetValue("TotalSize");
                    key.Close();
                    if (str != null) return str;
                    return "";
                }
                set { SetKey("TotalSize", value); }
            }
            public static string MP3FilesCount
            {
                get
                {
                    RegistryKey key = GetKey;
                    if (key == null) return "";
                    string str = (string)key.GetValue("MP3FilesCount");
                    key.Close();
                    if (str != null) return str;
                    return "";
                }
                set { SetKey("MP3FilesCount", value); }
            }
        }

        /// <summary>
        /// In-memory copies of the time values, updated by every setter and returned when the Times
        /// registry key cannot be opened.
        /// </summary>
        public class Times
        {
            /// <summary>
            /// Starts ten days after DateTime.MinValue, the same floor that LastTimeNetBios
            /// applies.
            /// </summary>
            public static DateTime LastTimeNetBios = DateTime.MinValue.AddDays(10);
            public static DateTime LastTimeNetBiosEnd = DateTime.MinValue;
            public static DateTime LastTimeStatistic = DateTime.MinValue;
            public static DateTime LastTimeUpdateCatalog = DateTime.MinValue;
            /// <summary>
            /// Takes the current time when these static fields are initialized, so it holds roughly
            /// that moment until a removal time is set.
            /// </summary>
            public static DateTime LastTimeRemove = DateTime.Now;
            public static int LastFullTextID = 0;

        }


    }
}
