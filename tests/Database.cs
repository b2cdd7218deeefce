using System;
using System.Data;
using System.IO;
using BeldaLio.AdvancedNetworkSearch.Config;
using FirebirdSql.Data.FirebirdClient;

namespace BeldaLio.Tests
{
    /// <summary>
    /// One Firebird database for the run, made by the engine's own CreateDatabase in a new folder;
    /// the connection strings of both programs are built once per process, so all tests share it.
    /// </summary>
    static class Database
    {
        public static readonly bool Created;

        static Database()
        {
            string dir = Helpers.NewFolder();
            Helpers.SetSetting("DatabaseName", Path.Combine(dir, "index.fdb"));
            Created = Configuration.CreateDatabase();
        }

        public static DataTable Query(string sql, params object[] values)
        {
            using (FbConnection connection = new FbConnection(Configuration.ConnectionToDatabaseString))
            {
                FbCommand command = new FbCommand(sql, connection);
                for (int i = 0; i < values.Length; i++)
                {
                    command.Parameters.AddWithValue("@p" + i, values[i]);
                }
                DataTable table = new DataTable();
                new FbDataAdapter(command).Fill(table);
                return table;
            }
        }

        public static void Execute(string sql, params object[] values)
        {
            using (FbConnection connection = new FbConnection(Configuration.ConnectionToDatabaseString))
            {
                connection.Open();
                FbCommand command = new FbCommand(sql, connection);
                for (int i = 0; i < values.Length; i++)
                {
                    command.Parameters.AddWithValue("@p" + i, values[i]);
                }
                command.ExecuteNonQuery();
            }
        }
    }
}
