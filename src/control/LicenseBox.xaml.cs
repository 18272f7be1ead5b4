/*
 * Shows an RTF license text, lets the user switch its language by clicking images, and offers
 * Confirm only after the acceptance box is ticked. The chosen culture name is kept in Lang, and
 * DialogResult tells the caller whether the license was accepted. Clicking an image changes the
 * thread's UI culture and reloads every label and the license file from the resources for that
 * culture.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.IO;
using lanriNor.Properties;
using System.Threading;
using System.Globalization;


namespace lanriNor.control
{
    public partial class LicenseBox : Window
    {
        /// <summary>
        /// Culture name of the last language image clicked; stays empty if none was.
        /// </summary>
        public String Lang = "";
        public LicenseBox()
        {
            InitializeComponent();            
        }

        private void Win_Close_Click(object sender, RoutedEventArgs e)
        {
            // In a window opened with ShowDialog, setting DialogResult also closes it.
            DialogResult = false;
        }

        private void Win_Confirm_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Confirm appears only through AcceptedLic_Checked, once the user ticks the checkbox.
            Win_Confirm.Visibility = Visibility.Collapsed;
            this.AcceptedLic.IsChecked = false;
        }
        public Boolean LoadLicenseFile(String LicFile)
        {
            try
            {
                // Opened read-only with FileShare.Read so that other readers of the file are not
                // blocked.
                using (Stream tReader = new FileStream(LicFile, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    // Loading through the selection replaces the selected content with the RTF.
                    LicBox.Selection.Load(tReader, DataFormats.Rtf);
                    LicBox.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
                }
            }
            catch
            {
                // Any failure to open or parse the file yields false.
                return false;
            }
            return true;
        }

        private void AcceptedLic_Checked(object sender, RoutedEventArgs e)
        {
            // When IsChecked is false or null, Confirm is collapsed.
            Win_Confirm.Visibility = 
                (this.AcceptedLic.IsChecked == true)? 
                Visibility.Visible : Visibility.Collapsed;
        }

        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ButtonState == MouseButtonState.Pressed)
                this.DragMove();
        }

        private void Image_MouseDown(object sender, MouseButtonEventArgs e)
        {
            Image img = sender as Image;
            if (img != null)
            {
                // The image's Tag holds a culture name such as "en-US"; a name CultureInfo does
                // not recognise makes it throw.
                String lang = img.Tag.ToString();
                // Changing the UI culture makes the following resource lookups return that
                // language's strings and license file.
                Thread.CurrentThread.CurrentUICulture = new CultureInfo(lang);
                Label1.Text = Properties.Resources.MSG_ENDUSER_LICENSE;
                Label2.Text = Properties.Resources.MSG_READ_LICENSE;
                LoadLicenseFile(Properties.Resources.FILE_LICENSE);
                AcceptedLicText.Text = Properties.Resources.MSG_I_ACCPET_LICENSE;
              
                TIPOK.Text = Properties.Resources.TP_MAIN_CONFIRM_HEADER;
                TIPOK1.Text = Properties.Resources.TP_MAIN_CONFIRM_CONTENT;
                TIPClose.Text = Properties.Resources.TP_MAIN_CLOSE_HEADER;
                TIPClose1.Text = Properties.Resources.TP_MAIN_CLOSE_CONTENT;              
                Lang = lang;

            }
            // Marked handled so the mouse-down stops bubbling up from the image.
            e.Handled = true;
        }
    }
}
