/*
 * Stores what a network crawler finds: hosts from NetBIOS and ping rounds, SMB and FTP share
 * listings, MP3 tags, and a word index of file names. Each call goes to SQL Server or Firebird
 * according to Configuration.SqlServerType. A share scan runs in a fixed order.
 * GetHostsToSharesScan lists hosts that are due. SetStartHostScanShares claims one by setting its
 * scanning flag and drops its old staged rows. SavePath, SaveSQLFolders, SaveSQLFiles and SaveMp3s
 * send batches to stored procedures. SetEndHostScanShares then carries over first-seen times,
 * promotes the host's inactive rows through CommitActiveShares and releases the flag. SaveSQLFiles
 * writes returned ids into the MP3 tag objects of the files it saves, and SaveMp3s sends whatever
 * NameID each tag holds. Methods build their own connection from
 * Configuration.ConnectionToDatabaseString and log errors through Logs.
 */
using System;
using System.Collections;
using System.Data.SqlClient ;
using System.Data.SqlTypes;
using System.IO ;
using System.Data ;
using BeldaLio.AdvancedNetworkSearch.Config ;
using BeldaLio.AdvancedNetworkSearch.MP3 ;

using FirebirdSql.Data.FirebirdClient ;

namespace BeldaLio.AdvancedNetworkSearch.SearchEngine
{
    /// <summary>
    /// Data access for the host list and share tables, with one branch for SQL Server and one for
    /// Firebird. Boolean columns are stored as '1'/'0' on SQL Server and 'T'/'F' on Firebird, so
    /// every statement that touches IsActive or IsScaning must use the pair for its branch.
    /// </summary>
    public class ServiceSQL
    {
        public static SQLServerType type;
        /// <summary>
        /// Spliced into some host statements: the Firebird claim, the SQL Server host selection,
        /// and the host insert and update. Other statements spell hostlist directly, so changing
        /// this value alone does not move every host query to another table.
        /// </summary>
        public static string hostTable = "HostList" ;
        public static string shareTable = "Shares";
        public static string shareNameTable = "SharesName";

        /// <summary>
        /// These locks only serialize callers inside this process, and only the Firebird branches
        /// take them. Work from another process on the same database is not covered.
        /// </summary>
        static object lock_update     = new Object();
        /// <summary>
        /// Shared by the Firebird calls of SaveSQLFiles, SaveSQLFolders and SaveMp3s. Only one
        /// batch of files, folders or tags is sent from this process at a time, whichever of the
        /// three methods sends it.
        /// </summary>
        static object lock_save       = new Object();
        /// <summary>
        /// Held only by the Firebird host insert. It does not exclude the host updates and scan
        /// claims that take lock_update_netbios, so an insert can run alongside them.
        /// </summary>
        static object lock_save_netbios   = new Object();
        /// <summary>
        /// Taken by the Firebird branches of SetStartHostScanShares, SetEndHostScanShares and
        /// UpdateHostInfo. The scan finish holds it across several statements, including every
        /// CommitActiveShares call, so a host update waits for the whole finish.
        /// </summary>
        static object lock_update_netbios = new Object();
        /// <summary>
        /// Guards the Firebird path procedure in SavePath, so paths from this process are stored
        /// one at a time.
        /// </summary>
        static object lock_save_path      = new Object();



        #region Log
   
        public static string logFile ;

        /// <summary>
        /// Both log helpers only forward to Logs. WriteLog here uses the overload without a
        /// LogMode, while the calls elsewhere in this class pass Error or Debug explicitly.
        /// </summary>
        static public bool CreateLog()
        {
            return Logs.CreateLog();
        }

        static public void WriteLog(string str)
        {
            Logs.WriteLog(str);
        }
        #endregion


        /// <summary>
        /// Timeout in seconds for the long-running statements. Commands that never set it use the
        /// provider's default.
        /// </summary>
        static int CommandTimeOut
        {
            get
            {
                // 900 seconds is 15 minutes. The Firebird branch of GetSumSizeOfShares writes the
                // same number directly instead of reading this property, so changing the value
                // here does not reach that query.
                return 900;
            }
        }
        #region Host scan


        /// <summary>
        /// Get Host table to ping
        /// </summary>
        static public DataTable GetListToPing()
        {
            // PingEvery is treated as minutes. SQL Server passes it to dateadd(minute, ...) and
            // Firebird divides it by 1440 to get days.
            int MinutePing = Configuration.PingEvery ;

            DataTable temp = new DataTable();
            if (Configuration.SqlServerType == 
                SQLServerType.MSSQL)
            {
                string sql = "select * from " + hostTable;
                sql += " where ";
                // A host whose LastTimePing is NULL makes the comparison unknown rather than true,
                // so this query never returns it. The oldest ping comes first. Example: PingEvery
                // 30 and a last ping at 10:00 make the host due after 10:30.
                sql += "getdate() > dateadd(minute," + MinutePing + ",LastTimePing)  order by LastTimePing ; ";

                System.Data.SqlClient.SqlCommand command;
                System.Data.SqlClient.SqlDataAdapter dataAdapter;

                command = new System.Data.SqlClient.SqlCommand(sql);
                command.Connection = new System.Data.SqlClient.SqlConnection(Configuration.ConnectionToDatabaseString);
                dataAdapter = new System.Data.SqlClient.SqlDataAdapter();
                dataAdapter.SelectCommand = command ;

                try
                {
                    // Fill opens the closed connection itself and closes it afterwards, which is
                    // why neither branch opens or closes it explicitly. On an error the table
                    // comes back empty or partly filled, and the error is only logged.
                    dataAdapter.Fill(temp);
                }
                catch (Exception ex)
                {
                    Logs.WriteLog(LogMode.Error,
                    "GetListToPing Error: " + ex.Message);
                }
            }
            else
            {
                // Firebird adds days to a timestamp, so the minute interval is turned into a
                // fraction of a day. For example, 30 minutes becomes 30 / 1440.0 ≈ 0.0208 days.
                // The ".0" forces decimal division; integer division would give 0 for anything
                // under 1440 minutes.
                string sql = "select * from hostlist where ";
                sql += " current_timestamp > LastTimePing + ( "
                    + MinutePing + " / 1440.0 )  order by LastTimePing ; ";

                FbCommand command;
                FbDataAdapter dataAdapter;

                command = new FbCommand(sql);
                command.Connection =
                    new FbConnection(
                            Configuration.ConnectionToDatabaseString);
                dataAdapter = new FbDataAdapter();
                dataAdapter.SelectCommand = command;

                try
                {
                    dataAdapter.Fill(temp);
                }
                catch (Exception ex)
                {
                    Logs.WriteLog(LogMode.Error,
                    "GetListToPing Error: " + ex.Message);
                }

            }

            // Callers always get a DataTable, never null. An empty table means either that no host
            // is due or that the query failed, and only the log tells the two apart.
            return temp;
        }


        /// <summary>
        /// Clears the scanning flag on every host at once, including hosts whose scan is still
        /// running.
        /// </summary>
        static public void SetIsNotScanning()
        {

            if (Configuration.SqlServerType == SQLServerType.MSSQL)
            {
                string sql = "update hostlist set IsScaning = '0' ; ";

                SqlCommand command = new SqlCommand(sql);
                command.Connection = new System.Data.SqlClient.SqlConnection(Configuration.ConnectionToDatabaseString);

                // Errors are logged and swallowed. The method returns nothing, so a caller cannot
                // learn whether the flags were cleared.
                try
                {
                    command.Connection.Open();
                    command.ExecuteNonQuery();
                }
                catch (Exception ex)
                {
                    Logs.WriteLog(LogMode.Error,
                    "SetIsNotScanning Error: " + ex.Message);
                }
                

                // Close sits in its own guarded block so a failed update still releases the
                // connection, and a failure while closing is ignored.
                try
                {
                    command.Connection.Close();
                }
                catch
                {

                }

            }
            else
            {

                string sql = "update hostlist set IsScaning = 'F' ; ";

                FbCommand command = new FbCommand();
                command.Connection =
                    new FbConnection(
                            Configuration.ConnectionToDatabaseString);
                command.CommandText = sql;

                try
                {
                    command.Connection.Open();
                    command.ExecuteNonQuery();
                }
                catch (Exception ex)
                {
                    Logs.WriteLog(LogMode.Error,
                    "SetIsNotScanning Error: " + ex.Message);
                }
                try
                {
                    command.Connection.Close();

                }
                catch
                {
                }
            }

        }

        /// <summary>
        /// Claims a host for a share scan and then clears rows left staged by an earlier scan of
        /// the same host. Returns false if the host is already flagged as scanning, if no row has
        /// that ID, or on any error.
        /// </summary>
        static public bool SetStartHostScanShares(
            int hostID, SearchType Type)
        {
            string szType = "";
            // Only FTP gets a prefix, so the table names come out as Ftpshares for FTP and shares
            // for any other SearchType value.
            if (Type == SearchType.FTP )
            {
                szType = "Ftp";
    
            }
 
            // ok starts false. An exception during the claim therefore leaves it false, and the
            // method closes the connection and returns false.
            bool ok = false;
            if (Configuration.SqlServerType == SQLServerType.MSSQL)
            {
                // The "IsScaning != '1'" condition turns this update into a test-and-set. Only one
                // caller can flip the flag, and a second caller sees 0 rows updated and backs off.
                String sql =
                    "UPDATE hostlist SET IsScaning = '1' " +
                    "WHERE ID = '" + hostID + "' " +
                    "AND IsScaning != '1' ;";


                SqlCommand command = new SqlCommand();
                command.Connection =
                    new System.Data.SqlClient.SqlConnection(Configuration.ConnectionToDatabaseString);
                command.CommandText = sql;


                try
                {
                    command.CommandTimeout = CommandTimeOut;
                    command.Connection.Open();
                    // ExecuteNonQuery returns the number of rows changed. That is 1 when this call
                    // took the flag, and 0 when the ID is unknown or another caller holds the
                    // flag; the caller cannot tell these two cases apart.
                    int updated = command.ExecuteNonQuery();

                    if (updated == 0)
                    {
                        ok = false;
                    }
                    else
                    {
                        ok = true;
                    }
                }
                catch (Exception ex)
                {
                    Logs.WriteLog(LogMode.Error,
                                    "SetStartHostScan Up Error: " + ex.Message);
                }
                // On success the connection is left open on purpose, because the delete below
                // reuses the same command and connection.
                try
                {
                    if (!ok)
                        command.Connection.Close();
                }
                catch
                {

                }

                if (!ok)
                {
                    return ok;
                }

                // Rows with IsActive = 0 are staged results that were never committed, for example
                // from an interrupted scan. They are removed so the new scan does not merge with
                // them. For FTP the prefix gives "Ftpshares"; for SMB it gives "shares".
                sql =
                    " delete " + szType + "shares where hostid=" + hostID + " and IsActive = 0 ;";

                try
                {
                    command.CommandText = sql;
                    // The delete reuses the connection still open from the claim and runs without
                    // a transaction. If it fails, the flag stays set and the method returns false,
                    // so GetHostsToSharesScan keeps skipping the host until its flag is cleared.
                    command.ExecuteNonQuery();
                    // MP3 tags are staged the same way but exist only for SMB scans.
                    if (Type == SearchType.SMB)
                    {
                        // Mp3Tegs has no FTP counterpart, so an FTP claim leaves staged tags
                        // alone. Example: claiming host 7 for SMB removes the inactive rows with
                        // hostid 7 from both shares and mp3tegs.
                        sql = " delete mp3tegs where hostid=" + hostID + " and IsActive = 0 ;";
                        command.CommandText = sql;
                        command.ExecuteNonQuery();
                    }

                    ok = true;
                }
                catch (Exception ex)
                {
                    ok = false;
                    Logs.WriteLog(LogMode.Error,
                                    "SetStartHostScan Error: " + ex.Message);
                }
                finally
                {
                    try
                    {
                        // The finally block closes the connection whatever happened to the
                        // deletes. When the flag was not taken, the early return above has already
                        // closed it.
                        command.Connection.Close();
                    }
                    catch
                    {

                    }
                }

                return ok;
            }
            else
            {
                 // On Firebird the claim and the cleanup run under lock_update_netbios. Host
                 // updates and scan ends in this process therefore never interleave with them.
                 lock (lock_update_netbios)
                 {
                     // The same test-and-set as on SQL Server, with 'T' as the set value. The lock
                     // also keeps other Firebird callers in this process out until the cleanup
                     // below has finished.
                     String sql =
                         "UPDATE " + hostTable + " SET IsScaning = 'T' " +
                         "WHERE ID = '" + hostID + "' " +
                         "AND IsScaning != 'T' ;";

                     FbCommand command;

                     command = new FbCommand(sql);
                     command.Connection =
                         new FbConnection(
                                 Configuration.ConnectionToDatabaseString);

                     try
                     {
                         command.Connection.Open();

                         int updated = command.ExecuteNonQuery();
                         if (updated == 0)
                         {
                             ok = false;
                         }
                         else
                         {
                             ok = true;
                         }
                     }
                     catch (Exception ex)
                     {
                         Logs.WriteLog(LogMode.Error,
                                         "SetStartHostScan Error: " + ex.Message);
                         ok = false;
                     }
                     try
                     {
                         if (!ok)
                             command.Connection.Close();
                     }
                     catch
                     {
                     }

                     if (!ok)
                     {
                         return ok;
                     }
                     try
                     {
                         // Firebird requires the FROM keyword in DELETE, which T-SQL lets the SQL
                         // Server branch leave out. Staged rows are matched with 'F' instead of 0.
                         sql =
                         " delete from " + szType + "shares where hostid=" + hostID + " and IsActive = 'F' ;";

                         command.CommandText = sql;
                         // The timeout is set only here, so the claim above runs with the
                         // provider's default and only the deletes get the 900-second limit.
                         command.CommandTimeout = CommandTimeOut;
                         command.ExecuteNonQuery();

                         if (Type == SearchType.SMB)
                         {
                             sql = " delete from mp3tegs where hostid=" + hostID + " and IsActive = 'F' ;";
                             command.CommandText = sql;
                             command.ExecuteNonQuery();
                         }
                         ok = true;
                     }
                     catch (Exception ex)
                     {
                         ok = false;
                         Logs.WriteLog(LogMode.Error,
                                         "SetStartHostScan Error: " + ex.Message);
                     }
                     try
                     {
                        command.Connection.Close();
                     }
                     catch
                     {

                     }
                     // Returning from inside the lock block releases the monitor, because lock is
                     // built on try/finally. Neither early nor late returns leave it held.
                     return ok;
                 }
            }
        }

        /// <summary>
        /// Promotes the staged rows (inactive) of one host in Database to active ones. Any active
        /// row whose pathid was rescanned is removed first, so each rescanned folder ends up with
        /// only the new listing. Folders that were not rescanned keep their old active rows.
        /// </summary>
        static bool CommitActiveShares( int hostID, string Database)
        {
            // Database is the table name spliced into the SQL as it is. The callers in this class
            // pass FtpShares, Shares or Mp3Tegs, and any table passed must have hostid, pathid and
            // IsActive columns.
            bool ok = false;

            if (Configuration.SqlServerType == SQLServerType.MSSQL)
            {
                SqlCommand command = new SqlCommand();
                command.Connection =
                    new System.Data.SqlClient.SqlConnection(Configuration.ConnectionToDatabaseString);
                string sql = "";
                try
                {
                    // The timeout covers both statements because they share this command. The
                    // transaction must be assigned to the command, because SqlClient will not
                    // execute a command on a connection with an open local transaction unless the
                    // command carries it.
                    command.CommandTimeout = CommandTimeOut;
                    command.Connection.Open();
                      // Both steps run in one transaction. If the update fails, the delete is
                      // rolled back and the old active rows survive.
                      command.Transaction = command.Connection.BeginTransaction(
                          IsolationLevel.ReadUncommitted);

                    // Example: active rows exist for paths 5 and 7, and the new scan staged rows
                    // for path 5 only. The old rows of path 5 are deleted, the path 5 rows become
                    // active, and path 7 is untouched.
                    sql =
                            "delete " + Database + " where IsActive = 1 and hostid = "
                                 + hostID + " and pathid in \n"
                            + " (select distinct pathid from " + Database
                                + " where hostid = " + hostID +
                            " and IsActive = 0 ) ; \n";

                    command.CommandText = sql;
                    command.ExecuteNonQuery();



                    sql = "update " + Database
                       + " set IsActive = 1 \n"
                       + "where hostid = " + hostID + " and IsActive = 0 ; \n";

                    command.CommandText = sql;
                    // This runs after the delete on purpose. In the reverse order the update would
                    // leave no inactive rows, the subquery would find no paths, nothing would be
                    // deleted, and the old and new listings would both stay active.
                    command.ExecuteNonQuery();

                    command.Transaction.Commit();
                    ok = true;

                    // Sleep blocks the calling thread for about two milliseconds before the
                    // connection is closed. It has no effect on the committed data.
                    System.Threading.Thread.Sleep(2);
                }
                catch (Exception ex)
                {
                    // Transaction is still null when Open or BeginTransaction failed, so Rollback
                    // is attempted only after a transaction was started. An exception thrown by
                    // Rollback itself leaves the method.
                    if (command.Transaction != null)
                        command.Transaction.Rollback();
                    Logs.WriteLog(LogMode.Error,
                                    "SetEndHostScanShares Trans Error: " + ex.Message);
                    ok = false;
                }
                try
                {
                    command.Connection.Close();
                }
                catch
                {

                }

                return ok;
            }
            else
            {
                FbCommand command = new FbCommand();
                command.Connection =
                    new FbConnection(
                            Configuration.ConnectionToDatabaseString);
                string sql = "";
                try
                {
                    command.CommandTimeout = ServiceSQL.CommandTimeOut;
                    command.Connection.Open();
                    command.Transaction =
                        command.Connection.BeginTransaction(IsolationLevel.ReadUncommitted);

                    // Same two steps as on SQL Server with 'T' and 'F' for the flag values.
                    // Firebird requires FROM in the DELETE.
                    sql =
                        " delete from " + Database + " where IsActive = 'T' and hostid = "
                        + hostID + " and pathid in \n"
                        + " (select distinct pathid from " + Database
                            + " where hostid = " + hostID +
                            " and IsActive = 'F' ) ; \n";

                    command.CommandText = sql;
                    command.ExecuteNonQuery();


                    sql = "update " + Database
                       + " set IsActive = 'T' \n"
                       + "where hostid = " + hostID + " and IsActive = 'F' ; \n";

                    command.CommandText = sql;
                    command.ExecuteNonQuery();

                    command.Transaction.Commit();

                    ok = true;

                    System.Threading.Thread.Sleep(2);

                }
                catch (Exception ex)
                {
                    if (command.Transaction != null)
                        command.Transaction.Rollback();
                    Logs.WriteLog(LogMode.Error,
                                    "SetEndHostScanShares Trans Error: " + ex.Message);
                    ok = false;
                }
                try
                {
                    command.Connection.Close();

                }
                catch
                {
                }
            }
            // The Firebird branch ends here. ok is true only when Commit completed; the SQL Server
            // branch has already returned above.
            return ok;
        }

        /// <summary>
        /// Finishes a share scan. It carries over first-seen times, fills in the rest, commits the
        /// staged rows of each enabled table, and then updates the host row. Each step returns
        /// early if the one before it failed. The host's scanning flag is released only in the last
        /// step.
        /// </summary>
        static public bool SetEndHostScanShares(int hostID,
            long Size, SearchType Type)
        {
            // Here the FTP prefix is upper case. It gives FTPshares in the timestamp steps, and
            // FTPSize and LastTimeFTPScan in the host update; SMB gets no prefix and uses Size and
            // LastTimeScan.
            string szType = "";
            if (Type == BeldaLio.AdvancedNetworkSearch.Config.SearchType.FTP)
            {
                szType = "FTP";

            }

            // Each step assigns ok before it is tested, so this start value never decides the
            // result.
            bool ok = true;

            if (Configuration.SqlServerType == SQLServerType.MSSQL)
            {
                SqlCommand command = new SqlCommand();
                command.Connection =
                    new System.Data.SqlClient.SqlConnection(Configuration.ConnectionToDatabaseString);

                String sql = "";

                try
                {
                    // Example: an active row with pathid 5, nameid 9 and type 2 has AddedTime T0.
                    // The staged row with the same three keys also gets T0. A staged row with no
                    // active match gets NULL, because a scalar subquery that finds no row yields
                    // NULL, and the next step fills it in.
                    command.CommandTimeout = ServiceSQL.CommandTimeOut;

                    #region update All historical datetime

                    // Each staged row inherits AddedTime from the matching active row (same path,
                    // name and type). A file seen before keeps its original first-seen time. This
                    // must run before CommitActiveShares, which deletes those active rows.
                    sql =
                      " update " + szType + "shares set AddedTime = \n"
                      + " (select top 1 AddedTime from " + szType + "shares as sh \n"
                      + " where sh.IsActive = 1 and sh.hostid = " + hostID +
                      " \n and sh.pathid = " + szType + "shares.pathid and \n "
                      +    "sh.nameid = " + szType + "shares.nameid \n"
                      +    " and sh.type = " + szType + "shares.type ) \n"
                      + " where IsActive = 0 and hostid = " + hostID + " ; \n";

                    command.CommandText = sql;

                    // The command is opened and closed around each step, so each statement commits
                    // on its own. A failure in a later step does not undo the AddedTime changes
                    // already made.
                    command.Connection.Open();

                    command.ExecuteNonQuery();

                    ok = true;
                }
                catch (Exception ex)
                {
                    Logs.WriteLog(LogMode.Error,
                                    "SetEndHostScanShares Error: " + ex.Message +
                                    "\n Cmd: " + sql);
                    ok = false;
                }
                try
                {
                    command.Connection.Close();

                }
                catch
                {

                }
                #endregion
                // A failed step returns before the later steps and leaves the host flagged as
                // scanning. GetHostsToSharesScan then skips the host until SetIsNotScanning clears
                // every flag.
                if (!ok)
                {
                    return ok;
                }
                // Short pauses between the steps.
                System.Threading.Thread.Sleep(2);
                #region set new datetime historival new



                
                try
                {
                    // Both timestamp steps touch only the shares table of the scan type. Mp3Tegs
                    // rows are committed below without any AddedTime handling.
                    command.Connection.Open();

                    // Staged rows with no earlier match are new, so their first-seen time is the
                    // time of this scan.
                    sql =
                      " update " + szType + "shares set AddedTime = LastTimeScan \n"
                      + " where IsActive = 0  and hostid = " + hostID
                      + " and AddedTime is NULL ;\n";
                    command.CommandText = sql;
                    command.ExecuteNonQuery();

                    ok = true;
                }
                catch (Exception ex)
                {
                    Logs.WriteLog(LogMode.Error,
                                    "SetEndHostScanShares Error: " + ex.Message +
                                    "\n Cmd: " + sql);
                    ok = false;
                }
                try
                {
                    command.Connection.Close();

                }
                catch
                {

                }
                #endregion


                if (!ok)
                {
                    return ok;
                }
                System.Threading.Thread.Sleep(2);

                #region  Commit updated shares

      
                // The FTP scan commits only FtpShares. SMB commits Shares unless IndexSMBSkip is
                // set, and commits Mp3Tegs when tag indexing is on.
                if (Type == SearchType.FTP)
                {

                    if ( ! CommitActiveShares(hostID ,"FtpShares"))
                    {
                        return false;
                    }
                }
                if (Type == SearchType.SMB)
                {
                    // With IndexSMBSkip set and IndexMP3Tegs off, an SMB finish commits no table
                    // at all, but the host row below is still updated and its flag released.
                    if (Configuration.IndexSMBSkip == false)
                    {
                        if ( ! CommitActiveShares(hostID , "Shares"))
                        {
                            return false;
                        }
                    }
                    if (Configuration.IndexMP3Tegs)
                    {
                        // CommitActiveShares uses its own connection and transaction for each
                        // table, so Shares and Mp3Tegs are committed separately. If the tag commit
                        // fails, the Shares commit stays in place, the method returns false and
                        // the host keeps its flag.
                        if ( ! CommitActiveShares(hostID ,"Mp3Tegs"))
                        {
                            return false;
                        }
                    }
                }
                #endregion


                #region Update Host table

                sql =
                "UPDATE hostlist " +
                    "SET IsScaning = '0' ";

                // A negative Size leaves the stored size and LastTimeActive unchanged; only the
                // scan time and the flag are updated.
                if (Size >= 0)
                {
                    sql += ", LastTimeActive = getdate() ";
                    // szType gives "Size" for SMB and "FTPSize" for FTP.
                    sql += ", " + szType + "Size = " + Size + " ";
                   
                }
                // Example: an FTP scan with Size 1024 gives SET IsScaning = '0' , LastTimeActive =
                // getdate() , FTPSize = 1024 , LastTimeFTPScan = getdate(). An SMB scan with Size
                // -1 sets only IsScaning and LastTimeScan.
                sql += ", LastTime" + szType + "Scan = getdate()  ";


                sql += " WHERE ID = " + hostID + " ;";
                
                try
                {
                    command.CommandText = sql;
                    command.Connection.Open();
                    int updated = command.ExecuteNonQuery();
                    // Zero rows changed means no host has this ID. The method then reports failure
                    // even though the staged rows were already committed.
                    if (updated == 0)
                    {
                        ok = false;
                    }
                    else
                    {
                        ok = true;
                    }
                }
                catch (Exception ex)
                {
                    Logs.WriteLog(LogMode.Error,
                                    "SetEndHostScanShares Error: " + ex.Message );
                                  
                    ok = false;
                }
                try
                {
                    command.Connection.Close();

                }
                catch
                {

                }
                #endregion
                return ok;
            }
            else
            {
                // The whole Firebird finish, including the CommitActiveShares calls, runs inside
                // lock_update_netbios. A Firebird claim or host update from another thread of this
                // process waits until every step below has returned.
                lock (lock_update_netbios)
                {

                    #region set historical datetime

                    String sql = "";


                    FbCommand command = new FbCommand();
                    command.Connection =
                        new FbConnection(
                                Configuration.ConnectionToDatabaseString);

                    try
                    {
                        command.CommandTimeout = ServiceSQL.CommandTimeOut;




                        // first 1 is Firebird's row limit and plays the part of top 1 in the SQL
                        // Server statement. Staged rows are matched with 'F' and active ones with
                        // 'T'.
                        sql =
                            " update " + szType + "shares set AddedTime = \n"
                            + " (select first 1 AddedTime from " + szType + "shares as sh \n"
                            + " where sh.IsActive = 'T' and sh.hostid = " + hostID +
                            " \n and sh.pathid = " + szType + "shares.pathid and \n "
                            + "sh.nameid = " + szType + "shares.nameid \n"
                            + " and sh.type = " + szType + "shares.type ) \n"
                            + " where IsActive = 'F' and hostid = " + hostID + " ; \n";

         
                        command.CommandText = sql;
                        command.Connection.Open();

                        command.ExecuteNonQuery();

                        ok = true;

                    }
                    catch (Exception ex)
                    {
                        Logs.WriteLog(LogMode.Error,
                                        "SetEndHostScanShares Error: " + ex.Message 
                                          +"\n Cmd: " + sql);
                        ok = false;
                    }
                    try
                    {
                        command.Connection.Close();

                    }
                    catch
                    {

                    }
                    // As on SQL Server, a failure returns before the commit and leaves the host
                    // flagged. The lock is released on the way out.
                    if (!ok)
                    {
                        return ok;
                    }
                    #endregion

                    #region aded time if null
                    sql = "";

                    try
                    {
                        sql =
                          " update " + szType + "shares set AddedTime = LastTimeScan \n"
                          + " where IsActive = 'F'  and hostid = " + hostID
                          + " and AddedTime is NULL ;\n";
                        command.CommandText = sql;
                        command.Connection.Open();
                        command.ExecuteNonQuery();

                        ok = true;
                    }
                    catch (Exception ex)
                    {
                        Logs.WriteLog(LogMode.Error,
                                        "SetEndHostScanShares Error: " + ex.Message 
                                        + "\n Cmd: " + sql );
                        ok = false;
                    }
                    try
                    {
                        command.Connection.Close();

                    }
                    catch
                    {

                    }

                    #endregion

                    if (!ok)
                    {
                        return ok;
                    }
                    #region Commit active shares
                    if (Type == SearchType.FTP)
                    {
                        if ( ! CommitActiveShares(hostID ,"FtpShares"))
                        {
                            return false;
                        }
                    }
                    if (Type == SearchType.SMB)
                    {
                        if (Configuration.IndexSMBSkip == false)
                        {
                            if ( !CommitActiveShares(hostID , "Shares"))
                            {
                                return false;
                            }
                        }
                        if (Configuration.IndexMP3Tegs )
                        {
                            if( !  CommitActiveShares(hostID ,"Mp3Tegs"))
                            {
                                return false;
                            }
                        }
                    }
                    #endregion

                    #region Update host table

                    sql =
                      "UPDATE hostlist " +
                            "SET IsScaning = 'F' ";

                    if (Size >= 0)
                    {
                        sql += ", LastTimeActive = current_timestamp ";
                        // The column name is quoted in upper case because Firebird folds unquoted
                        // names to upper case. "SIZE" and "FTPSIZE" match the unquoted names used
                        // elsewhere.
                        sql += ", \"" + szType + "SIZE\" = '" + Size + "' ";
                    }
                    sql += ", LastTime" + szType + "Scan = current_timestamp ";

                    // Example: Size 2048 for host 7 on SMB gives "SIZE" = '2048' and LastTimeScan
                    // = current_timestamp, with WHERE ID = '7'. Both the size and the ID go in as
                    // quoted literals.
                    sql += " WHERE ID = '" + hostID + "' ;";


                    try
                    {
                        command.CommandText = sql;
                        command.Connection.Open();

                        int updated = command.ExecuteNonQuery();
                        // Zero rows changed makes the method return false, as on SQL Server, even
                        // though the commits above already succeeded.
                        if (updated == 0)
                        {
                            ok = false;
                        }
                        else
                        {
                            ok = true;
                        }
                    }
                    catch (Exception ex)
                    {
                        ok = false;
                        Logs.WriteLog(LogMode.Error,
                                        "SetEndHostScan Error: " + ex.Message
                                        + "\n" + sql );
                    }
                    try
                    {
                        command.Connection.Close();

                    }
                    catch
                    {

                    }
                }
                #endregion

                return ok;
            }

        }
        /// <summary>
        /// Returns the lower-cased text after the last dot, but only when it is at most 6
        /// characters. Otherwise it returns an empty string. For example, "song.MP3" has length 8
        /// and the dot at index 4; 8 - 4 = 4 ≤ 7, so the result is "mp3". "a.longerext" gives "",
        /// and so does a name ending in a dot.
        /// </summary>
        static string getExtension(
            string Name)
        {

            string extension = "";

            int idx = -1;

            // A name without a dot gives idx -1 and an empty extension. A null Name throws here,
            // because LastIndexOf is called on it.
            idx = Name.LastIndexOf('.');

            if (idx >= 0)
            {
                if (Name.Length - idx <= 7)
                {
                    extension = Name.Substring(idx + 1);
                }
            }

            return extension.ToLower();
        }

       /// <summary>
       /// Sends file entries to the add-shares procedure in batches. Names, sizes and extensions
       /// are each joined as "/"-terminated lists so that position i in every list belongs to the
       /// same file. Always returns true; errors in a batch are only logged.
       /// </summary>
       static public bool SaveSQLFiles(ref CollecterFiles Files,
            int PathID, int HostID, SearchType Type)
        {
            // start is the read position shared by both loops. Each pass of the outer loop sends
            // one batch and leaves start at the first file of the next batch.
            int start = 0;
            int last = 0;

            string names;
            string sizes;
            // ids lives outside the loop and is overwritten for each batch. A failed call resets
            // it to empty, so ids from the previous batch cannot be applied to this one.
            string ids = "";


            while (start < Files.Count)
            {
                names = "";
                sizes = "";
                string extensions = "";


                // last marks the first file of this batch, so the ids returned below can be
                // matched back to Files.files by position.
                last = start;

                do
                {
                    // Example: files a.txt of 10 bytes and B.MP3 of 2000 bytes give names
                    // a.txt/B.MP3/, extensions txt/mp3/ and sizes 10/2000/. Each list has one
                    // slash-terminated slot per file, in the same order.
                    names += Files.files[start].Name + "/";
                    extensions += getExtension(Files.files[start].Name) + "/";
                    
                    sizes += Files.files[start].Size.ToString() + "/";
                    // The check below adds the next name's length without its slash, so a list can
                    // end at exactly 4000 characters. With 3990 characters already in names and a
                    // 9-character name next, 3999 passes and names grows to 4000.
                    start++;
                }
                // The do-while always takes at least one file. A following file is added only
                // while neither the name list nor the size list would reach 4000 characters.
                while (start < Files.Count
                    && (
                        names.Length + Files.files[start].Name.Length  < 4000
                        && sizes.Length + Files.files[start].Size.ToString().Length < 4000));




                if (Configuration.SqlServerType == SQLServerType.MSSQL)
                {
                    SqlCommand command = new System.Data.SqlClient.SqlCommand();
                    command.Connection = new System.Data.SqlClient.SqlConnection(Configuration.ConnectionToDatabaseString);
                    // SMB and FTP batches go to different procedures. Any SearchType other than
                    // SMB takes the FTP procedure here.
                    if (Type == SearchType.SMB)
                    {
                        command.CommandText = "AddSharesToBase";
                    }
                    else
                    {
                        command.CommandText = "AddSharesToFtpBase";
                    }
                    command.CommandType = System.Data.CommandType.StoredProcedure;
                    command.Parameters.AddWithValue("@Names", names);
                    command.Parameters.AddWithValue("@Sizes", sizes);
                    command.Parameters.AddWithValue("@Exts", extensions);
                    command.Parameters.AddWithValue("@PathID", PathID);
                    command.Parameters.AddWithValue("@HostID", HostID);
                    // Type 2 marks file rows; the folder save passes 1.
                    command.Parameters.AddWithValue("@Type", 2);


                    try
                    {
                        command.CommandTimeout = ServiceSQL.CommandTimeOut;
                        command.Connection.Open();
                        // ExecuteScalar returns the first column of the first row the procedure
                        // yields. If it yields no row, the null result makes ToString throw, the
                        // catch logs the error, and ids stays empty, so no MP3 ids are assigned
                        // for this batch.
                        ids = command.ExecuteScalar().ToString();

                    }
                    catch (Exception ex)
                    {
                        // The log entry carries the full name and size lists of the failed batch,
                        // and each list can be close to 4000 characters long.
                        Logs.WriteLog(LogMode.Error, "SaveSQLFiles Error:" + ex.Message + "\n" + names + "\n" + sizes);

                        ids = "";
                    }
                    try
                    {
                        command.Connection.Close();
                    }
                    catch
                    {

                    }
                }
                else
                {
                    FbCommand command = new FbCommand();
                    command.Connection =
                        new FbConnection(
                                Configuration.ConnectionToDatabaseString);
                    if (Type == SearchType.SMB)
                    {
                        command.CommandText = "ADDSHARESTOBASE";
                    }
                    else
                    {
                        command.CommandText = "ADDSHARESTOFTPBASE";
                    }
                    command.CommandType = System.Data.CommandType.StoredProcedure;
                    command.Parameters.AddWithValue("@PNAMES", names);
                    command.Parameters.AddWithValue("@PSIZES", sizes);
                    command.Parameters.AddWithValue("@PEXTS", extensions);
                    command.Parameters.AddWithValue("@ppathid", PathID);
                    command.Parameters.AddWithValue("@phostid", HostID);
                    command.Parameters.AddWithValue("@ptype", 2);


                    // Firebird returns the created name ids through this output parameter, read
                    // here through ExecuteScalar.
                    command.Parameters.Add("@nameids", FbDbType.VarChar).Direction = ParameterDirection.Output;


                    // Only the database call sits inside lock_save. Building the lists above and
                    // reading the ids below both happen outside it.
                    lock (lock_save)
                    {
                        try
                        {
                            command.CommandTimeout = ServiceSQL.CommandTimeOut;
                            command.Connection.Open();
                            ids = command.ExecuteScalar().ToString();

                        }
                        catch (Exception ex)
                        {
                            Logs.WriteLog(LogMode.Error, "SaveSQLFiles Error: " + ex.Message);
                            ids = "";

                        }
                        try
                        {
                            command.Connection.Close();

                        }
                        catch
                        {
                        }


                    }
                }

                #region update mp3
                if (Type == SearchType.SMB && Configuration.IndexMP3Tegs)
                {
                    // The procedure returns one id per file as a "/"-terminated list, so a split
                    // gives one more element than there are files. For example, "11/12/13/" splits
                    // into four parts for three files. Ids are assigned only when that count
                    // matches the batch size, because otherwise the positions could not be
                    // trusted.
                    if (ids.Length > 0)
                    {
                        string[] values = ids.Split('/');
                        if (values.Length - 1 == (start - last))
                        {
                            for (int i = 0; i < values.Length - 1; i++)
                            {
                                // Files that are not MP3 or have no tag object still use up their
                                // slot in values, so the file at last + i always pairs with
                                // values[i].
                                if (Files.files[last + i].IsMp3
                                    && Files.files[last + i].mp3teg != null)
                                {
                                    int id = 0;

                                    try
                                    {
                                        // An id that does not parse leaves NameID at 0.
                                        id = int.Parse(values[i]);
                                    }
                                    catch
                                    {
                                    }

                                    Files.files[last + i].mp3teg.NameID = id;
                                }
                            }
                        }
                    }
                }
                #endregion update mp3


                // A 10 ms pause follows every batch, so a folder needing many batches takes at
                // least that long per batch plus one round trip each.
                System.Threading.Thread.Sleep(10);
            }

            return true;

        }
        /// <summary>
        /// Same batching as SaveSQLFiles, but for folders with type 1. Sizes include
        /// subdirectories.
        /// </summary>
        static public bool SaveSQLFolders(ref CollecterFolders Folders,
                   int PathID, int HostID, SearchType Type)
        {




            int start = 0;

            string names;
            string sizes;
            string extensions;


            while (start < Folders.Count)
            {
                names = "";
                sizes = "";
                extensions = "";

                do
                {
                    // Example: folders Music and Docs give names Music/Docs/, extensions // and
                    // sizes such as 500/40/, one slot per folder in each list.
                    names += Folders.folders[start].Name + "/";
                    sizes += Folders.folders[start].SizeWithSubDirectory.ToString() + "/";
                    // An empty extension slot for each folder keeps the three lists the same
                    // length.
                    extensions += "/";
                    start++;
                }
                while (start < Folders.Count && (
                    names.Length + Folders.folders[start].Name.Length < 4000
                    && sizes.Length + Folders.folders[start].SizeWithSubDirectory.ToString().Length < 4000));

                // Logged at Debug level for every batch, with both lists in full.
                Logs.WriteLog(LogMode.Debug, "SaveSQLFolders:" + names + "," + sizes);

                

                 if (Configuration.SqlServerType == SQLServerType.MSSQL)
                 {
                     SqlCommand command = new System.Data.SqlClient.SqlCommand();
                     command.Connection = new System.Data.SqlClient.SqlConnection(Configuration.ConnectionToDatabaseString);
                     if (Type == SearchType.SMB)
                     {
                         command.CommandText = "AddSharesToBase";
                     }
                     else
                     {
                         command.CommandText = "AddSharesToFtpBase";
                     }
                     command.CommandType = System.Data.CommandType.StoredProcedure;
                     command.Parameters.AddWithValue("@Names", names);
                     command.Parameters.AddWithValue("@Sizes", sizes);
                     command.Parameters.AddWithValue("@Exts", extensions);
                     command.Parameters.AddWithValue("@PathID", PathID);
                     command.Parameters.AddWithValue("@HostID", HostID);
                     // Type 1 marks folder rows. File rows go through the same procedure and table
                     // with type 2, and GetCountOfShares can tell them apart by this value.
                     command.Parameters.AddWithValue("@Type", 1);


                     try
                     {

                         command.CommandTimeout = ServiceSQL.CommandTimeOut;
                         command.Connection.Open();
                         // Folders carry no MP3 tags, so the SQL Server branch does not read any
                         // ids back and ExecuteNonQuery is enough.
                         command.ExecuteNonQuery();

                     }
                     catch (Exception ex)
                     {
                         Logs.WriteLog(LogMode.Error, "SaveSQLFolders Error:" + ex.Message);

                     }
                     try
                     {
                         command.Connection.Close();

                     }
                     catch
                     {

                     }
                 }
                 else
                 {
                     FbCommand command = new FbCommand();
                     command.Connection =
                         new FbConnection(
                                 Configuration.ConnectionToDatabaseString);
                     if (Type == SearchType.SMB)
                     {
                         command.CommandText = "ADDSHARESTOBASE";
                     }
                     else
                     {
                         command.CommandText = "ADDSHARESTOFTPBASE";
                     }
                     command.CommandType = System.Data.CommandType.StoredProcedure;
                     command.Parameters.AddWithValue("@PNAMES", names);
                     command.Parameters.AddWithValue("@PSIZES", sizes);
                     command.Parameters.AddWithValue("@PEXTS", extensions);
                     command.Parameters.AddWithValue("@ppathid", PathID);
                     command.Parameters.AddWithValue("@phostid", HostID);
                     command.Parameters.AddWithValue("@ptype", 1);


                     command.Parameters.Add("@nameids", FbDbType.VarChar).Direction = ParameterDirection.Output;

                     lock (lock_save)
                     {
                         try
                         {
                             command.CommandTimeout = ServiceSQL.CommandTimeOut;
                             command.Connection.Open();
                             string res = command.ExecuteScalar().ToString();


                         }
                         catch (Exception ex)
                         {
                             Logs.WriteLog(LogMode.Error, "SaveSQLFolders Error: " + ex.Message);
                         }
                         try
                         {
                             command.Connection.Close();

                         }
                         catch
                         {

                         }

                     }
                 }
                System.Threading.Thread.Sleep(10);

            }
            
            return true;

        }




        /// <summary>
        /// Stores a path through the add-path procedure and returns its id. Returns -1 on any
        /// error.
        /// </summary>
        static public int SavePath(string Path )
        {
            // Each call opens its own connection for one path. A caller has to check for -1 before
            // using the result as a PathID for the other save methods.
            if (Configuration.SqlServerType == SQLServerType.MSSQL)
            {
                SqlCommand command = new System.Data.SqlClient.SqlCommand();
                command.Connection = new System.Data.SqlClient.SqlConnection(Configuration.ConnectionToDatabaseString);
                command.CommandText = "AddPathToBase";
                command.CommandType = System.Data.CommandType.StoredProcedure;
                command.Parameters.Add("@Path", Path);

                int PathID = -1;


                try
                {
                    command.Connection.Open();
                    // The result is parsed from its text form. A null result makes ToString throw
                    // and an empty one fails to parse; both end in the catch and return -1.
                    PathID = (int.Parse(command.ExecuteScalar().ToString()));
                }
                catch (Exception ex)
                {
                    Logs.WriteLog(LogMode.Error, "SavePath Error:" + ex.Message);
                    PathID = -1;
                }
                try
                {
                    command.Connection.Close();

                }
                catch
                {

                }
                return PathID;
            }
            else
            {
                FbCommand command = new FbCommand();
                command.Connection =
                    new FbConnection(
                            Configuration.ConnectionToDatabaseString);
                command.CommandText = "ADDPATHTOBASE";
                command.CommandType = System.Data.CommandType.StoredProcedure;
                command.Parameters.Add("@PPath", Path);
                // The Firebird procedure hands the id back in an output parameter rather than a
                // result row, so the command uses ExecuteNonQuery and the value is read from the
                // parameter afterwards.
                command.Parameters.Add("@PPathID", FbDbType.BigInt).Direction =
                    ParameterDirection.Output;


                lock (lock_save_path)
                {
                    int PathID = -1;

                    try
                    {
                        command.Connection.Open();
                        command.ExecuteNonQuery();
                        // The output parameter is declared BigInt but cast straight to int. Any
                        // other boxed type throws and ends up as -1.
                        PathID = (int)command.Parameters["@PPathID"].Value;
                    }
                    catch (Exception ex)
                    {
                        Logs.WriteLog(LogMode.Error, "SavePath Error:" + ex.Message);
                        PathID = -1;
                    }
                    try
                    {
                        command.Connection.Close();

                    }
                    catch
                    {

                    }

                    return PathID;
                }

            }
        }


        #endregion


        #region util
        /// <summary>
        /// Wraps the text as an N'...' Unicode literal and inserts extra quotes next to each quote
        /// found.
        /// </summary>
        static string ConvertToSQLString(string str)
        {
            for (int i = 0; i < str.Length; i++)
            {
                if (str[i] == '\'')
                {
                    if (i == 0)
                    {
                        str = "'''" + str;
                        i += 3;
                    }
                    else
                    {
                        if (str[i - 1] == '\'')
                        {
                            str =
                                str.Substring(0, i) + "'"
                                + str.Substring(i);
                            i += 1;
                        }
                        else
                        {
                            str =
                                str.Substring(0, i) + "'''"
                                + str.Substring(i);
                            i += 3;
                        }
                    }
                }
            }
            str = "N'" + str + "'";
            return str;
        }

        static string ParameterValue(object value)
        {
            // Convert.ToString turns null into an empty string, so a missing host field is stored
            // as '' rather than as NULL.
            return Convert.ToString(value);
        }

        /// <summary>
        /// Doubles single quotes so the value can sit inside a '...' literal in concatenated SQL.
        /// </summary>
        static string EscapeSQLValue(object value)
        {
            // Used for the ping lists, which are spliced in as quoted literals rather than passed
            // as parameters. Example: a'b becomes a''b and is written as 'a''b'.
            return Convert.ToString(value).Replace("'", "''");
        }


        #endregion util

        #region DeleteOldRecords



        /// <summary>
        /// Removes share rows not scanned for RemoveSharesAfter days. Zero or a negative value
        /// turns pruning off.
        /// </summary>
        static public void DeleteOldShares()
        {
            // RemoveSharesAfter counts days. Example: with 30, every Shares row whose LastTimeScan
            // is more than 30 days old is deleted, active or staged, because the condition does
            // not look at IsActive.
            int count = Configuration.RemoveSharesAfter;

            if (count <= 0)
            {
                return;
            }

            // Only Shares is pruned here. FtpShares and Mp3Tegs rows are left as they are.
            if (Configuration.SqlServerType == SQLServerType.MSSQL)
            {
                SqlCommand command = new SqlCommand();
                command.Connection =
                    new System.Data.SqlClient.SqlConnection(Configuration.ConnectionToDatabaseString);

                // A row whose LastTimeScan is NULL never satisfies the comparison, so it is kept.
                command.CommandText =
                    "delete Shares  where "
                    + " getdate() > dateadd(day, "
                    + count + ", LastTimeScan)  ;";

                try
                {
                    command.Connection.Open();
                    command.ExecuteNonQuery();
                }
                catch (Exception ex)
                {
                    Logs.WriteLog(LogMode.Error,
                                    "DeleteOldShares Error: " + ex.Message);
                }
                try
                {
                    command.Connection.Close();

                }
                catch
                {

                }
            }
            else
            {
                FbCommand command = new FbCommand();
                command.Connection =
                    new FbConnection(
                            Configuration.ConnectionToDatabaseString);
                // In Firebird, adding a plain number to a timestamp adds that many days.
                command.CommandText = "delete from Shares  where "
                    + " current_timestamp > LastTimeScan + ( " + count + " ) ; ";

                try
                {
                    command.Connection.Open();
                    command.ExecuteNonQuery();
                }
                catch (Exception ex)
                {
                    Logs.WriteLog(LogMode.Error,
                                    "DeleteOldShares Error: " + ex.Message);
                }
                try
                {
                    command.Connection.Close();

                }
                catch
                {
                }

            }
        }

        /// <summary>
        /// Removes hosts that are older than RemoveHostAfter days by both added time and last
        /// activity, and that have no rows left in either share table. Zero or a negative value
        /// turns this off.
        /// </summary>
        static public void DeleteOldHost()
        {

            // RemoveHostAfter counts days, and both AddedTime and LastTimeActive must be older
            // than that. Example with 60: a host added 90 days ago but last active 10 days ago is
            // kept.
            int count = Configuration.RemoveHostAfter;

            if (count <= 0)
            {
                return;
            }
            if (Configuration.SqlServerType == SQLServerType.MSSQL)
            {
                string sql = "delete hostlist ";

                sql += " where ";
                sql += "getdate() > dateadd(day," + count + ",AddedTime)  and ";
                sql += "getdate() > dateadd(day," + count + ",LastTimeActive) ";
                // Share rows are pruned first by DeleteOldShares, so a host becomes removable only
                // after its shares have aged out.
                sql += " and ( select count(*) from shares where shares.hostid = hostlist.id ) = 0 ";
                // The two count subqueries cover Shares and FtpShares only, so rows left in
                // Mp3Tegs do not keep a host from being removed.
                sql += " and ( select count(*) from ftpshares where ftpshares.hostid = hostlist.id ) = 0 ; ";


                SqlCommand command = new SqlCommand(sql);
                command.Connection =
                    new SqlConnection(Configuration.ConnectionToDatabaseString);


                command.CommandText = sql;

                try
                {
                    // The long timeout applies because each candidate row runs two correlated
                    // count subqueries.
                    command.CommandTimeout = ServiceSQL.CommandTimeOut;
                    command.Connection.Open();
                    command.ExecuteNonQuery();
                }
                catch (Exception ex)
                {
                    Logs.WriteLog(LogMode.Error,
                                    "Error DeleteOldHost: " + ex.Message);
                }
                try
                {
                    command.Connection.Close();
                }
                catch
                {
                }

            }
            else
            {
                FbCommand command = new FbCommand();
                command.Connection =
                    new FbConnection(
                            Configuration.ConnectionToDatabaseString);

                string sql = "delete from hostlist ";

                sql += " where ";
                // As in DeleteOldShares, Firebird adds the count to each timestamp as a number of
                // days.
                sql += " current_timestamp > AddedTime + (" + count + " )   and ";
                sql += " current_timestamp > LastTimeActive + (" + count + " ) ";
                sql += " and ( select count(*) from shares where shares.hostid = hostlist.id ) = 0 ";
                sql += " and ( select count(*) from ftpshares where ftpshares.hostid = hostlist.id ) = 0  ;";

                try
                {
                    command.CommandTimeout = ServiceSQL.CommandTimeOut;
                    command.CommandText = sql;
                    command.Connection.Open();

                    command.ExecuteNonQuery();
                }
                catch (Exception ex)
                {
                    Logs.WriteLog(LogMode.Error,
                                    "DeleteOldShares Error: " + ex.Message);
                }
                try
                {
                    command.Connection.Close();
                }
                catch
                {
                }
            }
        }
        #endregion
        #region statistics
        /// <summary>
        /// Counts active share rows of the given type. Returns 0 on error.
        /// </summary>
        static public int GetCountOfShares(string type, SearchType Type)
        {
            // The table prefix is Ftp for FTP only, as in SetStartHostScanShares.
            string szType = "";
            if (Type == SearchType.FTP )
            {
                szType = "Ftp";

            }
            if (Configuration.SqlServerType == SQLServerType.MSSQL)
            {
                string sql = "select count(*) from "
                    +  szType + "shares where type = @type and IsActive = '1' ";
                SqlCommand command = new SqlCommand(sql);
                command.Connection = new System.Data.SqlClient.SqlConnection(Configuration.ConnectionToDatabaseString);
                // The type value is passed as a parameter, not spliced into the SQL. The save
                // methods store 2 for files and 1 for folders, so those are the values that split
                // the count.
                command.Parameters.AddWithValue("@type", ParameterValue(type));

                int count = 0;

                try
                {
                    command.CommandTimeout = ServiceSQL.CommandTimeOut;
                    command.Connection.Open();
                    // count(*) returns exactly one row, so the parse succeeds whenever the query
                    // itself does.
                    count = int.Parse(command.ExecuteScalar().ToString(
                        ));

                }
                catch (Exception ex)
                {
                    Logs.WriteLog(LogMode.Error,
                                    "GetCountOfShares Error: " + ex.Message);
                    count = 0;
                }
                try
                {
                    command.Connection.Close();
                }
                catch
                {

                }
                return count;
            }
            else
            {
                // TYPE is quoted because it is a reserved word in Firebird.
                string sql = "select count(*) from "
                    + szType + "shares where \"TYPE\" = @type and IsActive = 'T' ; ";


                FbCommand command = new FbCommand(sql);
                command.Connection =
                    new FbConnection(
                            Configuration.ConnectionToDatabaseString);
                command.Parameters.AddWithValue("@type", ParameterValue(type));

                int count = 0;
                try
                {
                    command.CommandTimeout = ServiceSQL.CommandTimeOut;
                    command.Connection.Open();
                    count = int.Parse(command.ExecuteScalar().ToString(
                        ));

                }
                catch (Exception ex)
                {
                    Logs.WriteLog(LogMode.Error,
                                    "GetCountOfShares Error: " + ex.Message);
                    count = 0;
                }
                try
                {
                    command.Connection.Close();

                }
                catch
                {
                }
                return count;
            }
        }
        /// <summary>
        /// Counts active rows with the given extension, which is the lower-case form produced by
        /// getExtension. Returns 0 on error.
        /// </summary>
        static public int GetCountOfExtension(string name, SearchType Type)
        {
            string szType = "";
            if (Type == SearchType.FTP )
            {
                szType = "Ftp";

            }
            if (Configuration.SqlServerType == SQLServerType.MSSQL)
            {
                string sql = "select count(*) from " + szType + "shares ";

                sql +=
                    " where extension = @extension and IsActive = '1' ; ";


                SqlCommand command = new SqlCommand(sql);
                command.Connection = new System.Data.SqlClient.SqlConnection(Configuration.ConnectionToDatabaseString);
                // The extension is compared as given, with no lower-casing here. An argument such
                // as MP3 matches none of the rows written through getExtension.
                command.Parameters.AddWithValue("@extension", ParameterValue(name));

                int count = 0;

                try
                {
                    command.CommandTimeout = ServiceSQL.CommandTimeOut;
                    command.Connection.Open();
                    count = int.Parse(command.ExecuteScalar().ToString(
                        ));

                }
                catch (Exception ex)
                {
                    Logs.WriteLog(LogMode.Error,
                                    "GetCountOfExtension Error: " + ex.Message);
                    count = 0;
                }

                try
                {
                    command.Connection.Close();

                }
                catch
                {

                }
                return count;
            }
            else
            {
                string sql = "select count(*) from " + szType + "shares ";

                sql +=
                    " where extension = @extension and IsActive = 'T' ; ";


                FbCommand command = new FbCommand(sql);
                command.Connection =
                    new FbConnection(
                            Configuration.ConnectionToDatabaseString);
                command.Parameters.AddWithValue("@extension", ParameterValue(name));

                int count = 0;
                try
                {
                    command.CommandTimeout = ServiceSQL.CommandTimeOut;
                    command.Connection.Open();
                    count = int.Parse(command.ExecuteScalar().ToString(
                        ));

                }
                catch (Exception ex)
                {
                    Logs.WriteLog(LogMode.Error,
                                    "GetCountOfExtension Error: " + ex.Message);
                    count = 0;
                }
                try
                {
                    command.Connection.Close();

                }
                catch
                {
                }
                return count;
            }
        }
        /// <summary>
        /// Counts hosts that reported a non-zero SMB or FTP size.
        /// </summary>
        static public int GetCountOfHosts()
        {
            if (Configuration.SqlServerType == SQLServerType.MSSQL)
            {
                // Hosts whose two sizes are both zero or NULL are not counted; a NULL fails the
                // comparison just as zero does.
                string sql = " select count(*) from hostlist "
                + " where "
                + "  size > 0  or ftpsize > 0 ; ";

                SqlCommand command = new SqlCommand(sql);
                command.Connection = new System.Data.SqlClient.SqlConnection(Configuration.ConnectionToDatabaseString);

                int count = 0;

                try
                {
                    // No CommandTimeout is set in this branch, so the SQL Server count runs with
                    // the provider's default, unlike the Firebird count below.
                    command.Connection.Open();
                    count = int.Parse(command.ExecuteScalar().ToString(
                        ));

                }
                catch (Exception ex)
                {
                    Logs.WriteLog(LogMode.Error,
                                    "GetCountOfHosts Error: " + ex.Message);
                    count = 0;
                }
                try
                {
                    command.Connection.Close();
                }
                catch
                {

                }
                return count;
            }
            else
            {
                string sql = " select count(*) from hostlist "
                + "  where " + "\"SIZE\" > 0 or \"FTPSIZE\" > 0  ; ";


                FbCommand command = new FbCommand(sql);
                command.Connection =
                    new FbConnection(
                            Configuration.ConnectionToDatabaseString);
                int count = 0;
                try
                {

                    command.CommandTimeout = ServiceSQL.CommandTimeOut;
                    command.Connection.Open();
                    count = int.Parse(command.ExecuteScalar().ToString(
                        ));

                }
                catch (Exception ex)
                {
                    Logs.WriteLog(LogMode.Error,
                                    "GetCountOfHosts Error: " + ex.Message);
                    count = 0;
                }
                try
                {
                    command.Connection.Close();

                }
                catch
                {
                }
                return count;
            }
        }
        /// <summary>
        /// Sums the stored per-host sizes. On an empty table SUM yields NULL, parsing fails, and
        /// the result is 0 with a log entry.
        /// </summary>
        static public long GetSumSizeOfShares(SearchType Type)
        {
            string szType = "";
            if (Type == SearchType.FTP )
            {
                szType = "FTP";

            }
            if (Configuration.SqlServerType == SQLServerType.MSSQL)
            {
                // Example: FTP gives select sum(FTPsize) and SMB gives sum(size). SUM skips NULL
                // sizes, so hosts whose size was never set do not change the total.
                string sql = "select sum(" + szType + "size) from hostlist ; ";

                SqlCommand command = new SqlCommand(sql);
                command.Connection = new System.Data.SqlClient.SqlConnection(Configuration.ConnectionToDatabaseString);

                long count = 0;

                try
                {
                    command.CommandTimeout = ServiceSQL.CommandTimeOut;
                    command.Connection.Open();
                    count = long.Parse(command.ExecuteScalar().ToString(
                        ));

                }
                catch (Exception ex)
                {
                    Logs.WriteLog(LogMode.Error,
                                    "GetSumSizeOfShares Error: " + ex.Message);
                    count = 0;
                }
                try
                {
                    command.Connection.Close();

                }
                catch
                {

                }
                return count;
            }
            else
            {
                string sql = "select sum(\"" + szType + "SIZE\") from hostlist ;";


                FbCommand command = new FbCommand();
                command.Connection =
                    new FbConnection(
                            Configuration.ConnectionToDatabaseString);

                command.CommandText = sql;

                long count = 0;
                string res = "";
                try
                {
                    command.CommandTimeout = 900;
                    command.Connection.Open();
                    // res is declared outside the try so the log can show the raw text that failed
                    // to parse. That text is empty when the sum was NULL.
                    res = command.ExecuteScalar().ToString(  );
                    count = long.Parse(res);
                }
                catch (Exception ex)
                {
                    Logs.WriteLog(LogMode.Error,
                                    "GetSumSizeOfShares Error: " + ex.Message + " ; "
                                    + sql + " ; " + res);
                    count = 0;
                }
                try
                {
                    command.Connection.Close();

                }
                catch
                {
                }
                return count;
            }
        }


        #endregion

        #region FekkCrawler

        /// <summary>
        /// Picks hosts due for a share scan: active, allowed, not flagged as scanning, and with the
        /// last scan of this type older than the configured interval. Oldest first.
        /// </summary>
        static public DataTable GetHostsToSharesScan(SearchType Type)
        {

            string szType = "";



            int MinutePing = Configuration.SMBScanEvery ;
            if (Type == SearchType.FTP)
            {
                szType = "Ftp";
                MinutePing = Configuration.FTPScanEvery;
            }

            // The scan interval is configured in hours and converted to minutes here. For example,
            // 24 becomes 1440 minutes, which the Firebird branch then divides back to 1 day.
            MinutePing *= 60;


            if (Configuration.SqlServerType == SQLServerType.MSSQL)
            {
                // Example for SMB with SMBScanEvery 24: the condition becomes getdate() >
                // dateadd(minute,1440,LastTimeScan) and AllowScan = '1'. For FTP the columns
                // become AllowFtpScan and LastTimeFtpScan. A NULL last scan time never passes, so
                // this query does not select such a host.
                SqlDataAdapter dataAdapter = new SqlDataAdapter();
                dataAdapter.SelectCommand = new SqlCommand();
                dataAdapter.SelectCommand.Connection = new System.Data.SqlClient.SqlConnection(Configuration.ConnectionToDatabaseString);

                // SQL Server checks the AllowScan or AllowFtpScan flag for the type and returns up
                // to 20 hosts. The Firebird branch checks only AllowScan and returns up to 10.
                dataAdapter.SelectCommand.CommandText =
                        "SELECT top 20 * FROM " + hostTable + " WHERE IsScaning != '1' "
                         + "AND IsActive = '1' AND Allow" + szType + "Scan = '1' and "
                         + " getdate() > dateadd(minute," + MinutePing + ",LastTime" + szType + "Scan) "
                         + "order by LastTime" + szType + "Scan ";

                DataTable mem = new DataTable();
                try
                {
                    dataAdapter.Fill(mem);
                }
                catch (Exception ex)
                {
                    Logs.WriteLog(LogMode.Error,
                                    "GetHostsToSharesScan Error: " + ex.Message);
                }
                // Hosts are only listed here, not claimed. Two callers can receive the same row,
                // so each still has to win SetStartHostScanShares before scanning.
                return mem;
            }
            else
            {
                 FbDataAdapter dataAdapter = new FbDataAdapter();
                 dataAdapter.SelectCommand = new FbCommand();
                dataAdapter.SelectCommand.Connection =
                    new FbConnection(
                            Configuration.ConnectionToDatabaseString);
                dataAdapter.SelectCommand.CommandText =
                        "SELECT first 10 * FROM hostlist WHERE IsScaning != 'T' "
                         + "AND IsActive = 'T' AND AllowScan = 'T' and "
                         + "  current_timestamp > LastTime" + szType + "Scan + ( "
                           + MinutePing + " / 1440.0 ) order by LastTime" + szType
                           + "Scan  ; ";

                DataTable mem = new DataTable();
                try
                {
                    dataAdapter.Fill(mem);
                }
                catch (Exception ex)
                {
                    Logs.WriteLog(LogMode.Error,
                                    "GetHostsToSharesScan Error: " + ex.Message);
                }
                return mem;
            }
        }






        #endregion
        #region Netbios scan



        /// <summary>
        /// Updates the host row matching info.IP. Returns true only when at least one row matched;
        /// an unknown IP or an error returns false.
        /// </summary>
        static public bool UpdateHostInfo(HostInfo info)
        {
            // The debug line runs before the branch and records the IP and activity of every call,
            // including those that match no row.
            Logs.WriteLog(LogMode.Debug, "UpdateHostInfo: " + info.IP + "  " + info.IsActive);
            if (Configuration.SqlServerType == SQLServerType.MSSQL)
            {
                SqlCommand command = new SqlCommand();
                command.Connection = new System.Data.SqlClient.SqlConnection(Configuration.ConnectionToDatabaseString);

                string sql;

                // An active host also refreshes its names, MAC and last activity time. An inactive
                // one only has its flag cleared, so the last known details stay.
                if (info.IsActive)
                {
                    sql = "UPDATE " + hostTable + "  ";
                    sql += "SET ";
                    sql += " DNSName = @DnsName, ";
                    sql += " workgroup = @Workgroup, ";
                    sql += " username = @UserName, ";
                    sql += " IsActive = '1', ";
                    sql += " MAC = @MAC, ";
                    sql += " Comment = 'ok', ";
                    sql += " LastTimeActive = getdate() ";
                    // IP is the match key. NetBiosName is not changed by this update; it is
                    // written only when the row is inserted.
                    sql += "WHERE IP = @IP";
                    command.Parameters.AddWithValue("@DnsName", ParameterValue(info.DnsName));
                    command.Parameters.AddWithValue("@Workgroup", ParameterValue(info.Workgroup));
                    command.Parameters.AddWithValue("@UserName", ParameterValue(info.User));
                    command.Parameters.AddWithValue("@MAC", ParameterValue(info.MAC));
                }
                else
                {
                    sql = "UPDATE " + hostTable + "  ";
                    sql += "SET IsActive = '0'  ";
                    sql += "WHERE IP = @IP";
                }
                // @IP is added after the branch so both statements get it. The inactive statement
                // uses only this parameter.
                command.Parameters.AddWithValue("@IP", ParameterValue(info.IP));

                command.CommandText = sql;
                int res = 0;
                try
                {
                    command.Connection.Open();

                    res = command.ExecuteNonQuery();
                }
                catch (Exception ex)
                {
                    Logs.WriteLog(LogMode.Error,
                                    "UpdateHostInfo Error: " + ex.Message);
                    res = 0;
                }
                try
                {
                    command.Connection.Close();

                }
                catch
                {

                }

                // If several rows share the IP, all of them are updated and the result is still
                // true.
                if (res > 0)
                {
                    return true;
                }

                return false;
            }
            else
            {
                FbCommand command = new FbCommand();
                command.Connection =
                    new FbConnection(
                            Configuration.ConnectionToDatabaseString);

                string sql;
                // The parameters and the call run inside lock_update_netbios. This update
                // therefore cannot overlap a Firebird scan claim or finish in this process.
                lock (lock_update_netbios)
                {
                    if (info.IsActive)
                    {
                        sql = "UPDATE " + hostTable + "  ";
                        sql += "SET ";
                        sql += " DNSName = @DnsName, ";
                        sql += " workgroup = @Workgroup, ";
                        sql += " username = @UserName, ";
                        sql += " IsActive = 'T', ";
                        sql += " MAC = @MAC, ";
                        sql += " Comment = 'ok', ";
                        sql += " LastTimeActive = current_timestamp ";
                        sql += "WHERE IP = @IP ;";
                        command.Parameters.AddWithValue("@DnsName", ParameterValue(info.DnsName));
                        command.Parameters.AddWithValue("@Workgroup", ParameterValue(info.Workgroup));
                        command.Parameters.AddWithValue("@UserName", ParameterValue(info.User));
                        command.Parameters.AddWithValue("@MAC", ParameterValue(info.MAC));
                    }
                    else
                    {
                        sql = "UPDATE " + hostTable + "  ";
                        sql += "SET IsActive = 'F'  ";
                        sql += "WHERE IP = @IP ;";
                    }
                    command.Parameters.AddWithValue("@IP", ParameterValue(info.IP));

                    command.CommandText = sql;
                    int res = 0;

                    try
                    {
                        command.Connection.Open();

                        res = command.ExecuteNonQuery();
                    }
                    catch (Exception ex)
                    {
                        Logs.WriteLog(LogMode.Error,
                                        "UpdateHostInfo Error:" + sql + " " + ex.Message);
                        res = 0;

                    }
                    try
                    {
                        command.Connection.Close();

                    }
                    catch
                    {
                    }

                    if (res > 0)
                    {
                        return true;
                    }
                    return false;
                }
            }
        }

        /// <summary>
        /// Adds a new active host with its scanning flag cleared and scanning allowed. An inactive
        /// host is never inserted, and the call returns false.
        /// </summary>
        static public bool InsertHostInfo(HostInfo info)
        {

            if (Configuration.SqlServerType == SQLServerType.MSSQL)
            {
                SqlCommand command = new SqlCommand();
                command.Connection = new System.Data.SqlClient.SqlConnection(Configuration.ConnectionToDatabaseString);

                string sql;

                if (info.IsActive)
                {
                    sql = "INSERT INTO " + hostTable + "  ";
                    // IsScaning is written as '0', so the new host can be claimed, and AllowScan
                    // as '1'. AllowFtpScan, the sizes and the scan times are not in the column
                    // list, so they take whatever the table gives them.
                    sql += "( IP, NetBiosName, DNSName, workgroup, username, MAC, AddedTime, IsActive, LastTimeActive, Comment,IsScaning,AllowScan)  ";
                    sql += "  VALUES  (";
                    sql += "@IP, ";
                    sql += "@NetBiosName, ";
                    sql += "@DnsName, ";
                    sql += "@Workgroup, ";
                    sql += "@UserName, ";
                    sql += "@MAC, ";
                    // AddedTime and LastTimeActive both get the insert time, so DeleteOldHost
                    // measures its age limit from the same starting point for both.
                    sql += " getdate(), ";
                    sql += "'1', ";
                    sql += " getdate(), ";
                    sql += "'ok',";
                    sql += "'0',";
                    sql += "'1'";
                    sql += ")";
                    command.Parameters.AddWithValue("@IP", ParameterValue(info.IP));
                    command.Parameters.AddWithValue("@NetBiosName", ParameterValue(info.NetBiosName));
                    command.Parameters.AddWithValue("@DnsName", ParameterValue(info.DnsName));
                    command.Parameters.AddWithValue("@Workgroup", ParameterValue(info.Workgroup));
                    command.Parameters.AddWithValue("@UserName", ParameterValue(info.User));
                    command.Parameters.AddWithValue("@MAC", ParameterValue(info.MAC));

                    command.CommandText = sql;
                    bool res = false;
                    try
                    {
                        command.Connection.Open();

                        command.ExecuteNonQuery();

                        res = true;


                    }
                    catch (Exception ex)
                    {
                        Logs.WriteLog(LogMode.Error,
                                        "InsertHostInfo Error: " + ex.Message);
                        res = false;
                    }
                    try
                    {
                        command.Connection.Close();

                    }
                    catch
                    {

                    }
                    // Success means only that ExecuteNonQuery did not throw; the row count is not
                    // checked.
                    return res;
                }

            }
            else
            {
                FbCommand command = new FbCommand();
                command.Connection =
                    new FbConnection(
                            Configuration.ConnectionToDatabaseString);


                string sql;

                // The insert has its own lock, so it can run while a Firebird host update holds
                // lock_update_netbios.
                lock (lock_save_netbios)
                {
                    if (info.IsActive)
                    {
                        sql = "INSERT INTO " + hostTable + "  ";
                        sql += "( IP, NetBiosName, DNSName, workgroup, username, MAC, AddedTime, IsActive, LastTimeActive, Comment,IsScaning,AllowScan)  ";
                        sql += "  VALUES  (";
                        sql += "@IP, ";
                        sql += "@NetBiosName, ";
                        sql += "@DnsName, ";
                        sql += "@Workgroup, ";
                        sql += "@UserName, ";
                        sql += "@MAC, ";
                        sql += " current_timestamp , ";
                        sql += "'T', ";
                        sql += " current_timestamp , ";
                        sql += "'ok',";
                        sql += "'F',";
                        sql += "'T'";
                        sql += ") ;";
                        command.Parameters.AddWithValue("@IP", ParameterValue(info.IP));
                        command.Parameters.AddWithValue("@NetBiosName", ParameterValue(info.NetBiosName));
                        command.Parameters.AddWithValue("@DnsName", ParameterValue(info.DnsName));
                        command.Parameters.AddWithValue("@Workgroup", ParameterValue(info.Workgroup));
                        command.Parameters.AddWithValue("@UserName", ParameterValue(info.User));
                        command.Parameters.AddWithValue("@MAC", ParameterValue(info.MAC));

                        command.CommandText = sql;
                        bool res = false;

                        try
                        {
                            command.Connection.Open();

                            command.ExecuteNonQuery();

                            res = true;


                        }
                        catch (Exception ex)
                        {
                            Logs.WriteLog(LogMode.Error,
                                            "InsertHostInfo Error:" + sql + " " + ex.Message);
                            res = false;
                        }
                        try
                        {
                            command.Connection.Close();

                        }
                        catch
                        {

                        }
                        return res;
                    }
                }
            }
            // Reached only when info.IsActive is false, on either database. In that case nothing
            // is sent.
            return false;
        }






        /// <summary>
        /// Records one ping round. Responding hosts get IsActive set, and both the active and ping
        /// times updated. Silent hosts get IsActive cleared and only the ping time updated.
        /// PingInfo.Name is matched against the IP column.
        /// </summary>
        static public bool UpdatePingInfo(ArrayList list)
        {
            PingInfo res;

            int i;

            if (Configuration.SqlServerType == SQLServerType.MSSQL)
            {


                i = 0;

                // Responding hosts go into one statement and silent hosts into another, each as an
                // IN list. Unlike Firebird, this branch does not split the lists, so the statement
                // grows with the size of the ping round.
                string sql1 = "UPDATE hostlist SET IsActive = '1', LastTimeActive = getdate(), LastTimePing = getdate() WHERE IP in (";
                string sql0 = "UPDATE hostlist SET IsActive = '0' , LastTimePing = getdate() WHERE IP in (";
                bool upd1 = false, upd0 = false;
                for (; i < list.Count; i++)
                {
                    // Each element must be a PingInfo. Any other object makes the cast throw, and
                    // this loop is outside any try, so the exception leaves the method.
                    res = (PingInfo)list[i];

                    if (res.IsActive)
                    {
                        // Example: A active, B silent and C active give sql1 ending IN ('A','C',
                        // and sql0 ending IN ('B', before the trailing commas are removed below.
                        sql1 = sql1 + "'" + EscapeSQLValue(res.Name) + "',";
                        upd1 = true;
                    }
                    else
                    {
                        sql0 = sql0 + "'" + EscapeSQLValue(res.Name) + "',";
                        upd0 = true;
                    }

                }

                string sql = "";


                if (upd1)
                {
                    // Drops the comma after the last entry before closing the IN list.
                    sql1 = sql1.Substring(0, sql1.Length - 1);
                    sql1 += ") ;";
                    sql = sql1;
                }
                if (upd0)
                {
                    sql0 = sql0.Substring(0, sql0.Length - 1);
                    sql0 += ") ;";
                    // Both updates go in one batch. When only the inactive list exists, the batch
                    // starts with a newline, which SQL Server accepts.
                    sql = sql + "\n" + sql0;
                }

                // sql stays empty only for an empty list. Then nothing runs and the method still
                // returns true.
                if (sql != "")
                {
                    SqlCommand command = new SqlCommand();
                    command.Connection = new System.Data.SqlClient.SqlConnection(Configuration.ConnectionToDatabaseString);

                    command.CommandText = sql;
                    try
                    {
                        command.Connection.Open();

                        command.ExecuteNonQuery();
                    }
                    catch (Exception ex)
                    {
                        Logs.WriteLog(LogMode.Error,
                                        "UpdatePingInfo Error: " + ex.Message);
                        // The connection is closed here because the method returns before the
                        // common close below.
                        command.Connection.Close();

                        return false;
                    }
                    try
                    {
                        command.Connection.Close();
                    }
                    catch
                    {

                    }
                }
                System.Threading.Thread.Sleep(3);
                return true;
            }
            else
            {
                // Firebird sends the names in chunks of at most 15 per statement. The counter
                // breaks once it passes 14, and the active and inactive hosts each get their own
                // pass over the whole list.
                i = 0;
                // Example: 20 responding hosts give two statements, the first with 15 names and
                // the second with 5. i also moves past silent hosts without counting them, so one
                // chunk can span more than 15 list entries.
                while (i < list.Count)
                {
                    string sql1 = "UPDATE hostlist SET IsActive = 'T', LastTimeActive = current_timestamp , LastTimePing = current_timestamp  WHERE IP in (";
                    int count1 = 0;
                    while (true)
                    {
                        if (i >= list.Count)
                        {
                            break;
                        }
                        res = (PingInfo)list[i];


                        if (res.IsActive)
                        {
                            sql1 = sql1 + "'" + EscapeSQLValue(res.Name) + "',";
                            count1++;
                        }
                        i++;
                        if (count1 > 14)
                        {
                            break;
                        }
                    }
                    // No more matching hosts are left in the rest of the list, so this pass ends.
                    if (count1 == 0)
                    {
                        break;
                    }
                    sql1 = sql1.Substring(0, sql1.Length - 1);
                    sql1 += ") ;";


                    FbCommand command = new FbCommand();
                    command.Connection =
                        new FbConnection(
                                Configuration.ConnectionToDatabaseString);
                    command.CommandText = sql1;
                    try
                    {
                        command.Connection.Open();

                        command.ExecuteNonQuery();

                    }
                    catch (Exception ex)
                    {
                        Logs.WriteLog(LogMode.Error,
                                        "UpdatePingInfo Error: " + ex.Message);
                    }
                    try
                    {
                        command.Connection.Close();

                    }
                    catch
                    {

                    }

                    System.Threading.Thread.Sleep(3);
                }

                // i is reset so the silent-host pass reads the list from the start again.
                i = 0;

                while (i < list.Count)
                {
                    string sql0 = "UPDATE hostlist SET IsActive = 'F' , LastTimePing = current_timestamp   WHERE IP in (";
                    int count0 = 0;
                    while (true)
                    {
                        if (i >= list.Count)
                        {
                            break;
                        }
                        res = (PingInfo)list[i];


                        if (!res.IsActive)
                        {
                            sql0 = sql0 + "'" + EscapeSQLValue(res.Name) + "',";
                            count0++;
                        }
                        i++;
                        if (count0 > 14)
                        {
                            break;
                        }
                    }
                    if (count0 == 0)
                    {
                        break;
                    }
                    sql0 = sql0.Substring(0, sql0.Length - 1);
                    sql0 += ") ;";


                    FbCommand command = new FbCommand();
                    command.Connection =
                        new FbConnection(
                                Configuration.ConnectionToDatabaseString);
                    command.CommandText = sql0;
                    try
                    {
                        command.Connection.Open();

                        command.ExecuteNonQuery();

                    }
                    catch (Exception ex)
                    {
                        Logs.WriteLog(LogMode.Error,
                                        "UpdatePingInfo Error: " + ex.Message);
                    }
                    try
                    {
                        command.Connection.Close();

                    }
                    catch
                    {

                    }

                    System.Threading.Thread.Sleep(3);
                }


                // On Firebird a failed chunk is logged and the remaining chunks still run. The
                // method returns true even when some updates failed, unlike the SQL Server branch.
                return true;
            }

        }



        #endregion

        /// <summary>
        /// Sends MP3 tags in batches through the add-MP3 procedure. Each field is a "/"-terminated
        /// list aligned by position, and NameID links each tag to the file row returned by
        /// SaveSQLFiles. Always returns true; errors in a batch are only logged.
        /// </summary>
        static public bool SaveMp3s(
            Mp3Tegs tegs,
            int PathID, int HostID)
        {
            if (tegs.Count == 0)
            {
                return true;
            }

            // start advances only after a tag has been appended. A tag that does not fit becomes
            // the first tag of the next batch.
            int start = 0;


            string names;
            string sizes;
            string nameids;
            string artists;
            string titles;
            string alboms;
            string yeas;
            string genres;

            while (start < tegs.Count)
            {
                names = "";
                sizes = "";
                nameids = "";
                artists = "";
                titles = "";
                alboms = "";
                yeas = "";
                genres = "";

                ID3v1 mp3;

                do
                {
                    mp3 = tegs.Get(start);

                    // An entry is left for the next batch if adding it would bring any of the
                    // lists to 4000 characters.
                    if (names.Length + mp3.FileName.Length >= 4000)
                        break;

                    if (sizes.Length + mp3.FileSize.ToString().Length >= 4000)
                        break;

                    // Each check compares a list's current length plus the new value against 4000
                    // before anything is appended, so one list reaching the limit ends the batch
                    // for all eight.
                    if (nameids.Length + mp3.NameID.ToString().Length >= 4000
                        || artists.Length + mp3.Id3Artist.Length >= 4000
                        || titles.Length + mp3.Id3Title.Length >= 4000
                        || alboms.Length + mp3.Id3Album.Length >= 4000
                        || yeas.Length + mp3.Id3Year.Length >= 4000)
                        break;

                    if (genres.Length + mp3.Id3Genre.ToString().Length >= 4000)
                        break;


                    names += mp3.FileName + "/";
                    sizes += mp3.FileSize.ToString() + "/";

                    // NameID is whatever SaveSQLFiles wrote into the tag. If no id was assigned to
                    // it, it keeps its earlier value.
                    nameids += mp3.NameID + "/";
                    artists += mp3.Id3Artist + "/";
                    titles += mp3.Id3Title + "/";
                    alboms += mp3.Id3Album + "/";
                    // Example: two tags with titles One and Two and years 1999 and 2001 give
                    // titles One/Two/ and yeas 1999/2001/, one slot per tag in every list.
                    yeas += mp3.Id3Year.ToString() + "/";

                    genres += mp3.Id3Genre + "/";

                    start++;
                }
                while (start < tegs.Count);



                if (Configuration.SqlServerType == SQLServerType.MSSQL)
                {
                    SqlCommand command = new System.Data.SqlClient.SqlCommand();
                    command.CommandText = "AddMp3Files";
                    command.CommandType = System.Data.CommandType.StoredProcedure;
                    command.Connection = new System.Data.SqlClient.SqlConnection(Configuration.ConnectionToDatabaseString);
                    command.Parameters.AddWithValue("@Names", names);
                    command.Parameters.AddWithValue("@Sizes", sizes);
                    command.Parameters.AddWithValue("@NameIDs", nameids);
                    command.Parameters.AddWithValue("@Artists", artists);
                    command.Parameters.AddWithValue("@Titles", titles);
                    command.Parameters.AddWithValue("@Alboms", alboms);
                    command.Parameters.AddWithValue("@Yeas", yeas);
                    command.Parameters.AddWithValue("@Genres", genres);
                    command.Parameters.AddWithValue("@PathID", PathID);
                    command.Parameters.AddWithValue("@HostID", HostID);


                    try
                    {
                        command.CommandTimeout = ServiceSQL.CommandTimeOut;
                        command.Connection.Open();
                        command.ExecuteNonQuery();

                    }
                    catch (Exception ex)
                    {

                        Logs.WriteLog(LogMode.Error, "SaveMp3s Error: " + ex.Message);
                    }
                    try
                    {
                        command.Connection.Close();

                    }
                    catch
                    {

                    }
                }
                else
                {
                    // Unlike the file and folder saves, the Firebird tag save builds its command
                    // inside lock_save as well as running it there. The parameter names are the
                    // same as on SQL Server.
                    lock (lock_save)
                    {
                        FbCommand command = new FbCommand();
                        command.CommandText = "ADDMP3FILES";
                        command.CommandType = System.Data.CommandType.StoredProcedure;
                        command.Connection =
                            new FbConnection(
                                    Configuration.ConnectionToDatabaseString);
                        command.Parameters.AddWithValue("@Names", names);
                        command.Parameters.AddWithValue("@Sizes", sizes);
                        command.Parameters.AddWithValue("@NameIDs", nameids);
                        command.Parameters.AddWithValue("@Artists", artists);
                        command.Parameters.AddWithValue("@Titles", titles);
                        command.Parameters.AddWithValue("@Alboms", alboms);
                        command.Parameters.AddWithValue("@Yeas", yeas);
                        command.Parameters.AddWithValue("@Genres", genres);
                        command.Parameters.AddWithValue("@PathID", PathID);
                        command.Parameters.AddWithValue("@HostID", HostID);

                        try
                        {
                            command.CommandTimeout = ServiceSQL.CommandTimeOut;
                            command.Connection.Open();
                            command.ExecuteNonQuery();

                        }
                        catch (Exception ex)
                        {
                            Logs.WriteLog(LogMode.Error, "SaveMp3s Error: " + ex.Message 
                                + "\n\r" + names + "; "  
                                + sizes  + "; "
                                + nameids  + "; "
                                + artists  + "; "
                                + titles  + "; "
                                + alboms  + "; "
                                + yeas   + "; "      
                                + genres  + "; "
                                + PathID  + "; "
                                + HostID  + "; ") ;
                        }
                        try
                        {
                            command.Connection.Close();

                        }
                        catch
                        {

                        }
                    }
                }

                System.Threading.Thread.Sleep(5);
            }

            return true;

        }



        #region buld full text index
        /// <summary>
        /// Adds words from new name rows to the word index. A name is lower-cased, split on the
        /// punctuation below, and only words of 2 to 20 characters are kept.
        /// </summary>
        static public void UpdateFullTextCatalog()
        {
            // The apostrophe is one of the separators, so no kept word contains a quote, which
            // lets the SQL Server script put the word list inside a '...' literal. Consecutive
            // separators give empty strings that the length filter drops: "a - b" splits into a,
            // two empty strings and b, and none of them is kept.
            char[] symbols = { ',', '.', ';', '[', ']', '(', ')', '\'', ' ',
                                  '-', '&', '=', '%', '+', '@', '!', '_' };

            string name;

            // LastFullTextID is the first sharesname id not yet indexed. It is read once here and
            // written back only at the end.
            int LastID = Configuration.LastFullTextID;
            int TmpID = LastID;
            DataTable sourceData = getFullTextLostRows(ref   LastID);

            // getFullTextLostRows moves LastID past the last id read. An unchanged value means
            // nothing was read, whether the read returned no rows or failed.
            if (TmpID == LastID)
            {
                return;
            }

            // The saved position is advanced only at the very end, after every row was indexed
            // without an error, so a failed run reads the same rows again.
            if (sourceData.Rows.Count <= 0)
            {
                return;
            }


            int id = 0;
            bool error = false;
            if (Configuration.SqlServerType == SQLServerType.MSSQL)
            {
                // SQL Server keeps one connection open for the whole run and sends each group of
                // scripts on it. Firebird opens and closes its connection for every name.
                SqlConnection connection =
                    new SqlConnection(Configuration.ConnectionToDatabaseString);



                try
                {
                    connection.Open();

                }
                catch (Exception ex)
                {

                    Logs.WriteLog(LogMode.Error,
                                    "UpdateFullTextCatalog Error: " + ex.Message);
                    return;
                }


                if (connection.State != ConnectionState.Open)
                {
                    Logs.WriteLog(LogMode.Error,
                                    "UpdateFullTextCatalog Error: Can't connect to sql server");
                    return;
                }

                try
                {
                    int idx = -1;

                    // SQL Server groups the scripts of up to 5 names that produced words into one
                    // command. idx starts at -1 because it is incremented before each read.
                    while (idx < sourceData.Rows.Count)
                    {
                        string sql = null;

                        int i = 0;

                        while (i < 5)
                        {
                            idx++;
                            if (idx >= sourceData.Rows.Count)
                            {
                                break;
                            }

                            name = (string)sourceData.Rows[idx]["Name"];

                            name = name.ToLower();


                            string[] words = name.Split(symbols);

                            if (words.Length != 0)
                            {
                                // ID is unboxed directly, so the column must hold an int. A
                                // different type throws, and the catch below logs it and stops the
                                // run.
                                id = (int)sourceData.Rows[idx]["ID"];


                                bool createdRequest = false;

                                sql = generateFullTextRequest(id,
                                                              words, sql, ref createdRequest);
                                // A name whose words are all too short or too long produces no
                                // block and does not count toward the five, so one group may read
                                // more than five rows.
                                if (createdRequest)
                                {
                                    i++;
                                }
                            }
                        }

                        // The script can be empty when none of the names in a group had a usable
                        // word.
                        if (sql != null && sql != "")
                        {
                            SqlCommand command = new SqlCommand(sql);
                            command.Connection = connection;
                            // Each group goes as one batch, so the declare line emitted for its
                            // first block is visible to every block after it.
                            command.ExecuteNonQuery();
                            System.Threading.Thread.Sleep(10);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logs.WriteLog(LogMode.Error,
                                    "UpdateFullTextCatalog Error: " + ex.Message);
                    // A failed group stops the run with LastFullTextID unchanged. Groups already
                    // executed stay in the database and run again next time, which the link-exists
                    // check in each block tolerates.
                    error = true;
                }

                try
                {
                    connection.Close();

                }
                catch
                {
                }
                if (error)
                {
                    return;
                }
            }
            else
            {
                FbCommand command = new FbCommand();
                command.CommandText = "ADDFULLTEXTWORDS";
                command.CommandType = System.Data.CommandType.StoredProcedure;
                command.Parameters.Add("@PNAMES", FbDbType.VarChar);
                command.Parameters.Add("@PNAMEID", FbDbType.Integer);
                command.Connection =
                    new FbConnection(
                            Configuration.ConnectionToDatabaseString);
                // One procedure call per name. It passes the same backslash-terminated word list
                // the SQL Server script would build, together with the name id.
                for (int idx = 0; idx < sourceData.Rows.Count; idx++)
                {
                    name = (string)sourceData.Rows[idx]["Name"];

                    name = name.ToLower();

                    string[] words = name.Split(symbols);

                    if (words.Length != 0)
                    {

                        id = (int)sourceData.Rows[idx]["ID"];

                        string szWords = "";
                        int length = 0;
                        for (int i = 0; i < words.Length; i++)
                        {
                            length = words[i].Length;
                            // Words are joined with a trailing backslash. For example, "my
                            // song.mp3" gives "my\song\mp3\".
                            if (length <= 20 && length >= 2)
                            {
                                szWords += words[i] + "\\";
                            }
                        }

                        if (szWords != "")
                        {
                            command.Parameters["@PNAMES"].Value = szWords;
                            command.Parameters["@PNAMEID"].Value = id;

                            try
                            {
                                command.Connection.Open();
                                command.ExecuteNonQuery();

                            }
                            catch (Exception ex)
                            {


                                Logs.WriteLog(LogMode.Error,
                                                "UpdateFullTextCatalog Error: " + ex.Message);
                                error = true;
                            }
                            try
                            {
                                command.Connection.Close();

                            }
                            catch
                            {

                            }
                            // The first failed call ends the method without saving the position,
                            // so the whole set of up to 2000 rows is read again next time.
                            if (error)
                            {
                                return;
                            }

                            System.Threading.Thread.Sleep(10);
                        }

                    }
                }
            }

            // Example: rows with ids 100 to 2099 were read, so LastID is 2100 and the next run
            // starts there.
            Configuration.LastFullTextID = LastID;
        }

        /// <summary>
        /// Reads up to 2000 name rows with id ≥ LastID, ordered by id, and moves LastID past the
        /// last id read; a read error leaves LastID unchanged.
        /// </summary>
        static DataTable getFullTextLostRows(ref int LastID)
        {
            DataTable res = new DataTable();

            if (Configuration.SqlServerType == SQLServerType.MSSQL)
            {
                SqlCommand cmd = new SqlCommand();
                cmd.Connection = new SqlConnection(Configuration.ConnectionToDatabaseString);
                // Ids at or above LastID, oldest first, at most 2000 per run; a larger backlog is
                // worked off over several calls.
                cmd.CommandText = @" select top 2000 * from sharesname where id >= "
                                  + LastID + " order by id ; ";


                SqlDataAdapter da = new SqlDataAdapter(cmd);
                try
                {
                    da.Fill(res);
                    // LastID becomes one more than the last id read, so the ids need not be
                    // contiguous: ids 5, 9 and 12 move LastID to 13.
                    if (res.Rows.Count > 0) LastID = (int)res.Rows[res.Rows.Count - 1]["ID"] + 1;
                }
                catch (Exception ex)
                {

                    Logs.WriteLog(LogMode.Error, "getFullTextLostRows error" + ex.Message);
                }
            }
            else
            {
                FbCommand cmd = new FbCommand();
                cmd.Connection =
                    new FbConnection(
                            Configuration.ConnectionToDatabaseString);
                cmd.CommandText = @" select first 2000 * from sharesname where id >= "
                                  + LastID + " order by id ; ";


                FbDataAdapter da = new FbDataAdapter(cmd);
                try
                {
                    da.Fill(res);
                    if (res.Rows.Count > 0) LastID = (int)res.Rows[res.Rows.Count - 1]["ID"] + 1;
                }
                catch (Exception ex)
                {

                    Logs.WriteLog(LogMode.Error, "getFullTextLostRows error" + ex.Message);
                }
            }

            return res;
        }

        /// <summary>
        /// Appends to str a T-SQL block that links each kept word of one name to its id, and sets
        /// added to true when it does. The declare line is emitted once, at the start of a batch,
        /// because T-SQL variables may be declared only once per batch. On Firebird it returns str
        /// unchanged.
        /// </summary>
        static string generateFullTextRequest(
              int id, string[] words, string str
              , ref bool added)
        {
            if (Configuration.SqlServerType == SQLServerType.MSSQL)
            {
                string szWords = "";

                int length = 0;

                // The same 2 to 20 character rule as the Firebird branch of UpdateFullTextCatalog,
                // so both databases index the same words.
                for (int i = 0; i < words.Length; i++)
                {
                    length = words[i].Length;
                    if (length <= 20 && length >= 2 )
                    {
                        szWords += words[i] + "\\";
                    }
                }

                if (szWords == "")
                {
                    return str;
                }


                if (str == null || str == "")
                {
                    // @word is 25 characters wide, which fits the 20-character word limit. @words
                    // is 255 characters, so a longer word list is cut off.
                    str = "declare @word_id int, @st int , @en int, @words nvarchar(255), @word nvarchar(25) ; \n";
                }

                str += "\n set @st = 1 ; \n";
                str += "set @en = 1 ; \n";
                // Example: words my and song give @words = my\song\. With @st 1 and @en 1 the
                // first pass only finds the separator at 3. The next pass takes substring(1, 2) =
                // my and sets @st to 4. charindex then finds 8, giving song and @st 9. The last
                // charindex returns 0 and the loop ends.
                str += "set @words = '" + szWords + "' ; \n";
                // The loop walks the backslash-separated list. @en starts at 1 so the first pass
                // only finds the first separator. Each later pass takes the text between @st and
                // @en, then moves @st past the separator. The trailing backslash makes sure the
                // last word is read before charindex returns 0.
                str += "while(@en != 0) begin \n";
                str += "    if (@en != 1 ) begin \n ";
                str += "        set @word = substring( @words, @st, @en - @st ) ; \n";
                str += "  set @word_id = 0 ; \n";
                // @word_id is reset to 0 first, because a SELECT that finds no row leaves the
                // variable unchanged.
                str += "  select @word_id = word_id  from List_words where word = @word ;\n";
                str += "  if (@word_id = 0)\n";
                str += "  begin \n";
                str += "\tinsert into list_words (word) values (@word) ; \n";
                // @@identity returns the last identity value created on this connection. Here that
                // is the id of the word just inserted into list_words.
                str += "\tset @word_id = @@identity ; \n";
                str += "  end; \n";

                // The link is inserted only when it does not exist yet, so a word repeated in one
                // name is linked once.
                str += "  if ((select count(*) from list_accordance where document_id = "
                    + id + " and word_id = @word_id ) = 0) begin \n";
                str += "    insert into list_accordance (document_id, word_id) values (" +
                     id + ", @word_id) ; \n";
                str += "  end ;\n";

                str += " \t\t\tset @st = @en + 1; \n";
                str += "     end \n";
                str += "     set @en = charindex('\\', @words , @st ) ; \n";
                str += " end \n";
                // added is only ever set to true here, never reset. The caller therefore passes a
                // fresh false for each name and counts the names that produced a block.
                added = true;
            }
            return str;
        }

        #endregion

        #region clear database
        /// <summary>
        /// Runs a log backup with no_log on SQL Server. On Firebird it does nothing and returns
        /// true.
        /// </summary>
        static public bool ShrinkDatabaseLog()
        {
            bool ok = true;
            if (Configuration.SqlServerType == SQLServerType.MSSQL)
            {
                // DatabaseName is wrapped in brackets as an identifier. with no_log discards the
                // inactive part of the transaction log without writing a backup.
                String sql =
                 "BACKUP LOG [" + Configuration.DatabaseName + "] " +
                         "with no_log ;";


                SqlCommand command = new SqlCommand();
                command.Connection =
                    new System.Data.SqlClient.SqlConnection(Configuration.ConnectionToDatabaseString);
                command.CommandText = sql;


                try
                {
                    command.Connection.Open();

                    command.ExecuteNonQuery();
                    ok = true;
                }
                catch (Exception ex)
                {
                    Logs.WriteLog(LogMode.Error,
                                    "Error ShrinkDatabaseLog: " + ex.Message);
                    ok = false;
                }
                try
                {
                    command.Connection.Close();
                }
                catch
                {

                }
            }
            return ok;
        }
        #endregion

    }
}
