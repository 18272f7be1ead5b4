/*
 * Opens a browser window on the user-info page after copying the caller's cookies for the server
 * into the WinINet cookie store, so the page loads in the signed-in session. Window_Loaded does
 * the setup in a fixed order: certificate callback, cookies, then Source. Afterwards the Navigated
 * and LoadCompleted handlers look for a last-update marker in the page and put its text into the
 * window title.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Navigation;
using System.Net;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;
using System.Security.Cryptography;
using System.Runtime.InteropServices;

namespace lanriNor.control
{
    /// <summary>
    /// BrowserBox.xaml 的互動邏輯
    /// </summary>
    public partial class BrowserBox : Window
    {
        /// <summary>
        /// Must be assigned before the window loads, because Window_Loaded reads the cookies for
        /// the server address from it.
        /// </summary>
        public CookieContainer Cookie;      
        public BrowserBox()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The WinINet call stores a cookie for the given address, where the hosted browser's
        /// requests pick it up, and returns false when the cookie is not stored.
        /// </summary>
        [DllImport("wininet.dll", SetLastError = true, CharSet = CharSet.Auto)]
        public static extern bool InternetSetCookie(string UrlName, string CookieName,string CookieValue);

        /// <summary>
        /// 储存cookie
        /// </summary>
        /// <param name="cookieco">cookie集合</param>
        public void setbrowsercookie(CookieCollection cookieco)
        {
            // A null or empty collection stores nothing; otherwise each cookie is stored under the
            // server address, not under its own domain or path.
            if (cookieco != null && cookieco.Count > 0)
            {
                foreach (Cookie item in cookieco)
                {
                    BrowserBox.InternetSetCookie(GlobalVar.SERVER_URL, item.Name, item.Value);
                }
            }
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Replaces the process-wide callback for .NET web requests, which then accept only
            // certificates with no policy errors.
            ServicePointManager.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback(BrowserBox.ValidateServerCertificate);

            //將cookie放在瀏覽器
            setbrowsercookie(Cookie.GetCookies(new Uri(GlobalVar.SERVER_URL)));

            // Set after the cookies so that the first request already carries them.
            webB.Source = new Uri(GlobalVar.USERINFO_URL);

        }

        private void webB_Navigating(object sender, NavigatingCancelEventArgs e)
        {

        }

        private void webB_Navigated(object sender, NavigationEventArgs e)
        {
            if (e.WebResponse != null)
            {
                using (Stream stream = e.WebResponse.GetResponseStream())
                {
                    string strResult = new StreamReader(stream).ReadToEnd();

                    //存取檔案（時間）
                    int index = strResult.IndexOf(@"<!--lastupdate");
                    if (index >= 0)
                    {
                        // The title becomes everything from the comment marker to the end of the
                        // page, marker included; LoadCompleted runs after this and may replace it.
                        this.Title = strResult.Substring(index);
                    }
                }
            }
        }

        public static bool ValidateServerCertificate(object sender,
                X509Certificate certificate, X509Chain chain,
                        SslPolicyErrors sslPolicyErrors)
        {
            return sslPolicyErrors == SslPolicyErrors.None;
        }

        private void webB_LoadCompleted(object sender, NavigationEventArgs e)
        {
            //對网页请求的版本
            dynamic doc = webB.Document;
            // The HTML is searched as the browser serializes it, so the marker below must match
            // that text exactly, case included.
            string everything = doc.documentElement.InnerHtml as string;

            string beginStr = "<DIV class=hidden title=lastupdate>";
            int begin = everything.IndexOf(beginStr);
            // end is counted from after the marker, so it is the text length: marker at 10, 35
            // characters long, "abcd" then "</DIV>" gives Substring(45, 4). Without the marker or
            // its closing tag the title is left as it is.
            int end = (begin >= 0) ? everything.Substring(begin + beginStr.Length).IndexOf("</DIV>") : -1;

            if (begin >= 0 && end >= 0)
            {
                this.Title = everything.Substring(begin + beginStr.Length, end);
            }
        }

        private void webB_SourceUpdated(object sender, DataTransferEventArgs e)
        {

        }
    }
}
