/*
 * Speaks the FTP control protocol one line at a time, reads directory listings, and turns each
 * listing line into a typed entry. Connect must run first. It opens the control socket, reads the
 * greeting, logs in and sets binary type. Every later call sends a command through Command and
 * checks the reply code, throwing the reply text when the code differs. SafeDir asks for passive
 * mode and connects to the announced port on the same server name. It then sends LIST, reads lines
 * until the server closes the data socket, and reads the closing reply. FTPResponseParser.Parse
 * matches one such line against a Unix pattern and a DOS pattern.
 */
namespace BeldaLio.AdvancedNetworkSearch.Ftp
{
    using BeldaLio.AdvancedNetworkSearch.SearchEngine;
    using System;
    using System.Collections;
    using System.IO;
    using System.Net.Sockets;
    using System.Text;
    using System.Text.RegularExpressions;

    /// <summary>
    /// A plain FTP session on port 21: one control connection, a passive data connection for each
    /// listing. A refused command throws an exception whose Message is the server's reply, so it
    /// starts with the reply code ("550 ...").
    /// </summary>
    public class FTPClient
    {
        /// <summary>
        /// Host name kept from Connect: SafeDir opens its data connections to it, and ReadReply
        /// puts it in the closing error.
        /// </summary>
        private string server;
        private TcpClient control;
        /// <summary>
        /// Reader and writer share the control socket's stream. The writer flushes after each line,
        /// so a command is sent before its reply is awaited.
        /// </summary>
        private StreamReader reader;
        private StreamWriter writer;

        public bool IsConnected
        {
            get { return (this.control != null) && this.control.Connected; }
        }

        public void Connect(string server, string user, string password)
        {
            this.server = server;
            this.control = new TcpClient(server, 21);
            // A read waits at most 60 seconds before the stream read throws, so a silent server
            // does not block the session forever.
            this.control.ReceiveTimeout = 60000;
            NetworkStream stream = this.control.GetStream();
            this.reader = new StreamReader(stream, Encoding.UTF8);
            // UTF8Encoding(false) writes no byte-order mark, so none is sent ahead of the first
            // command.
            this.writer = new StreamWriter(stream, new UTF8Encoding(false));
            // FTP commands end in CR LF whatever the platform's own line ending is.
            this.writer.NewLine = "\r\n";
            this.writer.AutoFlush = true;
            // With a null command nothing is sent; only the server's greeting is read.
            this.Expect(null, "220");
            string reply = this.Command("USER " + user);
            // 331 asks for the password; 230 means the user needs none.
            if (reply.StartsWith("331"))
            {
                this.Expect("PASS " + password, "230");
            }
            else if (!reply.StartsWith("230"))
            {
                throw new Exception(reply);
            }
            // Binary type is set once per session, and a server that refuses it fails the whole
            // Connect.
            this.Expect("TYPE I", "200");
        }

        public void ChDir(string path)
        {
            this.Expect("CWD " + path, "250");
        }

        /// <summary>
        /// The lines of a LIST of the current directory, read whole over a passive data connection.
        /// </summary>
        public ArrayList SafeDir()
        {
            string reply = this.Command("PASV");
            // The reply gives host and port as six numbers, and only the last two are used. For
            // example, "(127,0,0,1,195,80)" gives port 195 * 256 + 80 = 50000.
            Match match = Regex.Match(reply, @"^227 .*?(\d+),(\d+),(\d+),(\d+),(\d+),(\d+)");
            if (!match.Success)
            {
                throw new Exception(reply);
            }
            int port = (int.Parse(match.Groups[5].Value) * 256) + int.Parse(match.Groups[6].Value);
            ArrayList list = new ArrayList();
            // The data socket is opened before LIST is sent. Lines are read until the server
            // closes it, which ends the loop with null.
            using (TcpClient data = new TcpClient(this.server, port))
            {
                data.ReceiveTimeout = 60000;
                reply = this.Command("LIST");
                // 150 and 125 both mean the transfer is starting; any other reply is thrown before
                // the data socket is read.
                if (!reply.StartsWith("150") && !reply.StartsWith("125"))
                {
                    throw new Exception(reply);
                }
                StreamReader lines = new StreamReader(data.GetStream(), Encoding.UTF8);
                string line;
                while ((line = lines.ReadLine()) != null)
                {
                    list.Add(line);
                }
            }
            // The transfer's closing reply is read only after the data socket is disposed; 226 and
            // 250 are accepted.
            reply = this.ReadReply();
            if (!reply.StartsWith("226") && !reply.StartsWith("250"))
            {
                throw new Exception(reply);
            }
            return list;
        }

        public void Disconnect()
        {
            // A failing QUIT is ignored so that the socket is closed in every case.
            try
            {
                this.Command("QUIT");
            }
            catch
            {
            }
            this.control.Close();
        }

        private void Expect(string command, string code)
        {
            // Replies are compared by prefix, so the code must be the reply's first characters.
            string reply = (command == null) ? this.ReadReply() : this.Command(command);
            if (!reply.StartsWith(code))
            {
                throw new Exception(reply);
            }
        }

        private string Command(string command)
        {
            this.writer.WriteLine(command);
            return this.ReadReply();
        }

        /// <summary>
        /// A reply of several lines ("123-" ... "123 ") is read to its last line, which is returned.
        /// </summary>
        private string ReadReply()
        {
            string line = this.reader.ReadLine();
            // A '-' as the fourth character marks a reply of several lines, and lines are skipped
            // until one starts with the same code and a space. For example, "230-Welcome", "more
            // text", "230 OK" returns "230 OK".
            if ((line != null) && (line.Length > 3) && (line[3] == '-'))
            {
                string last = line.Substring(0, 3) + " ";
                while ((line != null) && !line.StartsWith(last))
                {
                    line = this.reader.ReadLine();
                }
            }
            // A null line means the server closed the control connection. The socket is closed and
            // a message beginning with 421 is thrown, so callers can read it like any reply.
            if (line == null)
            {
                this.control.Close();
                throw new Exception("421 Connection closed by " + this.server);
            }
            return line;
        }
    }

    /// <summary>
    /// One line of a LIST reply, in the Unix form ("drwxr-xr-x 2 user group 4096 Jan 01 12:00 name")
    /// or the DOS form ("01-01-20  12:00PM  &lt;DIR&gt;  name"); any other line, links and the "." and
    /// ".." entries are UNKNOW.
    /// </summary>
    public class FTPResponseParser
    {
        /// <summary>
        /// Group 1 is the type letter, group 2 the size, and group 3 the name after the time or
        /// year. The optional group lets a line without a group column match, as in "drwxr-xr-x 2
        /// owner 4096 Mar  5  2019 music".
        /// </summary>
        private static readonly Regex unix = new Regex(@"^([-dl])\S{9}\S*\s+\d+\s+(?:\S+\s+)?\S+\s+(\d+)\s+\w{3}\s+\d{1,2}\s+[\d:]+\s(.+)$");
        private static readonly Regex dos = new Regex(@"^\d{2}-\d{2}-\d{2,4}\s+\d{1,2}:\d{2}(?:AM|PM)?\s+(<DIR>|\d+)\s+(.+)$", RegexOptions.IgnoreCase);

        public ShareType type = ShareType.UNKNOW;
        public string Name = "";
        public long Size;

        public static FTPResponseParser Parse(string line)
        {
            FTPResponseParser parser = new FTPResponseParser();
            Match match = unix.Match(line);
            // A link line matches but is skipped here, so it stays UNKNOW.
            if (match.Success && (match.Groups[1].Value != "l"))
            {
                parser.type = (match.Groups[1].Value == "d") ? ShareType.DIRECTORY : ShareType.FILE;
                parser.Size = long.Parse(match.Groups[2].Value);
                // Only one space is consumed before the name, so alignment spaces are trimmed
                // here. Spaces inside the name are kept, as in "a file.mp3".
                parser.Name = match.Groups[3].Value.TrimStart(' ');
            }
            // A Unix line starts with '-', 'd' or 'l' and a DOS line with a digit, so at most one
            // of the two patterns matches.
            match = dos.Match(line);
            if (match.Success)
            {
                bool folder = match.Groups[1].Value.ToUpper() == "<DIR>";
                parser.type = folder ? ShareType.DIRECTORY : ShareType.FILE;
                // A folder gets size 0; a file's size is the number that stands in the <DIR>
                // column.
                parser.Size = folder ? 0 : long.Parse(match.Groups[1].Value);
                parser.Name = match.Groups[2].Value;
            }
            // The current and parent entries are set back to UNKNOW after either pattern has
            // matched.
            if ((parser.Name == ".") || (parser.Name == ".."))
            {
                parser.type = ShareType.UNKNOW;
            }
            return parser;
        }
    }
}
