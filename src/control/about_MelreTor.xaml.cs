/*
 * Shows a closable about window with version, build and edition text. A null version or build
 * collapses its text block, and bHome picks the home or corporate resource text for the edition
 * line, with corporate as the default.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace lanriNor.control
{
    /// <summary>
    /// about_MelreTor.xaml 的互動邏輯
    /// </summary>
    public partial class about_MelreTor : Window
    {
        public about_MelreTor(string sVersion, string sBuildDate, bool bHome = false)
        {
            this.InitializeComponent();

            if (sVersion == null)
            {
                strVersion.Visibility = Visibility.Collapsed;
            }
            else
            {
                strVersion.Text = sVersion;
            }

            if (sBuildDate == null)
            {
                strBuild.Visibility = Visibility.Collapsed;
            }
            else
            {
                strBuild.Text = sBuildDate;
            }

            // Only this flag chooses the edition text; nothing else in the window changes with it.
            if (bHome)
            {
                strCusVersion.Text = Properties.Resources.TXT_HOME;
            }
            else
            {
                strCusVersion.Text = Properties.Resources.TXT_CORP;
            }
        }

        /// <summary>
        /// A left click anywhere closes the window, as the button does.
        /// </summary>
        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            this.Close();
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
