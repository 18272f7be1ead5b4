using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using Dropbox.Api;

namespace lanriNor.dropbox
{
    /// <summary>
    /// Dropbox_login.xaml 的相互作用逻辑
    /// </summary>
    public partial class dropbox_login : Window
    {
        /// <summary>
        /// Set just before the window closes; stays null if the window closes without a token.
        /// </summary>
        public string AccessToken;

        public dropbox_login()
        {
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // With no token saved in settings, the sign-in flow runs; otherwise the saved token is
            // used directly to list files.
            if (string.IsNullOrEmpty(Properties.Settings.Default.DP_ACCESS_TOKEN))
            {
                GetAccessToken();
            }
            else
            {
                GetFiles();
            }
        }

        private const string c_AppKey = "lanrinor";
        private const string c_RedirectUri = "https://lanrinor.example/dropbox";

        private void GetAccessToken()
        {
            Browser.Navigate(DropboxOAuth2Helper.GetAuthorizeUri(OAuthResponseType.Token, c_AppKey, new Uri(c_RedirectUri)));
        }

        /// <summary>
        /// The saved token is taken as it is and the window closes.
        /// </summary>
        private void GetFiles()
        {
            AccessToken = Properties.Settings.Default.DP_ACCESS_TOKEN;
            this.Close();
        }

        /// <summary>
        /// A navigation to an address holding the token fragment takes the token, is cancelled and
        /// closes the window; every other navigation goes on.
        /// </summary>
        private void Browser_Navigating(object sender, NavigatingCancelEventArgs e)
        {
            try
            {
                var token = DropboxOAuth2Helper.ParseTokenFragment(e.Uri);
                AccessToken = token.AccessToken;
            }
            catch (ArgumentException)
            {
                return;
            }
            e.Cancel = true;
            this.Close();
        }

        private void Browser_LoadCompleted(object sender, NavigationEventArgs e)
        {
            var codeInput = (mshtml.HTMLInputElement)(Browser.Document as mshtml.HTMLDocument).getElementById("auth-code-input");
            if (codeInput != null)
            {
                // The code page's address may hold no token fragment; the code input's value is
                // taken in any case.
                try
                {
                    var token = DropboxOAuth2Helper.ParseTokenFragment(e.Uri);
                    AccessToken = token.AccessToken;
                }
                catch (ArgumentException)
                {
                }
                AccessToken = codeInput.value;

                this.Close();
            }
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
