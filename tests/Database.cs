/*
 * Test helpers around one shared Firebird index database. The static constructor points the
 * engine's DatabaseName setting at a new file and creates it. The other helpers add hosts, build
 * share folder trees, run one SMB scan, and send SQL with numbered parameters straight to that
 * database.
 */
using System;
using System.Data;
using System.IO;
using BeldaLio.AdvancedNetworkSearch.Config;
using BeldaLio.AdvancedNetworkSearch.SearchEngine;
using FirebirdSql.Data.FirebirdClient;
using Xunit;

namespace BeldaLio.Tests
{
    /// <summary>
    /// One Firebird database for the run, made by the engine's own CreateDatabase in a new folder;
    /// all tests share it.
    /// </summary>
    static class Database
    {
        public static readonly bool Created;
        public static readonly string Name;

        /// <summary>
        /// Runs once, the first time any member is touched, so the setting is in place before a
        /// test reaches the engine through this class.
        /// </summary>
        static Database()
        {
            string dir = Helpers.NewFolder();
            Name = Path.Combine(dir, "index.fdb");
            Helpers.SetSetting("DatabaseName", Name);
            Created = Configuration.CreateDatabase();
        }

        /// <summary>A host as the NetBIOS scan stores it.</summary>
        public static int AddHost(string ip, string name)
        {
            Assert.True(Database.Created);
            HostInfo host = new HostInfo(ip, name);
            host.DnsName = name.ToLower();
            host.Workgroup = "WORKGROUP";
            host.User = "none";
            host.IsActive = true;
            Assert.True(ServiceSQL.InsertHostInfo(host));
            // The new row's ID is read back by IP, so each test must use an IP that no other test
            // inserts.
            return (int)Database.Query("select ID from hostlist where IP = @p0", ip).Rows[0][0];
        }

        /// <summary>One SMB scan of a host, the way SMBScan joins the calls.</summary>
        public static Folder ScanSmb(int hostID, string ip)
        {
            // Start, read, stage with UpdateSQL, then end with the tree's total size. The end call
            // is what turns the staged rows active.
            Assert.True(ServiceSQL.SetStartHostScanShares(hostID, SearchType.SMB));
            Folder shares = Folder.GetShares(ip, null);
            shares.UpdateSQL(hostID, SearchType.SMB);
            Assert.True(ServiceSQL.SetEndHostScanShares(hostID, shares.SizeWithSubDirectory, SearchType.SMB));
            return shares;
        }

        /// <summary>A share tree for the host under a new root of the share-list stand-in.</summary>
        public static void MakeTree(string ip)
        {
            // Each call makes a new root and repoints ShareRoot to it, so scans see only the
            // latest tree. That tree holds the tagged mp3 and notes.txt of 50 zero bytes.
            string root = Helpers.NewFolder();
            Directory.CreateDirectory(Path.Combine(root, ip, "music", "rock"));
            Helpers.WriteTaggedMp3(Path.Combine(root, ip, "music", "rock", "Loud Song.mp3"), "Loud Song", "Noisy Band", "First", "1999");
            File.WriteAllBytes(Path.Combine(root, ip, "music", "notes.txt"), new byte[50]);
            Helpers.SetSetting("ShareRoot", root);
        }

        public static DataTable Query(string sql, params object[] values)
        {
            using (FbConnection connection = new FbConnection(Configuration.ConnectionToDatabaseString))
            {
                DataTable table = new DataTable();
                // The adapter opens and closes the connection itself; Execute has to open it.
                new FbDataAdapter(Command(connection, sql, values)).Fill(table);
                return table;
            }
        }

        public static void Execute(string sql, params object[] values)
        {
            using (FbConnection connection = new FbConnection(Configuration.ConnectionToDatabaseString))
            {
                connection.Open();
                Command(connection, sql, values).ExecuteNonQuery();
            }
        }

        static FbCommand Command(FbConnection connection, string sql, object[] values)
        {
            FbCommand command = new FbCommand(sql, connection);
            for (int i = 0; i < values.Length; i++)
            {
                command.Parameters.AddWithValue("@p" + i, values[i]);
            }
            return command;
        }
    }
}
