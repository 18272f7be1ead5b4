/*
 * Dialog for editing a buddy's display name, picture and password. On load it copies MyBuddy's
 * name, email and image path into the controls and public fields; clicking the picture lets the
 * user pick an image or one page of a PDF, which is resized, saved as a temp JPEG and shown.
 * Confirm checks any new password and closes with true only if the password, name or image differ,
 * leaving the results in Password, Displayname and HeadImage for the caller.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Shapes;
using System.Windows.Media.Imaging;
using Microsoft.VisualBasic;
using System.Diagnostics;
using Microsoft.Win32;

namespace lanriNor.network
{
    /// <summary>
    /// Interaction logic for UserInfo.xaml
    /// </summary>
    public partial class UserInfo : Window
    {
        /// <summary>
        /// Must be set before the window loads; when it is null the load handler leaves every
        /// control empty.
        /// </summary>
        public Buddy MyBuddy;
        public string HeadImage;
        public string Displayname;
        /// <summary>
        /// Stays empty unless both password boxes were filled and passed the checks in
        /// ButConfirm_Click.
        /// </summary>
        public string Password = "";
		
        public UserInfo()
        {
            InitializeComponent();
        }

		
        private void Window_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if ((e.ButtonState == MouseButtonState.Pressed) && (e.LeftButton == MouseButtonState.Pressed))
            {
                this.DragMove();
            }
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            e.Handled = true;

            if (MyBuddy == null)
                return;

            // Image
            HeadImage = MyBuddy.BuddyImage;

            // RENAME DISPLAYNAME
            Displayname = MyBuddy.BuddyDisplayName;
            UserNamebox.Text = Displayname;

            // DISPLAY EMAIL
            Acc_Email.Text = MyBuddy.BuddyEmail;

            // DISPLAY USER IMAGE
            BitmapImage src = new BitmapImage();
            src.BeginInit();
            // OnLoad reads the whole image during EndInit, so the file is not held open
            // afterwards.
            src.CacheOption = BitmapCacheOption.OnLoad;
            src.UriSource = new Uri(HeadImage, UriKind.RelativeOrAbsolute);
            src.EndInit();

            // Image
            User_Pic.Stretch = Stretch.Uniform;
            User_Pic.Source = src;
        }

        private void User_Pic_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;

            Microsoft.Win32.OpenFileDialog ofd = new Microsoft.Win32.OpenFileDialog();

            ofd.Filter = ImageResize.SUPPORTED_FILE_FILTER;


            if (ofd.ShowDialog() == true)
            {
                // A chosen PDF is rendered to a JPEG of one page, whose path then replaces the
                // chosen file name below.
                if (ofd.FileName.ToLower().Contains(".pdf"))
                { // Convert to Page 1
                    String gs_path = PDF2Image.GetPDFLib();

                    // If the PDF library is not found on disk, offers to open
                    // GlobalVar.GhostScript_URL and stops without changing the picture.
                    if (String.IsNullOrEmpty(gs_path) || (!File.Exists(gs_path)))
                    {
                        if (MessageBox.Show(this, Properties.Resources.MSG_GHOSTSCRIPT,
                            Properties.Resources.TXT_INFO, MessageBoxButton.YesNo,
                        MessageBoxImage.Asterisk) == MessageBoxResult.Yes)
                        {
                            Process.Start(new ProcessStartInfo(GlobalVar.IE_EXE, GlobalVar.GhostScript_URL) { UseShellExecute = true });
                        }
                        return;
                    }

                    String jpg_file = System.IO.Path.Combine(System.IO.Path.GetTempPath(), System.IO.Path.GetRandomFileName());
                    jpg_file = System.IO.Path.ChangeExtension(jpg_file, "jpg");

                    int page_no;
                    // Asks for the page number with 1 as default; a cancelled or non-numeric entry
                    // makes TryParse fail and ends the handler.
                    if (!Int32.TryParse(Microsoft.VisualBasic.Interaction.InputBox(
                        Properties.Resources.MSG_INPUT_PAGE_NUM,
                        Properties.Resources.MSG_PDF2JPG,
                        "1", -1, -1), out page_no))
                    {
                        return;
                    }

                    // Renders that single page at 96 by 96 dpi; a failed render or an output under
                    // 100 bytes counts as failure, and any partial file is deleted.
                    if (!PDF2Image.CreateImage(ofd.FileName, jpg_file, "jpeg", page_no, page_no,
                        96, 96, gs_path) || (misc.GetFileLength(jpg_file) < 100))
                    {
                        MessageBox.Show(this, Properties.Resources.ERR_PDF2JPG, Properties.Resources.TXT_ERROR
                            , MessageBoxButton.OK, MessageBoxImage.Hand);
                        if (File.Exists(jpg_file)) File.Delete(jpg_file);
                        
                        return;
                    }
                    ofd.FileName = jpg_file;
                }

                HeadImage = ofd.FileName;
                try
                {
                    // Scales the picture with the arguments 182 and 268 and saves it as a new temp
                    // JPEG, so HeadImage ends up pointing at that copy rather than the user's
                    // file.
                    System.Drawing.Bitmap bmp = ImageResize.getResizedImage(HeadImage, 182, 268);
                    // Save as temp file
                    String temp_img = System.IO.Path.Combine(System.IO.Path.GetTempPath(), System.IO.Path.GetRandomFileName());
                    temp_img = System.IO.Path.ChangeExtension(temp_img, "jpg");

                    bmp.Save(temp_img, System.Drawing.Imaging.ImageFormat.Jpeg);
                    bmp.Dispose();

                    HeadImage = temp_img;

                    // Display Image;
                    BitmapImage src = new BitmapImage();
                    src.BeginInit();
                    src.CacheOption = BitmapCacheOption.OnLoad;
                    src.UriSource = new Uri(HeadImage, UriKind.RelativeOrAbsolute);
                    src.EndInit();

                    // Image
                    User_Pic.Stretch = Stretch.Uniform;
                    User_Pic.Source = src;
                }
                catch (Exception err)
                {
                    // Failures are only reported; HeadImage may then still hold the unresized path
                    // set just before the try.
                    MessageBox.Show(err.Message, Properties.Resources.TXT_ERROR,
                        MessageBoxButton.OK, MessageBoxImage.Hand);
                }
            }
        }

        private void ButConfirm_Click(object sender, RoutedEventArgs e)
        {
            Boolean changed = false;

            // change password
            if (!String.IsNullOrEmpty(PassWordbox.Password) &&
                !String.IsNullOrEmpty(PassWordbox2.Password))
            {
                // Runs only when both boxes hold text; a first entry under six characters shows
                // the error and keeps the dialog open.
                if (PassWordbox.Password.Length < 6)
                {
                    ErrorMsg.Text = Properties.Resources.MSG_ALPHA_CHAR;
                    ErrorMsg.Visibility = Visibility.Visible;
                    ErrorMsg.Foreground = Brushes.Red;
                    return;
                }
				
                // If the two entries differ, the error is shown and the dialog stays open.
                if (PassWordbox.Password.CompareTo(PassWordbox2.Password) != 0)
                {
                    ErrorMsg.Text = Properties.Resources.ERR_PASSWORD_NOT_SAME;
                    ErrorMsg.Foreground = Brushes.Red;
                    ErrorMsg.Visibility = Visibility.Visible;
                    return;
                }

                DisplayMsg2.Text = Properties.Resources.TXT_PASSWORD;
                DisplayMsg2.Foreground = Brushes.Black;
				
                Password = PassWordbox.Password;
                ErrorMsg.Visibility = Visibility.Hidden;

                changed = true;
            }

            // change display name
            Displayname = UserNamebox.Text;
            // Changes are found by comparing against MyBuddy's stored values; the picture counts
            // as changed once a new file was picked, since HeadImage then holds a fresh temp path.
            if (MyBuddy.BuddyDisplayName.CompareTo(Displayname) != 0)
                changed = true;

            // change image
            if (MyBuddy.BuddyImage.CompareTo(HeadImage) != 0)
                changed = true;

            // With nothing changed the dialog stays open, so the caller only sees true when at
            // least one value differs.
            if (changed)
            {
                this.DialogResult = changed;
                this.Close();
            }
        }

        private void ButClose_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
        }
    }
}
