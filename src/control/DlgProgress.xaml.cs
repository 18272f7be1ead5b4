/*
 * A progress window whose bar, percent text, title, caption and icon are set by the caller through
 * public setters. The bar runs from 0 to 100, and SetProgress writes the same number to the bar
 * and to the text, forcing a layout pass each time. Both SetIcon overloads decode the image fully
 * at EndInit, so the source file or stream is not needed afterwards. Alt+F4 is swallowed in the
 * key handler.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace lanriNor.control
{
     public partial class DlgProgress : Window
    {
        /// <summary>
        /// Last value passed to SetProgress, used for both the bar and the label.
        /// </summary>
        private Double m_dPercent = 0;

        public DlgProgress()
        {
            InitializeComponent();
            PgBar.Maximum = 100;
            PgBar.Minimum = 0;
            SetProgress(0);
        }        

        /// <summary>
        /// A value of 45 puts the bar at 45 of its 0 to 100 range and the label at "45%".
        /// </summary>
        public void SetProgress(int dPercent)
        {
            m_dPercent = dPercent;
            PgBar.Value = m_dPercent;
            PgBar.UpdateLayout();
            PgText.Text = string.Format("{0}%", m_dPercent);
            this.UpdateLayout();
        }

        public void SetIcon(string sIconFile)
        {
            System.Windows.Media.Imaging.BitmapImage imgbm = new System.Windows.Media.Imaging.BitmapImage();
            try
            {
                imgbm.BeginInit();
                // OnLoad decodes the whole image during EndInit, so the file is not kept open
                // after this method.
                imgbm.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                imgbm.UriSource = new Uri(sIconFile, UriKind.RelativeOrAbsolute);

                imgbm.EndInit();
                MsgIcon.Source = imgbm;
                    
            }
            catch (Exception ex)
            {
               // A missing or unreadable path is reported in a message box, and MsgIcon keeps its
               // previous source.
               MessageBox.Show(ex.Message);
            }
        }

        public void SetIcon(System.Drawing.Bitmap imgIcon)
        {
            
            System.IO.MemoryStream ms = new System.IO.MemoryStream();
            imgIcon.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
            // Rewind so BitmapImage reads the PNG from its start.
            ms.Seek(0, System.IO.SeekOrigin.Begin);
            System.Windows.Media.Imaging.BitmapImage imgbm = new System.Windows.Media.Imaging.BitmapImage();
            try
            {
                imgbm.BeginInit();
                imgbm.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                imgbm.StreamSource = ms;
                imgbm.EndInit();
                MsgIcon.Source = imgbm;

            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
            // Closing here works because OnLoad already decoded the image at EndInit.
            ms.Close();
        }

        public void SetTitle(String sTitle)
        {
            txtTitle.Text=sTitle;
        }

        public void SetCaption(String sCap)
        {
            txtCap.Text = sCap;
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
           
        }

        #region Window KeyDown / Up
        private void Window_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Alt+F4 arrives as a system key, so SystemKey rather than Key is tested; marking it
            // handled keeps the user from closing the window from the keyboard.
            if ((Keyboard.Modifiers == ModifierKeys.Alt) &&
                (e.SystemKey == System.Windows.Input.Key.F4))
            {
                e.Handled = true;
                return;
            }
            else
            {
                base.OnKeyDown(e); // allow normal processing for this key
            }
        }
        #endregion
    }
}
