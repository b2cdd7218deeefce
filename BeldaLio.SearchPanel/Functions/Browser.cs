/*
 * Reads the host and share catalog for the browse pages and returns each result as a DataTable
 * filled by a data adapter. Every method builds the same query twice. One version is for SQL
 * Server, used when Configure.SqlServerType is MSSQL. The other is for Firebird, used for any
 * other value. The two texts must be changed together. Host lists are keyed by the first letter of
 * dnsname: GetLetters lists the letters, and GetByLetter and GetListByHostID list hosts.
 * GetSharesByHostID, GetFolderByID and GetPaths then walk one host's share tree by path id. Each
 * call builds its own connection from Configure.ConnectionString, and the adapter opens and closes
 * it during Fill.
 */
using System;
using System.Data;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;

using System.Data.SqlClient;
using FirebirdSql.Data.FirebirdClient;

namespace BeldaLio.SearchPanel.Functions
{
    /// <summary>
    /// Holds only static query methods and no state, so calls need no instance and can come in any
    /// order.
    /// </summary>
    public class Browser
    {
        /// <summary>
        /// Returns one row per distinct uppercased first character of dnsname, in a column named
        /// Letters sorted ascending; for hosts alpha, Atlas and beta the result is A, B.
        /// </summary>
        public static DataTable GetLetters()
        {
            DataTable dataTable = new DataTable();
            // When Configure reports no connection, the caller gets an empty table with no columns
            // instead of an exception.
            if (!Configure.IsConnection)
            {
                return dataTable;
            }
            // Any server type other than MSSQL, including MySQL and Embedded, takes the Firebird
            // branch below.
            if (Configure.SqlServerType == SQLServerType.MSSQL)
            {
                SqlDataAdapter dataAdapter = new SqlDataAdapter();
                dataAdapter.SelectCommand = new SqlCommand();
                dataAdapter.SelectCommand.Connection = new SqlConnection(Configure.ConnectionString);

                // Hosts with zero in both size and ftpsize are left out, so a letter appears only
                // when some host under it has content.
                string cmd = " select distinct upper( substring(dnsname,1,1) ) as Letters from "
                            + " hostlist where "
                            + " size > 0 or ftpsize > 0 order by Letters "
                            + " ";

                dataAdapter.SelectCommand.CommandText = cmd;
                // The connection is still closed here, so Fill opens it for the query and closes
                // it again.
                dataAdapter.Fill(dataTable);
            }
            else
            {
                FbDataAdapter dataAdapter = new FbDataAdapter();
                dataAdapter.SelectCommand = new FbCommand();
                dataAdapter.SelectCommand.Connection = new FbConnection(Configure.ConnectionString);
                // Firebird spells the first-character extraction as substring from 1 for 1 and
                // writes SIZE as a quoted identifier; otherwise the query matches the SQL Server
                // text.
                string cmd = "select distinct upper( substring( dnsName from 1 for 1 ) ) as Letters from hostlist  ";
                cmd += " where  \"SIZE\" > 0 or ftpsize > 0  order by Letters  ; ";

                dataAdapter.SelectCommand.CommandText = cmd;
                dataAdapter.Fill(dataTable);
            }

            return dataTable;
        }

        /// <summary>
        /// Lists every host whose dnsname starts with the same letter as host hid. A host is tagged
        /// smb when size &gt; 0 and ftp when ftpsize &gt; 0, so a host with both appears twice,
        /// once per tag, and UNION drops exact duplicate rows. An id that matches no host leaves
        /// the letter null, no row compares equal to it, and the table comes back with columns but
        /// no rows.
        /// </summary>
        public static DataTable GetListByHostID(string hid)
        {
            DataTable dataTable = new DataTable();
            if (!Configure.IsConnection)
            {
                return dataTable;
            }

            if (Configure.SqlServerType == SQLServerType.MSSQL)
            {
                SqlDataAdapter dataAdapter = new SqlDataAdapter();
                dataAdapter.SelectCommand = new SqlCommand();
                dataAdapter.SelectCommand.Connection = new SqlConnection(Configure.ConnectionString);

                // The batch first stores the host's dnsname in @name, then overwrites it with its
                // uppercased first character, so both halves of the union compare against that
                // single letter.
                string cmd = "declare @name nvarchar(max);\n";
                cmd += " select @name=dnsname from HostList where id = @hid;\n" ;
                cmd += "set @name = upper( substring(@name,1,1) ) ;\n";
                cmd += "select id , dnsname , netbiosname  , 'smb' as SearchType  from "
                    + " HostList where upper( substring(dnsname,1,1) ) = @name "
                    + " and size > 0  \n";
                cmd += " union \n";
                cmd += "select id , dnsname , netbiosname , 'ftp' as SearchType  from "
                    + " HostList where upper( substring(dnsname,1,1) ) = @name " 
                    + " and ftpsize > 0  \n";

                dataAdapter.SelectCommand.CommandText = cmd;
                // hid goes in as a parameter value typed as a string, not as part of the command
                // text.
                dataAdapter.SelectCommand.Parameters.AddWithValue("@hid", hid);
                dataAdapter.Fill(dataTable);
            }
            else
            {
                FbDataAdapter dataAdapter = new FbDataAdapter();
                dataAdapter.SelectCommand = new FbCommand();
                dataAdapter.SelectCommand.Connection = new FbConnection(Configure.ConnectionString);
                string cmd = "";
                // Without batch variables, each half of the Firebird union repeats the subquery
                // that reads the dnsname of @hid and takes its first letter.
                cmd += "select id , dnsname , netbiosname  , 'smb' as SearchType  from "
                    + " HostList where "
                    + " upper( substring( dnsName from 1 for 1) ) " 
                    + " = upper( substring( ( select dnsName from hostlist where id = @hid ) from 1 for 1 ) ) ";
                cmd += " and \"SIZE\" > 0 \n";

                cmd += " union \n";
                cmd += "select id , dnsname , netbiosname  , 'ftp' as SearchType  from "
                    + " HostList where "
                    + " upper( substring( dnsName from 1 for 1) ) "
                    + " = upper( substring( ( select dnsName from hostlist where id = @hid ) from 1 for 1 ) ) ";
                cmd += " and \"FTPSIZE\" > 0 ; ";
                    

                dataAdapter.SelectCommand.CommandText = cmd;
                dataAdapter.SelectCommand.Parameters.AddWithValue("@hid", hid);
                dataAdapter.Fill(dataTable);
            }
            return dataTable;
        }

        /// <summary>
        /// Returns the hosts whose dnsname starts with letter, in the same id, dnsname,
        /// netbiosname, SearchType shape as GetListByHostID. letter is uppercased first because the
        /// SQL compares it with the uppercased first character, so a and A give the same rows. A
        /// string longer than one character never equals a single character and yields no rows. A
        /// null letter throws at ToUpper.
        /// </summary>
        public static DataTable GetByLetter(string letter)
        {
            letter = letter.ToUpper();
            DataTable dataTable = new DataTable();
            if (Configure.SqlServerType == SQLServerType.MSSQL)
            {
                SqlDataAdapter dataAdapter = new SqlDataAdapter();
                dataAdapter.SelectCommand = new SqlCommand();
                dataAdapter.SelectCommand.Connection = new SqlConnection(Configure.ConnectionString);

                string cmd = "select id , dnsname , netbiosname  , 'smb' as SearchType from "
                            + " HostList "
                            + " where upper( substring(dnsname,1,1) ) "
                            + " =  @letter "
                            + " and  size > 0  \n"
                            ;
                cmd += " union \n";
                // The two halves differ only in the size column tested and the SearchType literal,
                // smb or ftp.
                cmd += "select id , dnsname , netbiosname , 'ftp' as SearchType from "
                + " HostList "
                + " where upper( substring(dnsname,1,1) ) "
                + " = @letter "
                + " and  ftpsize > 0 ;"
                ;

                dataAdapter.SelectCommand.CommandText = cmd;
                dataAdapter.SelectCommand.Parameters.AddWithValue("@letter", letter);
                dataAdapter.Fill(dataTable);
            }
            else
            {
                FbDataAdapter dataAdapter = new FbDataAdapter();
                dataAdapter.SelectCommand = new FbCommand();
                dataAdapter.SelectCommand.Connection = new FbConnection(Configure.ConnectionString);
                string cmd = "select  id , dnsname , netbiosname  , 'smb' as SearchType from "
                            + " HostList \n where "
                            + " upper(substring( dnsName from 1 for 1 )) = @letter "
                            + " and \"SIZE\" > 0 \n" ;
                cmd += " union \n" ;

                cmd += "select  id , dnsname , netbiosname  , 'ftp' as SearchType from "
                + " HostList \n  where "
                + " upper(substring( dnsName from 1 for 1 )) = @letter "
                + " and \"FTPSIZE\" > 0 \n"
                ;

                dataAdapter.SelectCommand.CommandText = cmd;
                dataAdapter.SelectCommand.Parameters.AddWithValue("@letter", letter);
                dataAdapter.Fill(dataTable);
            }

            return dataTable;
        }

        /// <summary>
        /// Lists the active root entries of one host: rows whose pathid points at the sharespath
        /// row '/', joined to sharesname for the name and ordered by it. Type FTP switches every
        /// table reference to Ftpshares, while ALL, SMB and Null all read shares. ChPathID is the
        /// pathid of '/' + name + '/'. A root folder named music therefore yields the id of
        /// '/music/' to browse into, and an entry with no such path gets null.
        /// </summary>
        public static DataTable GetSharesByHostID(string ID,SearchType Type)
        {
            string FTP="";
            // Only this fixed prefix is joined into the SQL text; the host id itself is passed as
            // @hostid.
            if (Type == SearchType.FTP) { FTP = "Ftp"; }
            DataTable dataTable = new DataTable();
            if (Configure.SqlServerType == SQLServerType.MSSQL)
            {
                SqlDataAdapter dataAdapter = new SqlDataAdapter();
                dataAdapter.SelectCommand = new SqlCommand();
                dataAdapter.SelectCommand.Connection = new SqlConnection(Configure.ConnectionString);

                // top 1 is there because the same path string may be stored more than once in
                // sharespath; the Firebird branch picks one row with first 1.
                dataAdapter.SelectCommand.CommandText = "  select "+FTP+"shares.* , sharesname.name ,  "
                                                                    + " ( select top 1 pathid from sharespath as sp \n"
                                                                    + "where sp.path = ('/' + sharesname.name + '/' ) )  as ChPathID \n"
                                                                    + " from "+FTP+"shares , sharespath , sharesname \n"
                                                                    + " where  "+FTP+"shares.hostid = @hostid  "
                                                                    + " and sharespath.path = '/' "
                                                                    + " and sharespath.pathid = "+FTP+"shares.pathid "
                                                                    + " and sharesname.id = "+FTP+"shares.nameid "
                                                                    + " and IsActive = 1  order by sharesname.Name ; ";
                dataAdapter.SelectCommand.Parameters.AddWithValue("@hostid", ID);
                dataAdapter.Fill(dataTable);
            }
            else
            {
                FbDataAdapter dataAdapter = new FbDataAdapter();
                dataAdapter.SelectCommand = new FbCommand();
                dataAdapter.SelectCommand.Connection = new FbConnection(Configure.ConnectionString);

                // Firebird compares the active flag with the character 'T', where the SQL Server
                // text compares it with 1.
                string cmd = "  select " + FTP + "shares.* , SharesName.Name ,  "
                                            + " ( select first 1 pathid from sharespath as sp \n"
                                            + "where sp.path = ('/' || sharesname.name || '/' ) )  as ChPathID \n"
                                            + " from " + FTP + "shares , sharespath , sharesname  where  "
                                            + FTP + "shares.hostid = @hostid  "
                                            + " and sharespath.path = '/' "
                                            + " and sharespath.pathid = " + FTP + "shares.pathid "
                                            + " and sharesname.id = " + FTP + "shares.nameid "
                                            + " and IsActive = 'T'  order by sharesname.Name ; ";

                dataAdapter.SelectCommand.CommandText = cmd;
                dataAdapter.SelectCommand.Parameters.AddWithValue("@hostid", ID);
                dataAdapter.Fill(dataTable);
            }

            return dataTable;
        }

        /// <summary>
        /// Lists one host's active entries whose pathid equals PathID, the step after
        /// GetSharesByHostID when a folder is opened. The join to sharespath fetches the folder's
        /// own path, so ChPathID is that path plus the entry name plus '/'. Inside '/music/', an
        /// entry rock resolves to the pathid of '/music/rock/', and ChPathID stays null when no
        /// such path exists.
        /// </summary>
        public static DataTable GetFolderByID(string HostID, string PathID, SearchType Type)
        {
            string FTP = "";
            if (Type == SearchType.FTP) { FTP = "Ftp"; }
            DataTable dataTable = new DataTable();
            if (Configure.SqlServerType == SQLServerType.MSSQL)
            {
                SqlDataAdapter dataAdapter = new SqlDataAdapter();
                dataAdapter.SelectCommand = new SqlCommand();
                dataAdapter.SelectCommand.Connection = new SqlConnection(Configure.ConnectionString);

                dataAdapter.SelectCommand.CommandText = " select " + FTP + "shares.* , sharesname.name ,  "
                                                                    + " ( select top 1 pathid from sharespath as sp \n"
                                                                    + "where sp.path = (sharespath.path + sharesname.name + '/' ) )  as ChPathID \n"
                                                                    + " from " + FTP + "shares , sharespath , sharesname \n"
                                                                    + " where  " + FTP + "shares.hostid = @hostid  "
                                                                    + " and " + FTP + "shares.pathid = @pathid  "
                                                                    + " and sharesname.id = " + FTP + "shares.nameid "
                                                                    + " and IsActive = 1  and "
                                                                        + FTP + "shares.pathid = sharespath.pathid "
                                                                    + " order by sharesname.Name ; ";
                dataAdapter.SelectCommand.Parameters.AddWithValue("@hostid", HostID);
                // Both ids travel as parameters; only the table prefix becomes part of the command
                // text.
                dataAdapter.SelectCommand.Parameters.AddWithValue("@pathid", PathID);
                dataAdapter.Fill(dataTable);
            }
            else
            {
                FbDataAdapter dataAdapter = new FbDataAdapter();
                dataAdapter.SelectCommand = new FbCommand();
                dataAdapter.SelectCommand.Connection = new FbConnection(Configure.ConnectionString);

                string cmd = "  select " + FTP + "shares.* , SharesName.Name ,  "
                                            + " ( select first 1 pathid from sharespath as sp \n"
                                            + "where sp.path = (sharespath.path || sharesname.name || '/' ) )  as ChPathID \n"
                                            + " from " + FTP + "shares , sharespath , sharesname  where  "
                                            + FTP + "shares.hostid = @hostid  "
                                            + " and " + FTP + "shares.pathid = @pathid  "
                                            + " and sharesname.id = " + FTP + "shares.nameid "
                                            + " and " + FTP + "shares.pathid = sharespath.pathid "
                                            + " and IsActive = 'T'  order by sharesname.Name ; ";

                dataAdapter.SelectCommand.CommandText = cmd;
                dataAdapter.SelectCommand.Parameters.AddWithValue("@hostid", HostID);
                dataAdapter.SelectCommand.Parameters.AddWithValue("@pathid", PathID);
                dataAdapter.Fill(dataTable);
            }
            return dataTable;
        }
        /// <summary>
        /// Returns a single row holding three values: the full path of PathID, the ids of each
        /// folder along that path joined in idspath, and the dnsname of HostID.
        /// </summary>
        public static DataTable GetPaths(string HostID,string PathID)
        {
            DataTable dataTable = new DataTable();

            if (Configure.SqlServerType == SQLServerType.MSSQL)
            {
                SqlDataAdapter dataAdapter = new SqlDataAdapter();
                dataAdapter.SelectCommand = new SqlCommand();
                dataAdapter.SelectCommand.Connection = new SqlConnection(Configure.ConnectionString);

                // The loop visits each prefix of @fullpath that ends at a slash. For '/a/b/'
                // (length 5) it looks up '/' at st=1. Then charindex from 2 finds 3 for '/a/', and
                // charindex from 4 finds 5 for '/a/b/'. Charindex from 6 returns 0 and ends the
                // loop, leaving three ids, each followed by '/'. An unknown @pathid leaves
                // @fullpath null, the loop never runs, and the row has a null path and an empty
                // idspath.
                dataAdapter.SelectCommand.CommandText = " declare @fullpath nvarchar(450) , @mypath nvarchar(450) , @idspath nvarchar(1000) ; \n"
                                                        + " declare @st int , @en int , @pid int; \n"
                                                        + "\n"
                                                        + "select top 1 @fullpath=path from sharespath where pathid = @pathid   ;\n"
                                                        + "\n"
                                                        + " set @st = 1 ;\n"
                                                        + " set @en = len(@fullpath) ;\n"
                                                        + " set @idspath = '' ;\n"
                                                        + "\n"
                                                        + " while ( @st <= @en and @st != 0 )\n"
                                                        + "\n"
                                                        + " \tbegin\n"
                                                        + " \t\tset @mypath = substring(@fullpath , 1 , @st ) ;\n"
                                                        + "\n"
                                                        + " \t\tselect top 1 @pid = pathid from sharespath where path = @mypath ;\n"
                                                        + " \t\tset @idspath = @idspath + convert( nvarchar , @pid ) + '/' ;\n"
                                                        + "\n"
                                                        + " \t\tset @st = @st + 1;\n"
                                                        + " \t\tset @st = charindex('/',@fullpath , @st) ;\n"
                                                        + " \tend\n"
                                                        + "\n"
                                                        + " select @fullpath as path , @idspath as idspath , "
                                                        + " ( select top 1 dnsname from hostlist where id = @hostid ) as dnsname ;\n";
                // SqlClient binds these by name to @pathid and @hostid in the batch, so the order
                // they are added in does not matter.
                dataAdapter.SelectCommand.Parameters.AddWithValue("@pathid", PathID);
                dataAdapter.SelectCommand.Parameters.AddWithValue("@hostid", HostID);
                dataAdapter.Fill(dataTable);
            }
            else
            {
                FbDataAdapter dataAdapter = new FbDataAdapter();
                dataAdapter.SelectCommand = new FbCommand();
                dataAdapter.SelectCommand.Connection = new FbConnection(Configure.ConnectionString);

                // On Firebird the same lookup runs in the stored procedure GETPATHBYID, called
                // with the two ids and three VarChar output parameters named path, idspath and
                // dnsname; Fill loads what the procedure returns.
                dataAdapter.SelectCommand.CommandText = "GETPATHBYID";
                dataAdapter.SelectCommand.CommandType = CommandType.StoredProcedure;
                dataAdapter.SelectCommand.Parameters.AddWithValue("@hostid", HostID);
                dataAdapter.SelectCommand.Parameters.AddWithValue("@pathid", PathID);
                dataAdapter.SelectCommand.Parameters.Add("@path", FbDbType.VarChar).Direction = ParameterDirection.Output;
                dataAdapter.SelectCommand.Parameters.Add("@idspath", FbDbType.VarChar).Direction = ParameterDirection.Output;
                dataAdapter.SelectCommand.Parameters.Add("@dnsname", FbDbType.VarChar).Direction = ParameterDirection.Output;

                dataAdapter.Fill(dataTable);
            }
            return dataTable;
        }
    }
}
