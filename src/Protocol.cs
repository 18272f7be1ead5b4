/*
 * Sends a form-POST protocol to one server chosen from a list of addresses. Callers add candidate
 * addresses through SetURL, then CheckSerialNumber or Logon walks that list and settles on one
 * address and one cookie container; every later request goes to that address with those cookies.
 * Most calls build an "action=..." URL-encoded body and send it through PostMessage, or build a
 * multipart body for file uploads. Each stores the raw reply in lastResult, which GetErrorCode,
 * IsSessionTimeOut and ErrorMessage read as comma-separated fields. A successful logon starts a
 * timer that logs on again with the stored credentials after 20 minutes, keeping the same cookies.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Net;

using System.IO;
using System.Collections.Specialized;
using System.Security.Cryptography;
using System.Threading;
using lanriNor.Properties;
using Ionic.Zip;


namespace lanriNor
{
    public class Protocol
    {
        /// <summary>
        /// Logon picks its message from this array: index 0 when GetErrorCode yields 0 (second
        /// reply field missing or not a number), index 1 for any other code.
        /// </summary>
        private readonly string[] ERR_LOGIN = {
                                                  Resources.ERR_LOGIN,
                                                  Resources.ERR_UINACTIVE
                                              };

        private readonly string[] ERR_ADDBOOK =
            {
                ""                                                 
            };

        private readonly string[] ERR_GETLIST =
            {
                ""
            };


        private readonly string[] ERR_UPLOADVOICE =
            {
                ""
            };

        /// <summary>
        /// Session cookies shared by every request. CheckSerialNumber replaces the container on
        /// each attempt, and so does a Logon that is not a relogin; a relogin keeps it.
        /// </summary>
        private CookieContainer _Cookie;

        private WebProxy _proxy = new WebProxy();
        private WebClient wc = new WebClient();

        /// <summary>
        /// Raw reply text or exception message of the most recent call, or "Connect first" when a
        /// call was refused for lack of a session; the error properties parse this value.
        /// </summary>
        private string lastResult;
        /// <summary>
        /// Address every request goes to. Only the loops in CheckSerialNumber and Logon assign it,
        /// so one of them must run before PostMessage or an upload can reach a server.
        /// </summary>
        private string url;
        private string _tmpfile = System.IO.Path.Combine(System.IO.Path.GetTempPath(), System.IO.Path.GetRandomFileName());
        /// <summary>
        /// Candidate server addresses, tried in the order they were added.
        /// </summary>
        private List<string> urlist = new List<string>();

        public CookieContainer MyCookie
        {
            get { return _Cookie; }
        }

        /// <summary>
        /// Write-only. Each assignment appends another address, so assigning the same address twice
        /// makes the loops try it twice.
        /// </summary>
        public string SetURL
        {
            set { urlist.Add(value); }
        }

        public string GetLastResult
        {
            get { return lastResult; }
        }

        /// <summary>
        /// Parses the second comma-separated field of lastResult as an integer. For "failure,-3,x"
        /// it returns -3; for a reply with no comma, or "failure,abc", it returns 0.
        /// </summary>
        public int GetErrorCode
        {
            get 
            { 
                int ret = 0;

                string[] sp = lastResult.Split(',');
                if (sp.Length > 1)
                {
                    try
                    {
                        ret = Convert.ToInt32(sp[1]);
                    }
                    catch 
                    { 
                        ret = 0;
                    }
                }

                return ret;
            }
        }

        private CookieWebClient MyWebClient;
        public event System.Net.UploadProgressChangedEventHandler MyUploadProgressChanged;
        public event System.Net.UploadDataCompletedEventHandler MyUploadDataCompleted;

        /// <summary>
        /// True only when the reply has at least three fields, the first contains "failure" and the
        /// second contains "-3". So "failure,-3,x" is a timeout, while "failure,-3" with only two
        /// fields is not.
        /// </summary>
        public bool IsSessionTimeOut
        {
            get {
                string[] sp = lastResult.Split(',');
                if (sp.Length > 2 && sp[0].Contains("failure") && sp[1].Contains("-3"))
                    return true;

                return false;
            }
        }

        /// <summary>
        /// Returns the stored message when one is set. Otherwise, if the second reply field is
        /// exactly "-3", it stores the connect-timeout resource text and returns it. The stored
        /// value persists until Logon or CheckSerialNumber overwrite it.
        /// </summary>
        public string ErrorMessage
        {
            get
            {
                if (string.IsNullOrEmpty(m_ErrMessage))
                {
                    string[] sp = lastResult.Split(',');
                    if (sp.Length > 1)
                    {
                        string code = sp[1];
                        if (code == "-3")
                        {
                            m_ErrMessage = Resources.ERR_CONNECT_TIMEOUT;
                        }
                    }
                }
                return m_ErrMessage;
            }
        }

        /// <summary>
        /// Set by exceptions in the address loops, by Logon's ERR_LOGIN choice and by
        /// ErrorMessage's timeout case.
        /// </summary>
        private string m_ErrMessage;
        /// <summary>
        /// Username and password are kept only after a successful logon, so Timer4Relogin can
        /// repeat it; Logon clears both before each attempt.
        /// </summary>
        private string m_Username;
        private string m_Password;
        /// <summary>
        /// Relogin timer. It is non-null only between a successful logon and the timer firing or
        /// Logout.
        /// </summary>
        private Timer m_Sessiontimer;
        /// <summary>
        /// Client version from the last non-relogin Logon, reused when the timer logs on again.
        /// </summary>
        private string m_CliVersion;
        /// <summary>
        /// Set by a successful Logon and cleared by Logout; the guarded calls test it before
        /// sending anything.
        /// </summary>
        public bool IsLogin;

        public Protocol()
        {
            // ServicePointManager is process-wide, so this callback applies to every
            // HttpWebRequest in the application, not only to this instance's requests.
            System.Net.ServicePointManager.ServerCertificateValidationCallback = CheckValidationResult;
        }

        private bool CheckValidationResult(object sender, System.Security.Cryptography.X509Certificates.X509Certificate certificate, System.Security.Cryptography.X509Certificates.X509Chain chain, System.Net.Security.SslPolicyErrors errors)
        {
            // A server certificate is accepted only when the platform reported no SSL policy
            // errors at all.
            return errors == System.Net.Security.SslPolicyErrors.None;
        }

        public bool NewCustomer(string username, string password, string email)
        { 
            // The password goes out as a lowercase hex MD5 digest, while username and email are
            // URL-encoded. There is no IsLogin check, but url must already be set by
            // CheckSerialNumber or Logon.
            string md5pwd = GetMd5Hash(MD5.Create(), password);
            string param = String.Format("action=NEWREG&username={0}&password={1}&email={2}", WebUtility.UrlEncode(username), md5pwd, WebUtility.UrlEncode(email));
            string strResult = PostMessage(param);

            lastResult = strResult;
            // Counts as success only when "success" occurs after the first character of the reply;
            // a reply that begins with it, or an exception message from PostMessage, yields false.
            return strResult.IndexOf("success") > 0;
        }

        public bool UpdateCustomerPassword(string password)
        { 
            // Relies on the session cookies in _Cookie to identify the account, and sends the new
            // password hashed the same way as at logon.
            string param = String.Format("action=UPDATECUS");

            string md5pwd = GetMd5Hash(MD5.Create(), password);
            param += String.Format("&password={0}", md5pwd);

            string strResult = PostMessage(param);
            lastResult = strResult;

            return strResult.IndexOf("success") > 0;
        }

        public bool UpdateCustomerDisplayName(string DisplayName)
        {
            string param = String.Format("action=UPDATECUS");

            // The display name is URL-encoded, so spaces and non-ASCII text survive the ASCII body
            // encoding in PostMessage.
            param += String.Format("&dispname={0}", WebUtility.UrlEncode(DisplayName));

            string strResult = PostMessage(param);
            lastResult = strResult;

            return strResult.IndexOf("success") > 0;
        }

        public bool UploadCustomerHeadImage(string fileName)
        { 
             if (!IsLogin)
            {
                lastResult = "Connect first";
                return false;
            }

            NameValueCollection nvc = new NameValueCollection();
            nvc.Add("action", "UPLOADCUSIMAGE");
            // Posts synchronously as multipart with the file under field "file". HttpUploadFile
            // has no try/catch, so a missing file or network error throws to the caller instead of
            // landing in lastResult.
            string strResult = HttpUploadFile(url, fileName, "file", "image/bmp", nvc);

            lastResult = strResult;
            return strResult.IndexOf("success") > 0;
        }



        private void RefreshSessionTimer()
        { 
            if(m_Sessiontimer != null)
            {                                      
                // 20 × 60000 ms = 1,200,000 ms is used as both due time and period; each call
                // restarts the countdown from now.
                int sessionCheckTime = 20 * 60000;//約定session時間為20分鐘
                m_Sessiontimer.Change(sessionCheckTime, sessionCheckTime);
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread when the relogin timer fires.
        /// </summary>
        private void Timer4Relogin(object state)
        { 
            if(m_Sessiontimer != null)
            {
                // The timer is disposed and nulled before logging on again. A successful relogin
                // creates a fresh timer; a failed one leaves none, and Logon has already cleared
                // the stored credentials.
                m_Sessiontimer.Dispose();
                m_Sessiontimer = null;
                if(!string.IsNullOrEmpty(m_Username) && !string.IsNullOrEmpty(m_Password))
                { 
                    // IsRelogin true makes Logon reuse the stored client version and keep the
                    // existing cookie container.
                    Logon(m_Username, m_Password, null, true);
                }
            }
        }

        /// <summary>
        /// Tries each address in urlist until one replies with "success". Each attempt uses a new
        /// cookie container, and the method leaves url pointing at the last address tried.
        /// </summary>
        public bool CheckSerialNumber(string stName, string stSerial, string stMachID)//called before login win load //毎次ID序號確認
        {
            string stResult;
            // Name, machine id and serial are inserted as given, without URL encoding.
            string stParam = "action=VERIFYSERIAL&userid=" + stName + "&machid=" + stMachID + "&serial=" + stSerial;
            byte[] bytes = System.Text.Encoding.ASCII.GetBytes(stParam);                    
            foreach(string urltmp in urlist)
            { 
                url = urltmp;
                try
                {

                    HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                    request.Timeout = 20000;//20s

                    // A fresh container per address, so cookies from an earlier address never
                    // carry over to the next.
                    _Cookie = new CookieContainer();
                    request.CookieContainer = _Cookie;

                    request.Method = "POST";
                    request.ContentType = "application/x-www-form-urlencoded";
                    request.ContentLength = bytes.Length;
                    using (Stream reqStream = request.GetRequestStream())
                    {
                        reqStream.Write(bytes, 0, bytes.Length);
                        reqStream.Close();
                    }
                    using (WebResponse rsp = request.GetResponse())
                    {
                        StreamReader sr = new StreamReader(rsp.GetResponseStream());
                        stResult = sr.ReadToEnd();//read back response
                        sr.Close();
                    }

                    lastResult = stResult;
                    // On success the loop exits with url still on this address. A non-success
                    // reply, unlike in Logon, falls through so the next address is tried.
                    if (stResult.IndexOf("success") > 0)
                    {
                        return true;
                    }
                }
                catch (Exception e)
                {
                    // A transport error is recorded in lastResult and m_ErrMessage, and the loop
                    // moves on to the next address.
                    lastResult = e.Message;
                    m_ErrMessage = e.Message;
                }
            }

            return false;

        }

        /// <summary>
        /// Picks the first address that answers. A reply without "success" stops the search because
        /// the server was reached; only exceptions move on to the next address.
        /// </summary>
        public bool Logon(string username, string password, string sClientVersion, bool IsRelogin = false)
        {
            string md5pwd = GetMd5Hash(MD5.Create(), password);

            // A relogin carries no version of its own, so the version saved by the last normal
            // logon is sent instead.
            if (IsRelogin)
            {
                sClientVersion = m_CliVersion;
            }
            else
            {
                m_CliVersion = sClientVersion;
            }

            string param = String.Format("action=LOGIN&username={0}&password={1}&ver={2}", WebUtility.UrlEncode(username), md5pwd, sClientVersion);
            byte[] bytes = System.Text.Encoding.ASCII.GetBytes(param);
            // Cleared up front so that if every attempt fails, no credentials remain for the
            // relogin timer to use.
            m_Username = "";
            m_Password = "";
            
            foreach(string urltmp in urlist)
            { 
                url = urltmp;
                try
                {

                    HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                    request.Timeout = 20000;//20s

                    // A relogin keeps the old container so the server can still match the existing
                    // session cookies.
                    if (!IsRelogin)
                    {
                        _Cookie = new CookieContainer();
                    }
                    request.CookieContainer = _Cookie;

                    request.Method = "POST";
                    request.ContentType = "application/x-www-form-urlencoded";
                    request.ContentLength = bytes.Length;
                    using (Stream reqStream = request.GetRequestStream())
                    {
                        reqStream.Write(bytes, 0, bytes.Length);
                        reqStream.Close();
                    }
                    string strResult;
                    using (WebResponse rsp = request.GetResponse())
                    {
                        StreamReader sr = new StreamReader(rsp.GetResponseStream());
                        strResult = sr.ReadToEnd();//read back response
                        sr.Close();
                    }

                    // Keeps the container that now holds any cookies set by the logon response,
                    // for PostMessage and the uploads.
                    _Cookie = request.CookieContainer;
                    if (strResult.IndexOf("success") > 0)
                    {
                        IsLogin = true;
                        // A logon while logged in replaces the relogin timer of the last one.
                        if (m_Sessiontimer != null)
                            m_Sessiontimer.Dispose();
                        // A timer built with only a callback does not fire until Change is called;
                        // RefreshSessionTimer arms it.
                        m_Sessiontimer = new Timer(Timer4Relogin);
                        RefreshSessionTimer();
                        // Credentials are saved only here, after success, so Timer4Relogin repeats
                        // only a logon that worked.
                        m_Username = username;
                        m_Password = password;
                        return true;
                    }

                    lastResult = strResult;

                    // GetErrorCode reads lastResult, so lastResult has to be assigned just before
                    // this check.
                    if (GetErrorCode == 0)
                    {                                                
                        m_ErrMessage = ERR_LOGIN[0];
                    }
                    else
                    {
                        m_ErrMessage = ERR_LOGIN[1];
                    }
                    break;//already use URL succeeded, but error returned
                }
                catch (Exception e)
                {
                    // A network or protocol exception leaves the loop running, so the next address
                    // gets a chance.
                    lastResult = e.Message;
                    m_ErrMessage = e.Message;
                }
            }

            // Reached when every address threw, when a server replied without "success", or when
            // urlist is empty; in the empty case lastResult is left unchanged.
            return false;
        }

        public bool Logout()
        {
            // The timer is stopped before the request so a pending relogin cannot log the session
            // back in after logout.
            if (m_Sessiontimer != null)
            {
                m_Sessiontimer.Dispose();
                m_Sessiontimer = null;
            }

            string param = String.Format("action=LOGOUT");
            string strResult = PostMessage(param);

            lastResult = strResult;
            // The flag is cleared whatever the server answered, so later guarded calls are refused
            // locally.
            IsLogin = false;
            return strResult.IndexOf("success") > 0;
        }

        public bool SetLock(string bookID, bool bLock, string Msg = null)
        { 
            if (!IsLogin)
            {
                lastResult = "Connect first";
                return false;
            }

            string param = String.Format("action=LOCK");
            param += String.Format("&bookid={0}", bookID);
            // Locking sends status "y" and unlocking "n".
            param += String.Format("&status={0}", bLock ? "y":"n");

            // A message is sent only when unlocking: a non-empty Msg is sent URL-encoded, an empty
            // string sends an empty msg field, and null sends no msg field. When locking, Msg is
            // ignored.
            if(!bLock && !string.IsNullOrEmpty(Msg))
            {
                param += String.Format("&msg={0}", WebUtility.UrlEncode(Msg));
            }else if(!bLock && Msg != null && Msg == "")//歸零
            {
                param +="&msg=";
            }

            string strResult = PostMessage(param);

            lastResult = strResult;
            return strResult.IndexOf("success") > 0;
        
        }

        /// <summary>
        /// Returns the raw reply text for the caller to parse, or null when not logged in.
        /// </summary>
        public string GetBookList()
        { 
            if (!IsLogin)
            {
                lastResult = "Connect first";
                return null;
            }

            string param = String.Format("action=GETBOOKLST");

            string strResult = PostMessage(param);

            lastResult = strResult;
            return strResult;
        }

        public bool AddBook(string bookTitle)
        {
            if (!IsLogin)
            {
                lastResult = "Connect first";
                return false;
            }

            string param = String.Format("action=ADDBOOK");

            param += String.Format("&booktitle={0}", WebUtility.UrlEncode(bookTitle));

            string strResult = PostMessage(param);

            lastResult = strResult;
            return strResult.IndexOf("success") > 0;
        }

        public bool UpdateBookOptions(string bookid, string sOptions)
        {
            if (!IsLogin)
            {
                lastResult = "Connect first";
                return false;
            }

            string param = String.Format("action=UPDATEBOOKOPTIONS");
            param += String.Format("&bookid={0}", bookid);
            // An empty options field is always sent. Any sOptions text is then appended verbatim,
            // so it must already be formatted as further "&name=value" pairs with values encoded
            // by the caller.
            param += String.Format("&options={0}", "");//no input maybe null
            if (!string.IsNullOrEmpty(sOptions))
            {
                param += sOptions;
            }                                    

            string strResult = PostMessage(param);

            lastResult = strResult;
            return strResult.IndexOf("success") > 0;
        }
        
        public bool UpdateBookTitle(string bookid, string bookTitle)
        {
            if (!IsLogin)
            {
                lastResult = "Connect first";
                return false;
            }

            // An empty or null title is refused locally, with no request made.
            if (string.IsNullOrEmpty(bookTitle))
            {
                lastResult = "No booktitle input";
                return false;
            }

            string param = String.Format("action=UPDATEBOOKTITLE");
            param += String.Format("&bookid={0}", bookid);
            param += String.Format("&booktitle={0}", WebUtility.UrlEncode(bookTitle));

            string strResult = PostMessage(param);

            lastResult = strResult;
            return strResult.IndexOf("success") > 0;
        }

     
        public bool UploadBookCover(string bookid, string fileName)
        {
            if (!IsLogin)
            {
                lastResult = "Connect first";
                return false;
            }

            NameValueCollection nvc = new NameValueCollection();
            nvc.Add("action", "UPLOADBOOKCOVER");
            nvc.Add("bookid", bookid);
            // Same synchronous multipart path as the head image, with the book id as an extra form
            // field.
            string strResult = HttpUploadFile(url, fileName, "file", "image/bmp", nvc);

            lastResult = strResult;
            return strResult.IndexOf("success") > 0;
        }

        public bool RemoveBook(string strBookID)
        {
            if (!IsLogin)
            {
                lastResult = "Connect first";
                return false;
            }

            string param = String.Format("action=REMOVEBOOK&bookid={0}", strBookID);

            string strResult = PostMessage(param);

            lastResult = strResult;
            return strResult.IndexOf("success") > 0;
        }

        public bool RemoveAllVoices(string strBookID)
        { 
              if (!IsLogin)
            {
                lastResult = "Connect first";
                return false;
            }

            string param = String.Format("action=REMOVEALLVOICES&bookid={0}", strBookID);

            string strResult = PostMessage(param);

            lastResult = strResult;
            return strResult.IndexOf("success") > 0;
        }

        /// <summary>
        /// Returns -1 when not logged in; otherwise returns the size in bytes of the multipart body
        /// queued for sending, not a server result. The outcome arrives later through
        /// MyUploadDataCompleted, and lastResult is not updated.
        /// </summary>
        public long UploadVoice(string bookid, string pageind, string sectionind, int soundlength, string fileName, string sticker = null)
        {
            if (!IsLogin)
            {
                lastResult = "Connect first";
                return -1;
            }

            NameValueCollection nvc = new NameValueCollection();
            nvc.Add("action", "UPLOADVOICE");
            nvc.Add("bookid", bookid);
            nvc.Add("pageindex", pageind);
            nvc.Add("section", sectionind);
            nvc.Add("soundlength", soundlength.ToString());
            // The sticker field is added only when it is non-empty.
            if (!string.IsNullOrEmpty(sticker))
            {
                nvc.Add("sticker", sticker);
            }

            return HttpUploadFileAsync(url, fileName, "file", "audio/wav", nvc);
        }

        public bool RemoveVoice(string strVoiceID)
        {
            if (!IsLogin)
            {
                lastResult = "Connect first";
                return false;
            }

            string param = String.Format("action=REMOVEVOICE&voiceid={0}", strVoiceID);

            string strResult = PostMessage(param);

            lastResult = strResult;
            return strResult.IndexOf("success") > 0;
        }
        
        /// <summary>
        /// Returns the raw reply, or null when not logged in.
        /// </summary>
        public string GetBuddysList()
        {
            if (!IsLogin)
            {
                lastResult = "Connect first";
                return null;
            }


            string param = String.Format("action=GETBUDDIES");

            string strResult = PostMessage(param);

            lastResult = strResult;
            return strResult;
        }

        public string FindBuddy(string username)
        {
            if (!IsLogin)
            {
                lastResult = "Connect first";
                return null;
            }

            // The search term is sent in the email field, URL-encoded.
            string param = String.Format("action=FINDBUDDIES&email={0}", WebUtility.UrlEncode(username));

            string strResult = PostMessage(param);

            lastResult = strResult;
            return strResult;
        }

        public bool InviteBuddy(string CusID)
        { 
            if (!IsLogin)
            {
                lastResult = "Connect first";
                return false;
            }

            string param = String.Format("action=INVITEBUDDY&cusid={0}", CusID);

            string strResult = PostMessage(param);

            lastResult = strResult;
            return strResult.IndexOf("success") > 0;
        }

        /// <summary>
        /// Unlike most removals, this returns the raw reply rather than a success flag, and null
        /// when not logged in.
        /// </summary>
        public string RemoveBuddy(string username)
        {
            if (!IsLogin)
            {
                lastResult = "Connect first";
                return null;
            }

            string param = String.Format("action=REMOVEBUDDY&name={0}", WebUtility.UrlEncode(username));

            string strResult = PostMessage(param);

            lastResult = strResult;
            return strResult;
        }

        public bool AddShare(string strBookID, string username)
        {
            if (!IsLogin)
            {
                lastResult = "Connect first";
                return false;
            }

            string param = String.Format("action=ADDSHARE&bookid={0}", strBookID);

            // The share target's name is URL-encoded; the book id is sent as given.
            param += String.Format("&shareuser={0}", WebUtility.UrlEncode(username));

            string strResult = PostMessage(param);

            lastResult = strResult;
            return strResult.IndexOf("success") > 0;
        }

        public bool RemoveShare(string strBookID, string username)
        {
            if (!IsLogin)
            {
                lastResult = "Connect first";
                return false;
            }

            string param = String.Format("action=REMOVESHARE&bookid={0}", strBookID);

            param += String.Format("&shareuser={0}", WebUtility.UrlEncode(username));

            string strResult = PostMessage(param);

            lastResult = strResult;
            return strResult.IndexOf("success") > 0;
        }

        public bool BookDownloaded(string strBookID)
        { 
             if (!IsLogin)
            {
                lastResult = "Connect first";
                return false;
            }

            // Reports a completed download of the given book.
            string param = String.Format("action=BOOKDOWNLOADED&bookid={0}", strBookID);

            string strResult = PostMessage(param);

            lastResult = strResult;
            return strResult.IndexOf("success") > 0;
        }

        public bool InviteEmail(string stName, string stEmail)
        {
            if (!IsLogin)
            {
                lastResult = "Connect first";
                return false;
            }
            // Name and email are both URL-encoded before being added to the body.
            string param = String.Format("action=INVITEREG&name={0}", WebUtility.UrlEncode(stName));
            param += String.Format("&email={0}", WebUtility.UrlEncode(stEmail));


            string strResult = PostMessage(param);

            lastResult = strResult;
            return strResult.IndexOf("success") > 0;

        }


        /// <summary>
        /// Sends one URL-encoded form body to the current url with the session cookies and a 20 s
        /// timeout. Any exception is caught and its message returned as the result, so callers
        /// treat it like a non-success reply.
        /// </summary>
        private string PostMessage(string param)
        {
            // ASCII is enough here because the callers URL-encode free text.
            byte[] bytes = System.Text.Encoding.ASCII.GetBytes(param);

            string strResult;
            try
            {

                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                request.Timeout = 20000;//20s
                // Sharing _Cookie lets the server see the session set up by Logon or
                // CheckSerialNumber.
                request.CookieContainer = _Cookie;

                request.Method = "POST";
                request.ContentType = "application/x-www-form-urlencoded";
                request.ContentLength = bytes.Length;
                using (Stream reqStream = request.GetRequestStream())
                {
                    reqStream.Write(bytes, 0, bytes.Length);
                }
                using (WebResponse rsp = request.GetResponse())
                {
                    StreamReader sr = new StreamReader(rsp.GetResponseStream());
                    strResult = sr.ReadToEnd();//read back response
                    sr.Close();
                }
            }
            catch (Exception e)
            {
                // On failure the result is the exception text, which the calling method then
                // stores in lastResult.
                strResult = e.Message;
            }

            return strResult;
        }


        /// <summary>
        /// Builds the whole multipart body in memory and starts a non-blocking upload through a new
        /// CookieWebClient. It returns the body length right away; progress and completion come
        /// through the forwarded events.
        /// </summary>
        public long HttpUploadFileAsync(string url, string file, string paramName, string contentType, NameValueCollection nvc)
        {
            // Each call replaces MyWebClient with a new client and attaches both forwarding
            // handlers to it.
            MyWebClient = new CookieWebClient();
            MyWebClient.UploadProgressChanged += new System.Net.UploadProgressChangedEventHandler(MyWebClient_UploadProgressChanged);
            MyWebClient.UploadDataCompleted += new System.Net.UploadDataCompletedEventHandler(MyWebClient_UploadDataCompleted);

            // The boundary uses the current tick count in hex, so successive uploads get different
            // boundaries.
            string boundary = "---------------------------" + DateTime.Now.Ticks.ToString("x");
            byte[] separator = System.Text.Encoding.ASCII.GetBytes("\r\n--" + boundary + "\r\n");

            MyWebClient.Headers.Add("Content-Type", "multipart/form-data; boundary=" + boundary);
            MyWebClient.Headers.Add("KeepAlive", "true");
            // The form fields are also added as request headers, on top of appearing as parts in
            // the body.
            MyWebClient.Headers.Add(nvc);
            MyWebClient.Credentials = CredentialCache.DefaultCredentials;

            // Hands the client the session cookie container used by the rest of the protocol.
            MyWebClient.MyCookieContainer = _Cookie;
            //-------构建数据包
            MemoryStream memStream = new MemoryStream();

            //页面请求中的各个参数
            string formdataTemplate = "Content-Disposition: form-data; name=\"{0}\"\r\n\r\n{1}";

            // Each field is written as a separator line, a Content-Disposition header, a blank
            // line and the value in UTF-8, with no trailing newline because the next separator
            // begins with CRLF.
            foreach (string key in nvc.Keys)
            {
                memStream.Write(separator, 0, separator.Length);
                string formitem = string.Format(formdataTemplate, key, nvc[key]);
                byte[] formitembytes = System.Text.Encoding.UTF8.GetBytes(formitem);
                memStream.Write(formitembytes, 0, formitembytes.Length);

            }

            memStream.Write(separator, 0, separator.Length);

            //提交的文件
            string filedata = string.Format("Content-Disposition: form-data; name=\"{0}\"; filename=\"{1}\"\r\nContent-Type: {2}\r\n\r\n", paramName, file, contentType);
            byte[] filedatabytes = System.Text.Encoding.UTF8.GetBytes(filedata);
            memStream.Write(filedatabytes, 0, filedatabytes.Length);

            FileStream fileStream = new FileStream(file, FileMode.Open, FileAccess.Read);
            byte[] buffer = new byte[4096];
            int bytesRead = 0;
            // Copies the file in 4096-byte chunks; Read returns 0 only at end of file, which ends
            // the loop.
            while ((bytesRead = fileStream.Read(buffer, 0, buffer.Length)) != 0)
            {
                memStream.Write(buffer, 0, bytesRead);
            }

            //关闭文件流
            fileStream.Close();

            //数据包添加结束符
            byte[] endbytes = System.Text.Encoding.ASCII.GetBytes("\r\n--" + boundary + "--\r\n");
            // The closing boundary carries a trailing "--" to mark the end of the multipart body.
            memStream.Write(endbytes, 0, endbytes.Length);

            memStream.Seek(0, SeekOrigin.Begin);

            byte[] postdata = memStream.ToArray();
            MyWebClient.UploadDataAsync(new Uri(url), "POST", postdata);
            // Returns the total body size, which callers can compare with the progress event's
            // byte counts.
            return postdata.Length;
        }

        /// <summary>
        /// Relays the client's completion event to subscribers of MyUploadDataCompleted, if any.
        /// </summary>
        private void MyWebClient_UploadDataCompleted(object sender, UploadDataCompletedEventArgs e)
        {
            if(MyUploadDataCompleted != null)
            {
                MyUploadDataCompleted.Invoke(sender, e);
            }
        }

        /// <summary>
        /// Relays the client's progress event to subscribers of MyUploadProgressChanged, if any.
        /// </summary>
        private void MyWebClient_UploadProgressChanged(object sender, UploadProgressChangedEventArgs e)
        {
            if(MyUploadProgressChanged != null)
            {
                MyUploadProgressChanged.Invoke(sender, e);
            }
        }

        /// <summary>
        /// Same multipart layout as HttpUploadFileAsync, streamed straight into the request and
        /// then read back synchronously. No timeout is set, and exceptions are not caught here.
        /// </summary>
        private string HttpUploadFile(string url, string file, string paramName, string contentType, NameValueCollection nvc)
        {
            string boundary = "---------------------------" + DateTime.Now.Ticks.ToString("x");
            byte[] separator = System.Text.Encoding.ASCII.GetBytes("\r\n--" + boundary + "\r\n");
            string strResult = "";

            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.ContentType = "multipart/form-data; boundary=" + boundary;
            request.Method = "POST";
            request.KeepAlive = true;
            request.CookieContainer = _Cookie;
            request.Credentials = CredentialCache.DefaultCredentials;

            // Opening the request stream before the body is written means no ContentLength is set
            // in advance.
            Stream requestStream = request.GetRequestStream();

            //页面请求中的各个参数
            string formdataTemplate = "Content-Disposition: form-data; name=\"{0}\"\r\n\r\n{1}";

            foreach (string key in nvc.Keys)
            {
                requestStream.Write(separator, 0, separator.Length);
                string formitem = string.Format(formdataTemplate, key, nvc[key]);
                byte[] formitembytes = System.Text.Encoding.UTF8.GetBytes(formitem);
                requestStream.Write(formitembytes, 0, formitembytes.Length);
                
            }
            
            requestStream.Write(separator, 0, separator.Length);

            //提交的文件
            string filedata = string.Format("Content-Disposition: form-data; name=\"{0}\"; filename=\"{1}\"\r\nContent-Type: {2}\r\n\r\n", paramName, file, contentType);
            byte[] filedatabytes = System.Text.Encoding.UTF8.GetBytes(filedata);
            requestStream.Write(filedatabytes, 0, filedatabytes.Length);

            FileStream fileStream = new FileStream(file, FileMode.Open, FileAccess.Read);
            byte[] buffer = new byte[4096];
            int bytesRead = 0;
            while ((bytesRead = fileStream.Read(buffer, 0, buffer.Length)) != 0)
            {
                requestStream.Write(buffer, 0, bytesRead);
            }

            fileStream.Close();

            byte[] endbytes = System.Text.Encoding.ASCII.GetBytes("\r\n--" + boundary + "--\r\n");
            requestStream.Write(endbytes, 0, endbytes.Length);
            // The request stream must be closed before GetResponse so the whole body is sent.
            requestStream.Close();

            WebResponse response = null;
            using (response = request.GetResponse())
            {
                StreamReader sr = new StreamReader(response.GetResponseStream());
                strResult = sr.ReadToEnd();
                sr.Close();
            }

            return strResult;
        }

        /// <summary>
        /// Puts several files into one multipart body named file0, file1, and so on, each followed
        /// by a boundary. It buffers everything in memory so ContentLength can be set before
        /// sending.
        /// </summary>
        private void UploadFilesToRemoteUrl(string url, string[] files, string logpath)
        { 
            long length = 0;

            string boundary = "----------------------------" + DateTime.Now.Ticks.ToString("x");


            HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create(url);
            httpWebRequest.ContentType = "multipart/form-data; boundary=" +
            boundary;
            httpWebRequest.Method = "POST";
            httpWebRequest.KeepAlive = true;
            httpWebRequest.Credentials =
            System.Net.CredentialCache.DefaultCredentials;
            Stream memStream = new System.IO.MemoryStream();
            byte[] boundarybytes = System.Text.Encoding.ASCII.GetBytes("\r\n--" +
            boundary + "\r\n");
            memStream.Write(boundarybytes, 0, boundarybytes.Length);
            length += boundarybytes.Length;
            string headerTemplate = "Content-Disposition: form-data; name=\"{0}\"; filename=\"{1}\"\r\n"
            + " Content-Type: application/octet-stream\r\n\r\n";
            
            for (int i = 0; i < files.Length; i++)
            {
                // The part name is "file" plus the index, so the first file is sent as "file0".
                string stTmp = string.Format(headerTemplate, "file" + i, files[i]);
                byte[] headerbytes =System.Text.Encoding.UTF8.GetBytes(stTmp);
                memStream.Write(headerbytes, 0, headerbytes.Length);

                length += headerbytes.Length;

                FileStream fileStream = new FileStream(files[i],FileMode.Open, FileAccess.Read);
                byte[] buffer = new byte[1024];
                int bytesRead = 0;
                while ((bytesRead = fileStream.Read(buffer, 0, buffer.Length)) != 0)
                {
                    memStream.Write(buffer, 0, bytesRead);
                    length += bytesRead;
                }
                memStream.Write(boundarybytes, 0, boundarybytes.Length);
                length += boundarybytes.Length;

                fileStream.Close();
            }

            // The buffered length is set before the request stream is opened, as HttpWebRequest
            // requires when a length is given.
            httpWebRequest.ContentLength = memStream.Length;
            
            Stream requestStream = httpWebRequest.GetRequestStream();

            // The position is rewound so the whole buffer can be read back into tempBuffer from
            // the first byte.
            memStream.Position = 0;
            byte[] tempBuffer = new byte[memStream.Length];
            memStream.Read(tempBuffer, 0, tempBuffer.Length);
            memStream.Close();
            requestStream.Write(tempBuffer, 0, tempBuffer.Length);
            requestStream.Close();

            WebResponse webResponse = httpWebRequest.GetResponse();
            string result = new StreamReader(webResponse.GetResponseStream()).ReadToEnd();
            webResponse.Close();
            httpWebRequest = null;
        }

        /// <summary>
        /// Hashes the UTF-8 bytes of input and returns 32 lowercase hex characters, two per byte of
        /// the 16-byte digest. A null hasher is replaced by a new MD5 instance.
        /// </summary>
        public static string GetMd5Hash(MD5 md5Hash, string input)
        {
            if (md5Hash == null)
                md5Hash = MD5.Create();

            // Convert the input string to a byte array and compute the hash.
            byte[] data = md5Hash.ComputeHash(System.Text.Encoding.UTF8.GetBytes(input));

            // Create a new Stringbuilder to collect the bytes
            // and create a string.
            StringBuilder sBuilder = new StringBuilder();

            // Loop through each byte of the hashed data 
            // and format each one as a hexadecimal string.
            for (int i = 0; i < data.Length; i++)
            {
                // "x2" pads each byte to two lowercase digits, so 10 becomes "0a" and every hash
                // has a fixed length.
                sBuilder.Append(data[i].ToString("x2"));
            }

            // Return the hexadecimal string.
            return sBuilder.ToString();
        }
    }
}
