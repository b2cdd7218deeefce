/*
 * Provides the shared enums and the helpers that turn search results into ASP.NET controls.
 * GenerateTable checks the connection and asks SqlRequest.GetIDs for matching rows. It then groups
 * rows that name the same item using ShareTest keys. Each group is rendered as a header row from
 * ShowHostHead, followed by a nested table of its locations with links. HumanSize and SplitBy3
 * format byte counts held as digit strings, FoundNothing, Error and NoConnection produce fixed
 * message blocks, and ClearSpaces and ClearSymbols tidy input text.
 */
using System;
using System.Collections;
using System.Data;
using System.Data.SqlClient;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;

namespace BeldaLio.SearchPanel.Functions
{
    /// <summary>
    /// Null follows FTP and so has the value 3. GenerateTable compares a row's SearchType text with
    /// SMB.ToString(), which is "SMB", using case-sensitive string equality.
    /// </summary>
    public enum SearchType { ALL = 0, SMB = 1, FTP = 2, Null }
    public enum SearchConditionType { All = 0, Folders = 1, Files = 2 }
    /// <summary>
    /// MySQL and Embedded take the values 2 and 3; the queries in Browser treat every value other
    /// than MSSQL as Firebird.
    /// </summary>
    public enum SQLServerType { MSSQL = 1, MySQL, Embedded};

    /// <summary>
    /// Grouping key for one result item in GenerateTable, holding the name, size and type of the
    /// group's first row.
    /// </summary>
    public class ShareTest
    {
        private long Size;
        private string Name;
        private byte Type;
        public ShareTest(string name,long size,byte type)
        {
            Name = name;
            Type = type;
            Size = size;
        }
        /// <summary>
        /// Type 2 entries must also agree on size, so two setup.exe files of 100 and 200 bytes form
        /// two groups. Entries of any other type match on name and type alone, so two docs folders
        /// of different sizes form one group.
        /// </summary>
        public bool Compare(string name , long size , byte type)
        {
            if (type == 2)
            {
                if (Name == name && Type == type && Size == size)
                {
                    return true;
                }
                return false;
            }
            else
            {
                if (Name == name && Type == type)
                {
                    return true;
                }
                return false;
            }
        }
    }

public class Lib
{
        /// <summary>
        /// Inserts a space before every third character counted from the right. It works leftward,
        /// so each insertion lands to the right of the next position and does not shift it. 1234567
        /// becomes 1 234 567, strings of three or fewer characters come back unchanged, and null
        /// returns null.
        /// </summary>
        public static string SplitBy3(string Size)
        {
            if (Size != null)
            {
                for (int i = Size.Length - 3; i > 0; i -= 3)
                {
                    Size = Size.Insert(i, " ");
                }
                return Size;
            }
            else { return null; }
        }

        /// <summary>
        /// Builds a group's header row: the HTML-encoded name in bold and its size through
        /// HumanSize, labelled Directory Size when type is 1 and Size otherwise.
        /// </summary>
        private static TableRow ShowHostHead(string name , byte type , long size )
        {
            TableRow row  = new TableRow();

            TableCell cell = new TableCell();


            Literal li = new Literal();
            if (type == 1)
            {
                li.Text = "<strong>" + System.Web.HttpUtility.HtmlEncode(name) + "</strong>  (Directory Size: " + Lib.HumanSize(size.ToString()) + ")";
            }
            else
            {
                li.Text = "<strong>" + System.Web.HttpUtility.HtmlEncode(name) + "</strong>  (Size: " + Lib.HumanSize(size.ToString()) + ")";
            }


            cell.Controls.Add(li);

            cell.Font.Name = "Arial";

            row.Cells.Add(cell);

            return row;
        }
        /// <summary>
        /// Formats a decimal digit string by powers of 1000, truncated to one decimal place. It
        /// keeps the first length minus 2, 5, 8 or 11 digits and puts a dot before the last of
        /// them. 12345 keeps 123 and gives 12.3 Kb, 1234 gives 1.2 Kb, and 123456789 gives 123.4
        /// Mb. "0" is returned alone, up to three characters get " b", and anything over twelve
        /// characters is shown in Tb with a growing figure.
        /// </summary>
        public static string HumanSize(string Size)
        {
            int start = Size.Length;

            string Out = Size;


            if (Out == "0")
            {
                return Out;
            }
            else
            {
                if (start <= 3)
                {
                    Out += " b";
                    return Out;
                }
                if (start <= 6)
                {
                    Out = Out.Substring(0, start - 2);
                    start = start - 2;
                    Out = Out.Insert(start - 1, ".");
                    Out += " Kb";

                    return Out;
                }

                if (start <= 9)
                {
                    Out = Out.Substring(0, start - 5);
                    start = start - 5;
                    Out = Out.Insert(start - 1, ".");
                    Out += " Mb";
                    return Out;
                }

                if (start <= 12)
                {
                    Out = Out.Substring(0, start - 8);
                    start = start - 8;
                    Out = Out.Insert(start - 1, ".");
                    Out += " Gb";
                    return Out;
                }
                else
                {
                    Out = Out.Substring(0, start - 11);
                    start = start - 11;
                    Out = Out.Insert(start - 1, ".");
                    Out += " Tb";
                    return Out;
                }
            }
        }
        /// <summary>
        /// Returns a new table with the same column names as table and no rows; each column is
        /// added by name only, so it gets the default string type.
        /// </summary>
        private DataTable SortDatas(DataTable table)
        {

            DataTable _table = new DataTable();
            for (int i = 0; i < table.Columns.Count; i++)
            {
                _table.Columns.Add(table.Columns[i].ColumnName);
            }
            return _table;
        }
        public static LiteralControl FoundNothing()
        {
            LiteralControl e = new LiteralControl();
            
                e.Text = "<table border=\"0\" ><tr><td style=\"FONT-SIZE: 25px\">Sorry. We have found <strong>NOTHING</strong>.</td></tr></table>";
            
            return e;
        }

        /// <summary>
        /// Wraps str in a one-cell table after the text Error:.
        /// </summary>
        public static LiteralControl Error(string str)
        {
            LiteralControl e = new LiteralControl();
            e.Text = "<table border=\"0\" ><tr><td style=\"FONT-SIZE: 15px\">Error: " + str + " </td></tr></table>";
            return e;
        }

        public static LiteralControl NoConnection()
        {
            LiteralControl e = new LiteralControl();
            e.Text = "<table border=\"0\" ><tr><td style=\"FONT-SIZE: 25px\">Can not connect to SQL Server. Probably the database does not exist. </td></tr></table>";
            return e;
        }

        /// <summary>
        /// Builds the result view for one search; parameters.Check and CreateArray run before the
        /// connection check. A container control holding a message is returned when there is no
        /// connection, when GetIDs throws or returns null, or when nothing is found. Otherwise the
        /// Table itself is returned, with each distinct item giving a header row and then one row
        /// wrapping a nested table of its locations.
        /// </summary>
        public static System.Web.UI.Control GenerateTable (string prefix, QueryParams parameters)
        {
            parameters.Check();
            parameters.CreateArray();
            System.Web.UI.Control e = new Control();

            if (!Configure.IsConnection)
            {
                e.Controls.Add(NoConnection());
                e.Controls.Add(Error( Configure.Message ));
                return e;
            }

            DataTable s = null;

            
                // запрос  к базе данных
                try
                {
                    // Any exception from the query is shown as its message instead of reaching the
                    // page.
                    s = SqlRequest.GetIDs(parameters);
                }
                catch (Exception r)
                {
                    e.Controls.Add(Error(r.Message));
                    return e;
                }
                
            
            if (s == null)
            {

                e.Controls.Add(Error("Inside Error"));
                return e;
            }
            

            if( s.Rows.Count == 0 )
            {
                e.Controls.Add(FoundNothing());
                return e ;
            }
            
            Table TableList = new Table();
            
            TableCell TempCell;
            TableRow  TempRow;

            ArrayList list = new ArrayList();

            Table hostTable;
            ShareTest test;
            SqlRequest request = new SqlRequest();

            string name;
            long size;
            byte type;

            // Rows whose Name, Size or Type cannot be read or parsed are skipped here and again in
            // the inner scan, so they never appear in the output.
            for (int i = 0; i < s.Rows.Count; i++)
            {
                // Считывание каждой строки 

                try
                {
                    name = s.Rows[i]["Name"].ToString();
                    size = long.Parse(s.Rows[i]["Size"].ToString());
                    type = byte.Parse(s.Rows[i]["Type"].ToString());
                 
                }
                catch
                {
                    continue;
                }

                bool bIs = false;

                // list holds one ShareTest per group already rendered. A row matching one of them
                // was printed with that group when the group's first row was met, so it is not
                // handled again.
                for (int j = 0; j < list.Count; j++)
                {
                    if ( ((ShareTest)list[j]).Compare(name, size, type) )
                    {
                        bIs = true;
                        break;
                    }
                }


                if (!bIs)
                {

                    test = new ShareTest(name, size, type);
                    list.Add(test);
                    
                    hostTable = new Table();
                    int hostName = 0;

                    // The scan starts at i, so the group's own first row is included, and it
                    // collects every later row with the same key wherever it sits in the result.
                    for (int j = i; j < s.Rows.Count; j++)
                    {
                        try
                        {
                            if (! test.Compare(s.Rows[j]["Name"].ToString(), long.Parse(s.Rows[j]["Size"].ToString()), byte.Parse(s.Rows[j]["Type"].ToString())))
                            {
                                continue;
                            }
                        }
                        catch { continue; }
    
                        string searchType = s.Rows[j]["SearchType"].ToString();

                        // Путь в сетевом окружении
                        string hrefSMB = "";

                        // Путь для броузинга
                        string hrefBrowser = "";

                        // Путь к открытию в FTP
                        string ftpHREFOnline = "";
                        string ip = s.Rows[j]["IP"].ToString();

                        // Name is appended straight to PATH, so PATH must end with its separator;
                        // PATH /pub/ and Name a.txt give /pub/a.txt.
                        string PATH = s.Rows[j]["PATH"].ToString();
                        PATH += name;

                        if (searchType == SearchType.SMB.ToString())
                        {
                            
                            string hostname = s.Rows[j]["NetBiosName"].ToString();
                            hrefSMB = "file://" + hostname + PATH;

                            

                            // Ссылки для броузинга 
                            hrefBrowser = "\\\\" + hostname + PATH.Replace('/', '\\');
                            ftpHREFOnline = "file://" + ip + PATH;
                        }
                        else
                        {
                            string hostname = s.Rows[j]["DNSName"].ToString();

                            hrefSMB = "ftp://" + hostname + PATH;

                            // Ссылки для броузинга 
                            hrefBrowser = "ftp://" + hostname + PATH;
                            //FTP
                            ftpHREFOnline = "ftp://" + ip + PATH;
                        }

                        // Only text beginning with T counts as online, which covers Firebird's 'T'
                        // and a boolean's True; empty or any other text is offline.
                        string IsAct = s.Rows[j]["IsActive"].ToString();
                        bool online;
                        if ( IsAct.Length> 0 && IsAct[0] == 'T' )
                        {
                            online = true;
                        }
                        else
                        {
                            online = false;
                        }

                        // Добавление имен 
                        if (hostTable.Rows.Count == 0)
                        {
                            TableList.Rows.Add(ShowHostHead(name,type ,size));
                        }

                        TempRow = new TableRow();
                        TempCell = new TableCell();

                        HyperLink link = new HyperLink();

                        if (online)
                        {
                            link.ImageUrl = "./images/online.gif";
                            link.Text = "Online. Open in Explorer.";
                        }
                        else
                        {
                            link.ImageUrl = "./images/offline.gif";
                            link.Text = "Offline";
                        }
                        link.NavigateUrl = ftpHREFOnline;
                        TempCell.Controls.Add(link);
                        TempCell.Width = Unit.Pixel(25);
                        TempRow.Cells.Add(TempCell);

                        link = new HyperLink();
                        TempCell = new TableCell();
                        link.ImageUrl = "./images/browse.gif";
                        link.Text = "open in browser";
                        
                        // The browse link passes the lowercased SearchType, the HostID and the
                        // PathID to browser.aspx.
                        link.NavigateUrl = "./browser.aspx?st=" + searchType.ToLower() + "&comp=" + s.Rows[j]["HostID"].ToString()
                                                        + "&pid=" + s.Rows[j]["PathID"].ToString();
                        TempCell.Controls.Add(link);
                        TempCell.Width = Unit.Pixel(25);
                        TempRow.Cells.Add(TempCell);


                        TempCell = new TableCell();
                        TempCell.Width = Unit.Point(5);
                        TempCell.Controls.Add(new LiteralControl("  "));
                        TempRow.Cells.Add(TempCell);

                        //Отображение папки
                        TempCell = new TableCell();
                        HyperLink dir = new HyperLink();

                        dir.Text = System.Web.HttpUtility.HtmlEncode(hrefBrowser);
                        dir.NavigateUrl = hrefSMB;
                        TempCell.Controls.Add(dir);
                        // Дата и Время
                        DateTime dt = (DateTime)(s.Rows[j]["AddedTime"]);
                        // The added time uses day and month names from the current culture.
                        TempCell.Controls.Add(new LiteralControl("<font size=2>&nbsp;(Added: " + dt.ToString("ddd, MMM d yyyy HH:mm:ss") + ")</font>"));

                        TempRow.Cells.Add(TempCell);

                        hostName++;
                        hostTable.Rows.Add(TempRow);

                    }

                    // The nested table of locations goes into a single cell of its own row beneath
                    // the header.
                    if (hostTable.Rows.Count > 0)
                    {
                        TempRow = new TableRow();
                        TempCell = new TableCell();
                        TempCell.Controls.Add(hostTable);
                        TempRow.Cells.Add(TempCell);
                        TableList.Rows.Add(TempRow);
                    }
                }
             }
            
            
            // TableList can still be empty when every row failed to parse, and then the not-found
            // message is returned.
            if ( TableList.Rows.Count == 0 )
            {
                e.Controls.Add(FoundNothing());
                return e;
            }
            else
            {
                return TableList;
            }
        }

        /// <summary>
        /// Trims both ends, then replaces the first double space with one space until none remain,
        /// so '  a   b ' becomes 'a b'. Only the space character is handled, and a null str throws.
        /// </summary>
        public static string ClearSpaces(string str)
        {
            // Удаление ABC AAA < пробелы в начале
            // Удаление ABC AAA > пробелы в конце

            string temp = str.Trim();
            // Удаление ABC AAA <>  лишние пробелы  внутри        

            while (temp.IndexOf("  ") != -1)
            {
                int i = temp.IndexOf("  ");
                temp = temp.Substring(0, i) + temp.Substring(i + 1);
            }
            return temp;
        }

        /// <summary>
        /// Removes every apostrophe and leaves other characters as they are, so it's becomes its.
        /// </summary>
        public static string ClearSymbols(string str)
        {
            //Очистка кавычек и т.п.
            string temp = str;
            while (temp.IndexOf("'") != -1)
            {
                int i = temp.IndexOf("'");
                temp = temp.Substring(0, i) + temp.Substring(i + 1);
            }

            return temp;
        }
}
}
