using System;
using System.Collections.Generic;
using System.Xml.XPath;

namespace lanriNor
{
    /// <summary>
    /// One owner of books in the server's book list: the signed-in user (MYSELF) or a buddy who
    /// shares books. The owner element carries cusid, name, dispname, email, image and quota.
    /// </summary>
    public class Buddy
    {
        public string CusID { get; set; }
        public string BuddyName { get; set; }
        public string BuddyDisplayName { get; set; }
        public string BuddyEmail { get; set; }
        public string BuddyImage { get; set; }
        public long Quota { get; set; }
        public bool IsMySelf { get; set; }
        public List<BuddyBook> BuddyBooks { get; set; }

        public Buddy I_AM
        {
            get { return this; }
        }

        public string BuddyBooksInfo
        {
            get { return String.Format(Properties.Resources.TB_NUM_BOOK, BuddyBooks.Count); }
        }

        public Buddy()
        {
            BuddyBooks = new List<BuddyBook>();
        }

        /// <summary>
        /// Reads the cached GETBOOKLST reply; the signed-in user comes first. An unreadable file
        /// gives an empty list.
        /// </summary>
        public static List<Buddy> ImportFromXML(string file)
        {
            List<Buddy> buddies = new List<Buddy>();
            try
            {
                XPathNavigator nav = new XPathDocument(file).CreateNavigator();
                foreach (XPathNavigator owner in nav.Select("/GETBOOKLST/*"))
                {
                    Buddy b = new Buddy();
                    b.IsMySelf = owner.Name == "MYSELF";
                    b.CusID = owner.GetAttribute("cusid", "");
                    b.BuddyName = owner.GetAttribute("name", "");
                    b.BuddyDisplayName = owner.GetAttribute("dispname", "");
                    b.BuddyEmail = owner.GetAttribute("email", "");
                    b.BuddyImage = owner.GetAttribute("image", "");
                    long quota;
                    Int64.TryParse(owner.GetAttribute("quota", ""), out quota);
                    b.Quota = quota;
                    foreach (XPathNavigator book in owner.Select("BOOK"))
                    {
                        b.BuddyBooks.Add(BuddyBook.FromXML(book, b));
                    }
                    if (b.IsMySelf)
                        buddies.Insert(0, b);
                    else
                        buddies.Add(b);
                }
            }
            catch
            {
            }
            return buddies;
        }
    }

    /// <summary>
    /// A book in the server's list. The BOOK element carries id, lastUpdate and shared (the
    /// customer IDs it is shared with, comma-separated).
    /// </summary>
    public class BuddyBook
    {
        public int BookID { get; set; }
        public string BookTitle { get; set; }
        public string BookCover { get; set; }
        public bool BookChecked { get; set; }
        public Buddy BookOwner { get; set; }
        public DateTime LastDatetime { get; set; }
        public long TotalLength { get; set; }
        public List<int> SharedBuddyList { get; set; }

        public string TotalLengthToString
        {
            get { return A16Convertor.Time2String(TotalLength); }
        }

        public static BuddyBook FromXML(XPathNavigator book, Buddy owner)
        {
            BuddyBook bb = new BuddyBook();
            bb.BookOwner = owner;
            bb.BookID = Convert.ToInt32(book.GetAttribute("id", ""));
            bb.LastDatetime = book.SelectSingleNode("@lastUpdate").ValueAsDateTime;
            bb.BookTitle = book.SelectSingleNode("TITLE").Value;
            XPathNavigator cover = book.SelectSingleNode("COVER_URL");
            bb.BookCover = (cover != null) ? cover.Value : "";
            foreach (XPathNavigator len in book.Select("PAGE/VOICE/LENGTH"))
            {
                bb.TotalLength += len.ValueAsLong;
            }
            bb.SharedBuddyList = new List<int>();
            foreach (string id in book.GetAttribute("shared", "").Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                bb.SharedBuddyList.Add(Convert.ToInt32(id));
            }
            return bb;
        }
    }

    /// <summary>
    /// A buddy from the GETBUDDIES (or FINDBUDDIES) reply: BUDDY elements with cusid, name, email
    /// and status, which is "accepted", "invited" (waiting for the buddy) or "waiting" (the buddy
    /// waits for this user's answer).
    /// </summary>
    public class Buddies
    {
        public string CusID { get; set; }
        public string Name { get; set; }
        public string Email { get; set; }
        public bool IsChecked { get; set; }
        public bool IsWaitingForMe { get; set; }

        /// <summary>
        /// With allStatus false only accepted buddies are read. An unreadable file gives an empty
        /// list.
        /// </summary>
        public static List<Buddies> ImportFromXML(string file, string rootPath, bool allStatus)
        {
            List<Buddies> list = new List<Buddies>();
            try
            {
                XPathNavigator nav = new XPathDocument(file).CreateNavigator();
                foreach (XPathNavigator bd in nav.Select(rootPath + "/BUDDY"))
                {
                    string status = bd.GetAttribute("status", "");
                    if (!allStatus && status != "accepted")
                    {
                        continue;
                    }
                    Buddies b = new Buddies();
                    b.CusID = bd.GetAttribute("cusid", "");
                    b.Name = bd.GetAttribute("name", "");
                    b.Email = bd.GetAttribute("email", "");
                    b.IsWaitingForMe = status == "waiting";
                    list.Add(b);
                }
            }
            catch
            {
            }
            return list;
        }
    }
}
