/*
 * Drives Protocol against a LanriNorServer on a free loopback port with two users, in the same way
 * as the main window. Replies are checked through Protocol's flags and GetLastResult, or saved as
 * XML and read with Buddy.ImportFromXML, Buddies.ImportFromXML or XPath. xUnit builds a new
 * instance for each test, so every test gets its own server, users and temporary folder, and
 * Dispose stops the server before deleting that folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Xml.XPath;
using StandInServer;
using Xunit;

namespace lanriNor.Tests
{
    /// <summary>
    /// The server job: Protocol against the stand-in server, as the main window drives it, with
    /// the replies read through Buddy and Buddies.
    /// </summary>
    public class ServerTests : IDisposable
    {
        private readonly TestFiles m_Files = new TestFiles();
        private readonly LanriNorServer m_Server;

        public ServerTests()
        {
            // Port 0 lets the system choose a free port; the listener is stopped only so the
            // server can bind that port next.
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            // The server keeps its files under the test's temporary folder, so Dispose removes
            // them along with it.
            m_Server = new LanriNorServer(port, m_Files.Path2("server"));
            m_Server.AddUser("alice", "secret", "alice@lanrinor.example");
            m_Server.AddUser("bob", "secret2", "bob@lanrinor.example");
            m_Server.Start();
        }

        public void Dispose()
        {
            m_Server.Stop();
            m_Files.Dispose();
        }

        private Protocol Logon(string user, string password)
        {
            Protocol p = new Protocol();
            p.SetURL = m_Server.BaseUrl;
            // GetLastResult is the assertion message, so a failed logon shows the server's reply.
            Assert.True(p.Logon(user, password, "01000000"), p.GetLastResult);
            return p;
        }

        /// <summary>
        /// The reply written as MainWindow.Save2XMLFile writes it.
        /// </summary>
        private string Save(string reply, string name)
        {
            string file = m_Files.Path2(name);
            using (StreamWriter sw = new StreamWriter(file))
            {
                // StreamWriter(string) writes UTF-8, which matches the declaration written ahead
                // of the raw reply.
                sw.Write("<?xml version=\"1.0\" encoding=\"UTF-8\"?>");
                sw.Write(reply);
            }
            return file;
        }

        private List<Buddy> BookList(Protocol p)
        {
            // Each call overwrites the same file name, and the upload test reads that file again
            // with XPath after the call.
            return Buddy.ImportFromXML(Save(p.GetBookList(), "_abcserv.xml"));
        }

        private string AddBook(Protocol p, string title)
        {
            p.AddBook(title);
            // The new book id is the second comma-separated field of the reply; for a reply "x,12"
            // this returns "12".
            return p.GetLastResult.Split(',')[1];
        }

        [Fact]
        public void WrongPasswordIsRefused()
        {
            Protocol p = new Protocol();
            p.SetURL = m_Server.BaseUrl;
            Assert.False(p.Logon("alice", "wrong", "01000000"));
            Assert.False(p.IsLogin);
            Assert.Equal(Properties.Resources.ERR_LOGIN, p.ErrorMessage);
        }

        [Fact]
        public void UploadedBookComesBackInTheBookList()
        {
            Protocol p = Logon("alice", "secret");
            Assert.True(p.AddBook("Animals"));
            string id = p.GetLastResult.Split(',')[1];

            ManualResetEvent done = new ManualResetEvent(false);
            Exception error = null;
            // The handler is attached before the upload starts so that completion cannot be
            // missed; UploadVoice reports its end only through this event.
            p.MyUploadDataCompleted += (s, e) => { error = e.Error; done.Set(); };
            // The arguments are page "1", section "2", a length of 2 seconds and sticker "100010";
            // the XPath checks below find exactly these values under PAGE and VOICE.
            Assert.True(p.UploadVoice(id, "1", "2", 2, m_Files.Wav("voice.wav", 2), "100010") > 0);
            Assert.True(done.WaitOne(20000));
            Assert.Null(error);
            string cover = m_Files.Path2("cover.png");
            File.WriteAllBytes(cover, new byte[] { 1, 2, 3 });
            Assert.True(p.UploadBookCover(id, cover));
            Assert.True(p.UpdateBookOptions(id, "VM|AS:100010"));

            List<Buddy> buddies = BookList(p);
            // Alice has no buddies, so the list holds only her own entry, and that entry carries
            // her books.
            Buddy me = Assert.Single(buddies);
            Assert.True(me.IsMySelf);
            Assert.Equal("alice@lanrinor.example", me.BuddyEmail);
            Assert.True(me.Quota > 0);
            BuddyBook book = Assert.Single(me.BuddyBooks);
            Assert.Equal("Animals", book.BookTitle);
            Assert.Equal(Convert.ToInt32(id), book.BookID);
            // Each book points back to the very Buddy instance that lists it, not to a copy.
            Assert.Same(me, book.BookOwner);
            // The 2-second upload length is shown as hours, minutes and seconds.
            Assert.Equal("00:00:02", book.TotalLengthToString);

            // What PrepareDownloadList and Join2BookShelf read.
            string file = m_Files.Path2("_abcserv.xml");
            // The book is found under any child of GETBOOKLST by its id attribute, so the test
            // does not depend on that child's name.
            XPathNavigator bk = new XPathDocument(file).CreateNavigator().SelectSingleNode("/GETBOOKLST/*/BOOK[@id=\"" + id + "\"]");
            Assert.Equal("VM|AS:100010", bk.SelectSingleNode("OPTIONS").Value);
            XPathNavigator voice = bk.SelectSingleNode("PAGE[@pageind=\"1\"]/VOICE[@section=\"2\"]");
            Assert.Equal("100010", voice.SelectSingleNode("STICKER").Value);
            Assert.Equal(2, voice.SelectSingleNode("LENGTH").ValueAsInt);
            Assert.Single(ServerXML.GetVoicesID("Animals", file));
            using (WebClient wc = new WebClient())
            {
                // The URL in the reply serves the uploaded WAV byte for byte, and the cover URL
                // serves the three bytes written above.
                Assert.Equal(File.ReadAllBytes(m_Files.Path2("voice.wav")), wc.DownloadData(voice.SelectSingleNode("URL").Value));
                Assert.Equal(new byte[] { 1, 2, 3 }, wc.DownloadData(book.BookCover));
            }
        }

        [Fact]
        public void SecondAddOfATitleGivesTheSameIdAsDuplicate()
        {
            Protocol p = Logon("alice", "secret");
            string id = AddBook(p, "Animals");
            // A second add of the same title fails but still reports the existing id, so callers
            // can reuse it.
            Assert.False(p.AddBook("Animals"));
            Assert.Contains("duplicate", p.GetLastResult);
            Assert.Equal(id, p.GetLastResult.Split(',')[1]);
            // Removing all voices succeeds on a book that has none.
            Assert.True(p.RemoveAllVoices(id));
        }

        [Fact]
        public void SharedBookShowsForOwnerAndBuddy()
        {
            Protocol alice = Logon("alice", "secret");
            Protocol bob = Logon("bob", "secret2");
            string id = AddBook(alice, "Animals");
            Assert.True(alice.AddShare(id, "bob"));

            List<Buddy> bobs = BookList(bob);
            // Bob's list starts with his own entry, which has no books, followed by each buddy who
            // shares a book with him.
            Assert.Equal(2, bobs.Count);
            Assert.True(bobs[0].IsMySelf);
            Assert.Empty(bobs[0].BuddyBooks);
            Assert.Equal("alice", bobs[1].BuddyDisplayName);
            Assert.Equal("Animals", Assert.Single(bobs[1].BuddyBooks).BookTitle);
            int bobID = Convert.ToInt32(bobs[0].CusID);
            // In the owner's list, SharedBuddyList holds the buddy's CusID as an integer.
            Assert.Equal(new[] { bobID }, BookList(alice)[0].BuddyBooks[0].SharedBuddyList.ToArray());

            Assert.True(alice.RemoveShare(id, "bob"));
            // Once the share is removed, alice drops out of bob's list altogether.
            Assert.Single(BookList(bob));
            // Only the owner can remove a book.
            Assert.False(bob.RemoveBook(id));
        }

        [Fact]
        public void InvitationIsPendingUntilAccepted()
        {
            Protocol alice = Logon("alice", "secret");
            Protocol bob = Logon("bob", "secret2");
            // The last argument decides whether pending entries are included: the test expects
            // false to return only accepted buddies and true to add invitations in either
            // direction.
            List<Buddies> found = Buddies.ImportFromXML(Save(alice.FindBuddy("bob@lanrinor.example"), "find.xml"), "/FINDBUDDIES", true);
            Assert.Equal("bob", Assert.Single(found).Name);
            Assert.True(alice.InviteBuddy(found[0].CusID));

            string file = Save(bob.GetBuddysList(), "_abcbuddy.xml");
            Assert.Empty(Buddies.ImportFromXML(file, "/GETBUDDIES", false));
            Buddies inviter = Assert.Single(Buddies.ImportFromXML(file, "/GETBUDDIES", true));
            // IsWaitingForMe is true on the invited side and false on the inviter's side, as the
            // next check shows.
            Assert.True(inviter.IsWaitingForMe);
            Assert.Equal("alice", inviter.Name);
            Assert.False(Assert.Single(Buddies.ImportFromXML(Save(alice.GetBuddysList(), "a.xml"), "/GETBUDDIES", true)).IsWaitingForMe);

            // Bob accepts by inviting alice back with her CusID, after which she appears among his
            // accepted buddies.
            Assert.True(bob.InviteBuddy(inviter.CusID));
            Assert.Equal("alice", Assert.Single(Buddies.ImportFromXML(Save(bob.GetBuddysList(), "b.xml"), "/GETBUDDIES", false)).Name);
            // Removing by name clears the link on both sides, so even alice's list with pending
            // entries is empty.
            bob.RemoveBuddy("alice");
            Assert.Empty(Buddies.ImportFromXML(Save(alice.GetBuddysList(), "c.xml"), "/GETBUDDIES", true));
        }

        [Fact]
        public void RemovedBookLeavesTheList()
        {
            Protocol p = Logon("alice", "secret");
            string id = AddBook(p, "Animals");
            // The ampersand checks that a title with an XML-special character comes back intact
            // through the saved reply.
            AddBook(p, "Birds & Bees");
            Assert.True(p.RemoveBook(id));
            // Index 0 is the caller's own entry, which holds her books.
            Assert.Equal("Birds & Bees", Assert.Single(BookList(p)[0].BuddyBooks).BookTitle);
        }

        [Fact]
        public void CallAfterLogoutIsATimedOutSession()
        {
            Protocol p = Logon("alice", "secret");
            Assert.True(p.Logout());
            Assert.False(p.IsLogin);
            // The main window only calls while logged in; the server refuses the closed session.
            p.IsLogin = true;
            p.GetBookList();
            // A refused call on a closed session is reported as a session timeout, with the
            // connect-timeout message.
            Assert.True(p.IsSessionTimeOut);
            Assert.Equal(Properties.Resources.ERR_CONNECT_TIMEOUT, p.ErrorMessage);
        }
    }
}
