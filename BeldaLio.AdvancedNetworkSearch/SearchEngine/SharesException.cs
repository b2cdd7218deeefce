/*
 * Represents one share entry of a host's exception list, which is stored as text. A permanent
 * entry (except true) keeps a share out of every scan and is written as "\"name\" [0]". A timed
 * entry holds a start time and a minute count and is written as "\"name\" [time minutes]", with
 * the time in sortable ISO form. GenerateExceptions writes a list back with a ':' after each
 * entry. ParseExceptions reads back only permanent entries, and ParseTimeExceptions only timed
 * ones.
 */
namespace BeldaLio.AdvancedNetworkSearch.SearchEngine
{
    using BeldaLio.AdvancedNetworkSearch.Config;
    using System;
    using System.Collections;

    public class SharesException
    {
        public string Name;
        public DateTime Date;
        public int Minutes;
        /// <summary>
        /// The constructors set except and forScan. The timed constructor sets forScan true, and
        /// ParseTimeExceptions then overwrites it with whether the entry's window has ended.
        /// </summary>
        public bool except = false;
        public bool forScan = false;
        public SharesException(string name)
        {
            this.except = true;
            this.Name = name;
        }

        public SharesException(string name, DateTime date, int minutes)
        {
            this.forScan = true;
            this.except = false;
            this.Name = name;
            this.Date = date;
            this.Minutes = minutes;
        }

        public override string ToString()
        {
            string str;
            if (this.except)
            {
                str = "\"" + this.Name + "\" [0]";
                return str;
            }
            // ToString("s") gives the sortable form without a time zone, which DateTime.Parse
            // reads back in ParseTimeExceptions.
            str = "\"" + this.Name + "\" [" + this.Date.ToString("s") + " " + this.Minutes + "]";
            return str;
        }

        /// <summary>
        /// Same as ToString, except that a timed entry is stamped with the current time instead of
        /// its stored Date.
        /// </summary>
        public string ToStringNow()
        {
            string str;
            if (this.except)
            {
                str = "\"" + this.Name + "\" [0]";
                return str;
            }
            str = "\"" + this.Name + "\" [" + DateTime.Now.ToString("s") + " " + this.Minutes + "]";
            return str;
        }

        /// <summary>
        /// Writes every entry followed by ':'. The first entry decides the mode. If it is
        /// permanent, all entries are written as stored. Otherwise, timed entries with forScan set
        /// are restamped with the current time, which starts a new window, and the rest are written
        /// as stored.
        /// </summary>
        public static string GenerateExceptions(ArrayList list)
        {
            string str = null;
            if (((SharesException)list[0]).except)
            {
                for (int i = 0; i < list.Count; i++)
                {
                    SharesException exception = (SharesException)list[i];
                    str = str + exception.ToString() + ":";
                }
                return str;
            }
            for (int j = 0; j < list.Count; j++)
            {
                SharesException exception = (SharesException)list[j];
                if (exception.forScan)
                {
                    str = str + exception.ToStringNow() + ":";
                    continue;
                }
                str = str + exception.ToString() + ":";
            }
            return str;
        }

        /// <summary>
        /// Returns only permanent exclusions. An entry shorter than 2 characters, or with no quote
        /// from index 2 on, becomes a name exactly as written. A quoted name without brackets or
        /// with [0] becomes the text between the quotes, and any other bracket content drops the
        /// entry. For "\"docs\" [0]", the second quote is at index 5, so the name is the 4
        /// characters from index 1, "docs", and the bracket text "0" parses to 0.
        /// </summary>
        public static ArrayList ParseExceptions(string str)
        {
            ArrayList list = new ArrayList();
            // The list is cut at each ':' outside brackets, so a name that contains ':' is also
            // cut, while a timed entry's ISO time stays whole and is then dropped.
            string[] entries = System.Text.RegularExpressions.Regex.Split(str, @":(?![^\[]*\])");
            for (int i = 0; i < entries.Length; i++)
            {
                entries[i] = entries[i].TrimStart(' ');
                entries[i] = entries[i].TrimEnd(' ');
                if (entries[i].Length != 0)
                {
                    if (entries[i].Length < 2)
                    {
                        list.Add(new SharesException(entries[i]));
                    }
                    else
                    {
                        string item = entries[i];
                        // Searching from index 2 skips the opening quote and still finds the
                        // closing quote of a one-character name.
                        int index = item.IndexOf("\"", 2) - 1;
                        if (index < 0)
                        {
                            list.Add(new SharesException(item));
                        }
                        else
                        {
                            item = item.Substring(1, index);
                            string s = entries[i];
                            index = s.IndexOf("[", index);
                            if (index < 0)
                            {
                                list.Add(new SharesException(item));
                            }
                            else
                            {
                                // Takes the text between the '[' and the next ']'.
                                s = s.Substring(index + 1, (s.IndexOf("]", index + 1) - index) - 1);
                                index = -1;
                                try
                                {
                                    index = int.Parse(s);
                                    // A nonzero number drops the entry.
                                    if (index == 0)
                                    {
                                        list.Add(new SharesException(item));
                                    }
                                }
                                catch
                                {
                                }
                            }
                        }
                    }
                }
            }
            return list;
        }

        /// <summary>
        /// Returns only timed entries, each with forScan true when its window has ended, that is
        /// when Date plus Minutes is before now. An entry started at 10:00 with 30 minutes is due
        /// from 10:30. Entries whose bracket holds a plain number, the permanent ones, are skipped,
        /// as are entries that fail to parse.
        /// </summary>
        public static ArrayList ParseTimeExceptions(string str)
        {
            ArrayList list = new ArrayList();
            // Only the ':' after an entry's ']' ends it; the ISO time's own colons stay in the entry.
            string[] entries = System.Text.RegularExpressions.Regex.Split(str, @"(?<=\]):");
            for (int i = 0; i < entries.Length; i++)
            {
                entries[i] = entries[i].TrimStart(' ');
                entries[i] = entries[i].TrimEnd(' ');
                if ((entries[i].Length != 0) && (entries[i].Length >= 2))
                {
                    string item = entries[i];
                    int index = item.IndexOf("\"", 2) - 1;
                    if (index >= 0)
                    {
                        item = item.Substring(1, index);
                        string s = entries[i];
                        index = s.IndexOf("[", index);
                        if (index >= 0)
                        {
                            s = s.Substring(index + 1, (s.IndexOf("]", index + 1) - index) - 1);
                            index = -1;
                            try
                            {
                                index = int.Parse(s);
                            }
                            catch
                            {
                                try
                                {
                                    // The bracket holds the time and the minute count separated by
                                    // one space; the ISO time contains no space of its own.
                                    string[] parts = s.Split(' ');
                                    DateTime time = DateTime.Parse(parts[0]);
                                    int minutes = int.Parse(parts[1]);
                                    SharesException exception = new SharesException(item, time, minutes);
                                    if (time.AddMinutes(minutes) < DateTime.Now)
                                    {
                                        exception.forScan = true;
                                    }
                                    else
                                    {
                                        exception.forScan = false;
                                    }
                                    list.Add(exception);
                                }
                                catch
                                {
                                }
                            }
                        }
                    }
                }
            }
            return list;
        }
    }
}
