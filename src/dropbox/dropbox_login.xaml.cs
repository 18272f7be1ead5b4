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
        /// Set just before the window closes; stays null if the window closes without finding the
        /// code input.
        /// </summary>
        public string AccesssToken;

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

        private void GetAccessToken()
        {
        }

        /// <summary>
        /// The finally block runs even after the catch returns, so every navigation is cancelled
        /// and the window closes, whether or not the URI held a token fragment.
        /// </summary>
        private void Browser_Navigating(object sender, NavigatingCancelEventArgs e)
        {
            try
            {
                var token = DropboxOAuth2Helper.ParseTokenFragment(e.Uri);
            }
            catch (ArgumentException)
            {
                return;
            }
            finally
            {
                e.Cancel = true;
                this.Close();
            }
        }

        private void Browser_LoadCompleted(object sender, NavigationEventArgs e)
        {
            var codeInput = (mshtml.HTMLInputElement)(Browser.Document as mshtml.HTMLDocument).getElementById("auth-code-input");
            if (codeInput != null)
            {
                var token = DropboxOAuth2Helper.ParseTokenFragment(e.Uri);
                AccesssToken = token.AccessToken;
                AccesssToken = codeInput.value;

                this.Close();
            }
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
