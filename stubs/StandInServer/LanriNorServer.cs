// Stand-in for the product's server, which can't be had. It answers every action that the
// program's Protocol class sends, keeps users, books, shares and invitations in memory and the
// uploaded voices, covers and images as files, and serves those files under /files/. The session
// is kept in a cookie. Every reply that succeeds holds "success" after its first character; a
// failure reads "failure,<code>,<message>", with code -3 for a missing or ended session.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace StandInServer
{
    public class LanriNorServer
    {
        public const long DEFAULT_QUOTA = 100L * 1024 * 1024;
        private const string c_Cookie = "LNSESSION";
        // A 1x1 blank PNG: the head image of a user who has uploaded none.
        private static readonly byte[] c_DefaultImage = Convert.FromBase64String(
            "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mP8/5+hHgAHggJ/PchI7wAAAABJRU5ErkJggg==");

        private class User
        {
            public int Id;
            public string Name;
            public string Md5Password;
            public string Email;
            public string DispName;
            public string Image;
            public long Quota = DEFAULT_QUOTA;
        }

        private class Voice
        {
            public int Id;
            public int Page;
            public int Section;
            public int Length;
            public string Sticker;
            public string File;
        }

        private class Book
        {
            public int Id;
            public int OwnerId;
            public string Title;
            public string Cover;
            public string Options = "";
            public DateTime LastUpdate = DateTime.Now;
            public bool Locked;
            public string LockMsg;
            public int Downloads;
            public List<int> Shared = new List<int>();
            public List<Voice> Voices = new List<Voice>();
        }

        private class Link
        {
            public int From;
            public int To;
            public bool Accepted;
        }

        private readonly object m_Lock = new object();
        private readonly List<User> m_Users = new List<User>();
        private readonly List<Book> m_Books = new List<Book>();
        private readonly List<Link> m_Links = new List<Link>();
        private readonly Dictionary<string, int> m_Sessions = new Dictionary<string, int>();
        private readonly List<string> m_EmailInvitations = new List<string>();
        private readonly HttpListener m_Listener = new HttpListener();
        private readonly string m_Files;
        private int m_NextId = 1;

        public string BaseUrl { get; private set; }

        public LanriNorServer(int port, string dataFolder)
        {
            BaseUrl = "http://127.0.0.1:" + port + "/";
            m_Files = dataFolder;
            Directory.CreateDirectory(m_Files);
            File.WriteAllBytes(Path.Combine(m_Files, "default.png"), c_DefaultImage);
            m_Listener.Prefixes.Add(BaseUrl);
        }

        /// <summary>
        /// Adds an active account; the password is stored as the MD5 that the program sends.
        /// </summary>
        public void AddUser(string name, string password, string email)
        {
            lock (m_Lock)
            {
                NewUser(name, Md5(password), email);
            }
        }

        public void Start()
        {
            m_Listener.Start();
            Task.Run(Listen);
        }

        public void Stop()
        {
            m_Listener.Close();
        }

        private async Task Listen()
        {
            while (m_Listener.IsListening)
            {
                HttpListenerContext ctx;
                try
                {
                    ctx = await m_Listener.GetContextAsync();
                }
                catch (Exception)
                {
                    return;
                }
                _ = Task.Run(() => Serve(ctx));
            }
        }

        private void Serve(HttpListenerContext ctx)
        {
            try
            {
                if (ctx.Request.HttpMethod == "GET" && ctx.Request.Url.AbsolutePath.StartsWith("/files/"))
                {
                    string file = Path.Combine(m_Files, Path.GetFileName(ctx.Request.Url.AbsolutePath));
                    if (File.Exists(file))
                    {
                        byte[] data = File.ReadAllBytes(file);
                        ctx.Response.ContentLength64 = data.Length;
                        ctx.Response.OutputStream.Write(data, 0, data.Length);
                    }
                    else
                    {
                        ctx.Response.StatusCode = 404;
                    }
                    ctx.Response.Close();
                    return;
                }

                Dictionary<string, string> form = new Dictionary<string, string>();
                byte[] upload = null;
                string uploadName = null;
                byte[] body;
                using (MemoryStream ms = new MemoryStream())
                {
                    ctx.Request.InputStream.CopyTo(ms);
                    body = ms.ToArray();
                }
                string type = ctx.Request.ContentType ?? "";
                if (type.StartsWith("multipart/form-data"))
                {
                    ReadMultipart(body, type.Substring(type.IndexOf("boundary=") + 9), form, out upload, out uploadName);
                }
                else
                {
                    foreach (string pair in Encoding.UTF8.GetString(body).Split('&'))
                    {
                        string[] kv = pair.Split(new char[] { '=' }, 2);
                        if (kv[0].Length > 0)
                            form[WebUtility.UrlDecode(kv[0])] = kv.Length > 1 ? WebUtility.UrlDecode(kv[1]) : "";
                    }
                }

                string action = Get(form, "action");
                string reply;
                lock (m_Lock)
                {
                    reply = Answer(action, form, upload, uploadName, ctx);
                }
                byte[] bytes = Encoding.UTF8.GetBytes(reply);
                ctx.Response.ContentType = "text/xml; charset=utf-8";
                ctx.Response.ContentLength64 = bytes.Length;
                ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
                ctx.Response.Close();
            }
            catch (Exception)
            {
                try
                {
                    ctx.Response.StatusCode = 500;
                    ctx.Response.Close();
                }
                catch (Exception)
                {
                }
            }
        }

        private string Answer(string action, Dictionary<string, string> form, byte[] upload, string uploadName, HttpListenerContext ctx)
        {
            switch (action)
            {
                case "LOGIN":
                    return Login(form, ctx);
                case "NEWREG":
                    if (m_Users.Any(u => u.Name == Get(form, "username")))
                        return Failure(action, 2, "user exists");
                    NewUser(Get(form, "username"), Get(form, "password"), Get(form, "email"));
                    return Success(action);
                case "VERIFYSERIAL":
                    // The licence server of the corporate edition: no serial is accepted.
                    return Failure(action, 1, "invalid serial");
            }

            User me = SessionUser(ctx);
            if (me == null)
                return Failure(action, -3, "session timeout");

            Book book = null;
            if (form.ContainsKey("bookid"))
            {
                int id;
                Int32.TryParse(Get(form, "bookid"), out id);
                book = m_Books.FirstOrDefault(b => b.Id == id && b.OwnerId == me.Id);
            }

            switch (action)
            {
                case "LOGOUT":
                    m_Sessions.Remove(ctx.Request.Cookies[c_Cookie].Value);
                    return Success(action);
                case "GETBOOKLST":
                    return BookList(me);
                case "GETBUDDIES":
                    return BuddyList(me);
                case "FINDBUDDIES":
                    {
                        string key = Get(form, "email");
                        XElement root = new XElement("FINDBUDDIES");
                        foreach (User u in m_Users.Where(u => u.Id != me.Id && (String.Equals(u.Email, key, StringComparison.OrdinalIgnoreCase) || u.Name == key)))
                            root.Add(BuddyElement(u, "found"));
                        if (!root.HasElements)
                            return Failure(action, 1, "not found");
                        return root.ToString(SaveOptions.DisableFormatting);
                    }
                case "INVITEBUDDY":
                    {
                        User other = m_Users.FirstOrDefault(u => u.Id.ToString() == Get(form, "cusid"));
                        if (other == null || other.Id == me.Id)
                            return Failure(action, 1, "no such user");
                        Link link = FindLink(me.Id, other.Id);
                        if (link == null)
                            m_Links.Add(new Link() { From = me.Id, To = other.Id });
                        else if (link.To == me.Id)
                            link.Accepted = true;
                        return Success(action);
                    }
                case "REMOVEBUDDY":
                    {
                        User other = m_Users.FirstOrDefault(u => u.Name == Get(form, "name"));
                        if (other != null)
                            m_Links.RemoveAll(l => (l.From == me.Id && l.To == other.Id) || (l.From == other.Id && l.To == me.Id));
                        return Success(action);
                    }
                case "INVITEREG":
                    // No mail is sent from here: the invitation is only recorded.
                    m_EmailInvitations.Add(Get(form, "name") + "," + Get(form, "email"));
                    return Success(action);
                case "UPDATECUS":
                    if (form.ContainsKey("password"))
                        me.Md5Password = Get(form, "password");
                    if (form.ContainsKey("dispname"))
                        me.DispName = Get(form, "dispname");
                    return Success(action);
                case "UPLOADCUSIMAGE":
                    if (upload == null)
                        return Failure(action, 1, "no file");
                    me.Image = Save("u" + me.Id + "_" + (m_NextId++), uploadName, upload);
                    return Success(action);
                case "ADDBOOK":
                    {
                        string title = Get(form, "booktitle");
                        Book same = m_Books.FirstOrDefault(b => b.OwnerId == me.Id && b.Title == title);
                        if (same != null)
                            return Failure(action, same.Id, "duplicate");
                        Book nb = new Book() { Id = m_NextId++, OwnerId = me.Id, Title = title };
                        m_Books.Add(nb);
                        return Wrap(action, "success," + nb.Id + ",");
                    }
            }

            if (action == "REMOVEVOICE")
            {
                foreach (Book b in m_Books.Where(b => b.OwnerId == me.Id))
                {
                    Voice v = b.Voices.FirstOrDefault(x => x.Id.ToString() == Get(form, "voiceid"));
                    if (v != null)
                    {
                        DeleteFile(v.File);
                        b.Voices.Remove(v);
                        b.LastUpdate = DateTime.Now;
                        return Success(action);
                    }
                }
                return Failure(action, 1, "no such voice");
            }

            if (action == "BOOKDOWNLOADED")
            {
                Book seen = m_Books.FirstOrDefault(b => b.Id.ToString() == Get(form, "bookid") && (b.OwnerId == me.Id || b.Shared.Contains(me.Id)));
                if (seen == null)
                    return Failure(action, 1, "no such book");
                seen.Downloads++;
                return Success(action);
            }

            // Every other action works on one of the user's own books.
            if (book == null)
                return Failure(action, 1, "no such book");
            switch (action)
            {
                case "UPDATEBOOKOPTIONS":
                    book.Options = Get(form, "options");
                    break;
                case "UPDATEBOOKTITLE":
                    book.Title = Get(form, "booktitle");
                    break;
                case "UPLOADBOOKCOVER":
                    if (upload == null)
                        return Failure(action, 1, "no file");
                    DeleteFile(book.Cover);
                    book.Cover = Save("c" + book.Id + "_" + (m_NextId++), uploadName, upload);
                    break;
                case "UPLOADVOICE":
                    {
                        if (upload == null)
                            return Failure(action, 1, "no file");
                        int page = Convert.ToInt32(Get(form, "pageindex"));
                        int section = Convert.ToInt32(Get(form, "section"));
                        Voice old = book.Voices.FirstOrDefault(x => x.Page == page && x.Section == section);
                        if (old != null)
                        {
                            DeleteFile(old.File);
                            book.Voices.Remove(old);
                        }
                        Voice v = new Voice() { Id = m_NextId++, Page = page, Section = section, Length = Convert.ToInt32(Get(form, "soundlength")), Sticker = Get(form, "sticker") };
                        v.File = Save("v" + v.Id, uploadName, upload);
                        book.Voices.Add(v);
                        book.LastUpdate = DateTime.Now;
                        return Wrap(action, "success," + v.Id + ",");
                    }
                case "REMOVEALLVOICES":
                    foreach (Voice v in book.Voices)
                        DeleteFile(v.File);
                    book.Voices.Clear();
                    break;
                case "REMOVEBOOK":
                    foreach (Voice v in book.Voices)
                        DeleteFile(v.File);
                    DeleteFile(book.Cover);
                    m_Books.Remove(book);
                    return Success(action);
                case "LOCK":
                    book.Locked = Get(form, "status") == "y";
                    if (form.ContainsKey("msg"))
                        book.LockMsg = Get(form, "msg");
                    return Success(action);
                case "ADDSHARE":
                case "REMOVESHARE":
                    {
                        User other = m_Users.FirstOrDefault(u => u.Name == Get(form, "shareuser"));
                        if (other == null)
                            return Failure(action, 1, "no such user");
                        book.Shared.Remove(other.Id);
                        if (action == "ADDSHARE")
                            book.Shared.Add(other.Id);
                        return Success(action);
                    }
                default:
                    return Failure(action, 9, "unknown action");
            }
            book.LastUpdate = DateTime.Now;
            return Success(action);
        }

        private string Login(Dictionary<string, string> form, HttpListenerContext ctx)
        {
            User u = m_Users.FirstOrDefault(x => x.Name == Get(form, "username"));
            if (u == null || u.Md5Password != Get(form, "password"))
                return Failure("LOGIN", 0, "wrong user name or password");
            string session = Guid.NewGuid().ToString("N");
            m_Sessions[session] = u.Id;
            ctx.Response.AppendCookie(new Cookie(c_Cookie, session, "/"));
            return Success("LOGIN");
        }

        /// <summary>
        /// /GETBOOKLST/MYSELF holds the user's own books; each owner who shares books with the user
        /// has a BUDDY element of their own.
        /// </summary>
        private string BookList(User me)
        {
            XElement root = new XElement("GETBOOKLST");
            root.Add(OwnerElement("MYSELF", me, m_Books.Where(b => b.OwnerId == me.Id)));
            foreach (User other in m_Users.Where(u => u.Id != me.Id))
            {
                List<Book> shared = m_Books.Where(b => b.OwnerId == other.Id && b.Shared.Contains(me.Id)).ToList();
                if (shared.Count > 0)
                    root.Add(OwnerElement("BUDDY", other, shared));
            }
            return root.ToString(SaveOptions.DisableFormatting);
        }

        private XElement OwnerElement(string tag, User u, IEnumerable<Book> books)
        {
            XElement owner = new XElement(tag,
                new XAttribute("cusid", u.Id), new XAttribute("name", u.Name), new XAttribute("dispname", u.DispName),
                new XAttribute("email", u.Email), new XAttribute("image", FileUrl(u.Image ?? "default.png")),
                new XAttribute("quota", u.Quota));
            foreach (Book b in books)
            {
                XElement be = new XElement("BOOK", new XAttribute("id", b.Id),
                    new XAttribute("lastUpdate", b.LastUpdate.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture)),
                    new XAttribute("shared", String.Join(",", b.Shared)),
                    new XAttribute("locked", b.Locked ? "y" : "n"),
                    new XElement("TITLE", b.Title));
                if (b.Cover != null)
                    be.Add(new XElement("COVER_URL", FileUrl(b.Cover)));
                be.Add(new XElement("OPTIONS", b.Options));
                foreach (IGrouping<int, Voice> page in b.Voices.OrderBy(v => v.Page).ThenBy(v => v.Section).GroupBy(v => v.Page))
                {
                    XElement pe = new XElement("PAGE", new XAttribute("pageind", page.Key));
                    foreach (Voice v in page)
                    {
                        XElement ve = new XElement("VOICE", new XAttribute("id", v.Id), new XAttribute("section", v.Section),
                            new XElement("URL", FileUrl(v.File)), new XElement("LENGTH", v.Length));
                        if (!String.IsNullOrEmpty(v.Sticker))
                            ve.Add(new XElement("STICKER", v.Sticker));
                        pe.Add(ve);
                    }
                    be.Add(pe);
                }
                owner.Add(be);
            }
            return owner;
        }

        /// <summary>
        /// Status "accepted", "invited" (waiting for the buddy) or "waiting" (the buddy waits for
        /// this user's answer).
        /// </summary>
        private string BuddyList(User me)
        {
            XElement root = new XElement("GETBUDDIES");
            foreach (Link l in m_Links.Where(l => l.From == me.Id || l.To == me.Id))
            {
                User other = m_Users.First(u => u.Id == (l.From == me.Id ? l.To : l.From));
                root.Add(BuddyElement(other, l.Accepted ? "accepted" : (l.From == me.Id ? "invited" : "waiting")));
            }
            return root.ToString(SaveOptions.DisableFormatting);
        }

        private static XElement BuddyElement(User u, string status)
        {
            return new XElement("BUDDY", new XAttribute("cusid", u.Id), new XAttribute("name", u.Name),
                new XAttribute("email", u.Email), new XAttribute("status", status));
        }

        private Link FindLink(int a, int b)
        {
            return m_Links.FirstOrDefault(l => (l.From == a && l.To == b) || (l.From == b && l.To == a));
        }

        private User SessionUser(HttpListenerContext ctx)
        {
            Cookie c = ctx.Request.Cookies[c_Cookie];
            int id;
            if (c == null || !m_Sessions.TryGetValue(c.Value, out id))
                return null;
            return m_Users.First(u => u.Id == id);
        }

        private void NewUser(string name, string md5Password, string email)
        {
            m_Users.Add(new User() { Id = m_NextId++, Name = name, Md5Password = md5Password, Email = email, DispName = name });
        }

        private string Save(string stem, string uploadName, byte[] data)
        {
            string name = stem + Path.GetExtension(uploadName.Replace('\\', '/'));
            File.WriteAllBytes(Path.Combine(m_Files, name), data);
            return name;
        }

        private void DeleteFile(string name)
        {
            if (name != null)
                File.Delete(Path.Combine(m_Files, name));
        }

        private string FileUrl(string name)
        {
            return BaseUrl + "files/" + name;
        }

        private static string Get(Dictionary<string, string> form, string key)
        {
            string v;
            return form.TryGetValue(key, out v) ? v : "";
        }

        private static string Wrap(string action, string text)
        {
            return "<" + action + ">" + text + "</" + action + ">";
        }

        private static string Success(string action)
        {
            return Wrap(action, "success");
        }

        private static string Failure(string action, int code, string message)
        {
            return Wrap(action, "failure," + code + "," + message);
        }

        private static string Md5(string text)
        {
            return Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant();
        }

        /// <summary>
        /// Splits a multipart/form-data body into its fields and its one file.
        /// </summary>
        private static void ReadMultipart(byte[] body, string boundary, Dictionary<string, string> form, out byte[] file, out string fileName)
        {
            file = null;
            fileName = null;
            byte[] delimiter = Encoding.ASCII.GetBytes("\r\n--" + boundary);
            byte[] headerEnd = Encoding.ASCII.GetBytes("\r\n\r\n");
            int pos = IndexOf(body, delimiter, 0);
            while (pos >= 0)
            {
                int start = pos + delimiter.Length;
                if (start + 2 > body.Length || (body[start] == '-' && body[start + 1] == '-'))
                    break;
                start += 2;
                int next = IndexOf(body, delimiter, start);
                if (next < 0)
                    break;
                int hend = IndexOf(body, headerEnd, start);
                string headers = Encoding.UTF8.GetString(body, start, hend - start);
                byte[] content = new byte[next - hend - 4];
                Array.Copy(body, hend + 4, content, 0, content.Length);
                string name = HeaderValue(headers, "name");
                string fname = HeaderValue(headers, "filename");
                if (fname != null)
                {
                    file = content;
                    fileName = fname;
                }
                else if (name != null)
                {
                    form[name] = Encoding.UTF8.GetString(content);
                }
                pos = next;
            }
        }

        private static string HeaderValue(string headers, string key)
        {
            string marker = " " + key + "=\"";
            int i = headers.IndexOf(marker);
            if (i < 0)
                return null;
            i += marker.Length;
            return headers.Substring(i, headers.IndexOf('"', i) - i);
        }

        private static int IndexOf(byte[] data, byte[] pattern, int from)
        {
            for (int i = Math.Max(from, 0); i <= data.Length - pattern.Length; i++)
            {
                int j = 0;
                while (j < pattern.Length && data[i + j] == pattern[j])
                    j++;
                if (j == pattern.Length)
                    return i;
            }
            return -1;
        }
    }
}
