/*
 * Downloads the files of a list of books one at a time with a single WebClient. Window_Loaded
 * flattens the entries into (title, URL) rows in m_Files. DownloadNext starts the row at m_Next,
 * and the completion handler advances m_Next and calls DownloadNext again, so only one download
 * runs at any moment. Setting DialogResult closes the dialog and ends the chain: true after the
 * last row, false on an error or on Cancel.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Windows;

namespace lanriNor.network
{
    /// <summary>
    /// Downloads every URL of every entry ("title|cover URL|voice URL|...") into a new temporary
    /// folder, each file under the file name of its URL. The dialog result is true when all
    /// arrived.
    /// </summary>
    public partial class DownloadBox : Window
    {
        /// <summary>
        /// Must be set before the window is shown, because Window_Loaded loops over it with no null
        /// check.
        /// </summary>
        public List<string> DownloadURL { get; set; }

        /// <summary>
        /// The folder the files went to, ending with a directory separator.
        /// </summary>
        public string TmpFolder { get; private set; }

        private WebClient m_Client = new WebClient();
        private List<string[]> m_Files = new List<string[]>();
        /// <summary>
        /// Index into m_Files of the file now downloading; it is also the count of files already
        /// finished, which the progress bar relies on.
        /// </summary>
        private int m_Next;

        public DownloadBox()
        {
            InitializeComponent();
            m_Client.DownloadProgressChanged += new DownloadProgressChangedEventHandler(Client_DownloadProgressChanged);
            m_Client.DownloadFileCompleted += new AsyncCompletedEventHandler(Client_DownloadFileCompleted);
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // A random name gives each dialog a fresh folder, and the trailing separator lets
            // DownloadNext append a file name directly.
            TmpFolder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName()) + Path.DirectorySeparatorChar;
            Directory.CreateDirectory(TmpFolder);
            // One row a file: the book's title and the URL.
            foreach (string entry in DownloadURL)
            {
                string[] parts = entry.Split('|');
                // Part 0 is the title, and each later non-empty part becomes one row, so
                // "T|c.png||v.mp3" gives two rows and the empty part is skipped.
                for (int i = 1; i < parts.Length; i++)
                {
                    if (!String.IsNullOrEmpty(parts[i]))
                    {
                        m_Files.Add(new string[] { parts[0], parts[i] });
                    }
                }
            }
            m_Next = 0;
            DownloadNext();
        }

        private void DownloadNext()
        {
            // When there are no rows at all, this closes the dialog as a success straight away.
            if (m_Next >= m_Files.Count)
            {
                this.DialogResult = true;
                return;
            }
            string[] file = m_Files[m_Next];
            BookTitle.Text = file[0];
            Uri uri = new Uri(file[1]);
            m_Client.DownloadFileAsync(uri, TmpFolder + Path.GetFileName(file[1]));
        }

        private void Client_DownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            // Overall percent across all files: with 4 files and the second one (m_Next 1) at 50%,
            // the bar shows (100 + 50) / 4 = 37.5.
            Progress.Value = (m_Next * 100.0 + e.ProgressPercentage) / m_Files.Count;
        }

        private void Client_DownloadFileCompleted(object sender, AsyncCompletedEventArgs e)
        {
            // A cancelled download stops here without touching DialogResult, which ButCancel_Click
            // has already set to false.
            if (e.Cancelled)
            {
                return;
            }
            if (e.Error != null)
            {
                MessageBox.Show(this, String.Format(Properties.Resources.ERR_DL_BOOK.Replace("\\n", "\n"), m_Files[m_Next][0], e.Error.Message), Properties.Resources.TXT_ERROR, MessageBoxButton.OK, MessageBoxImage.Hand);
                this.DialogResult = false;
                return;
            }
            m_Next++;
            DownloadNext();
        }

        private void ButCancel_Click(object sender, RoutedEventArgs e)
        {
            m_Client.CancelAsync();
            this.DialogResult = false;
        }
    }
}
