/*
 * Shows a closable about window with version and build text. A null argument collapses its text
 * block, while an empty string keeps the block visible but blank.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace lanriNor.control
{
    /// <summary>
    /// about.xaml 的互動邏輯
    /// </summary>
    public partial class about : Window
    {
        public about(string sVersion, string sBuildDate)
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
        }

        /// <summary>
        /// A left click anywhere on the window closes it, the same as the button.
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
