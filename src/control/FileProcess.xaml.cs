/*
 * Converts the WAV recordings of a list of books into A16 files in a destination folder on a
 * background worker, optionally encrypting each one, and fills in the matching device bookshelf
 * entries. The caller sets Books, DestFolder, IsEncrypted and optionally BSOnDevice before the
 * window loads, and Window_Loaded then starts the worker. DoWork reports each converted file with
 * a percent and a status line, ProgressChanged shows them in the bar and the list, and
 * RunWorkerCompleted shows the outcome and swaps Close for OK. Close only requests cancellation,
 * which DoWork checks before each section.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Shapes;
using System.ComponentModel;
using System.IO;
using lanriNor.Properties;

namespace lanriNor.control
{
    public partial class FileProcess : Window
    {
        /// <summary>
        /// The public fields are inputs set before the window is shown; BSOnDevice also receives a
        /// book entry for each book as it is processed.
        /// </summary>
        public List<Book> Books = new List<Book>();
        public BookShelfOnDevice BSOnDevice = null;
        public String DestFolder = null;
        public Boolean IsEncrypted = false;
        private BackgroundWorker bg_worker = null;

        public FileProcess()
        {
            InitializeComponent();
            pb_Converting.Value = 0;
            lbStatus.Items.Clear();
        }

        #region User Press Button - Click
        /// <summary>
        /// User Press OK Button
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void butOK_Click(object sender, RoutedEventArgs e)
        {
            // OK is collapsed in Window_Loaded and shown only in RunWorkerCompleted, so closing
            // here comes after the conversion has ended.
            this.Close();
        }

        /// <summary>
        /// User Press Close Button
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void butClose_Click(object sender, RoutedEventArgs e)
        {
            // This does not stop the worker directly; DoWork sees CancellationPending at its next
            // section and ends with e.Cancel set.
            if (bg_worker.IsBusy)
                bg_worker.CancelAsync();
        }
        #endregion

        #region Window - Loaded
        /// <summary>
        /// Windows Loaded Actions
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Without books or a destination there is nothing to convert, so the window closes at
            // once.
            if (Books == null || String.IsNullOrEmpty(DestFolder))
            {
                this.Close();
                return;
            }

            butOK.Visibility = Visibility.Collapsed;
            
            bg_worker = new BackgroundWorker();
            // Progress reporting and cancellation must be enabled before RunWorkerAsync, otherwise
            // ReportProgress and CancelAsync throw.
            bg_worker.WorkerReportsProgress = true;
            bg_worker.WorkerSupportsCancellation = true;
            bg_worker.ProgressChanged += new ProgressChangedEventHandler(bg_worker_ProgressChanged);
            bg_worker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(bg_worker_RunWorkerCompleted);
            bg_worker.DoWork += new DoWorkEventHandler(bg_worker_DoWork);
            bg_worker.RunWorkerAsync();
        }
        #endregion

        #region Background Worker - Events
        /// <summary>
        /// Back Ground Worker - Do Work Action
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void bg_worker_DoWork(object sender, DoWorkEventArgs e)
        {
            #region Conversion to A16 File
            // total is the number of WAV files across all books and is the denominator for
            // percent; progress counts the sections that produced an A16 file.
            int total = 0, progress=0, percent =0;

            foreach (Book sBook in Books)
                total += sBook.GetNumberOfWavFile();

            // A shelf passed in by the caller is added to rather than replaced.
            if (BSOnDevice == null)
                BSOnDevice = new BookShelfOnDevice();

            // Convert .WAV to .A16 File, encrypted when required
            foreach (Book sBook in Books)
            {
                // One device book is created per source book, even if none of its sections end up
                // converted.
                BookOnDevice bDevice = BSOnDevice.CreateBook(sBook.BookTitle);

                if (File.Exists(sBook.BookImage))
                {
                    bDevice.BookImage = System.IO.Path.GetFileName(sBook.BookImage);
                    // The cover is copied into DestFolder under its own file name, overwriting any
                    // file of that name.
                    File.Copy(sBook.BookImage, DestFolder + @"\" + bDevice.BookImage, true);                    
                }
                
                foreach(Page sPage in sBook.Pages)
                    foreach (Section sSection in sPage.Sections)
                    {
                        // Returning here still raises RunWorkerCompleted, marked as cancelled.
                        if (bg_worker.CancellationPending)
                        {
                            e.Cancel = true;
                            return;
                        }

                        // Sections not marked completed are skipped and do not count toward
                        // progress.
                        if (!sSection.IsCompleted)
                            continue;

                        String sWav = sSection.GetWavFullPath();
                        String sA16 = null;
                        // Wav to A16 File
                        if (!IsEncrypted)
                            sA16 = A16Convertor.Wav2A18(sWav, sSection.StickerNumber, DestFolder, 16000, sBook.CanMorphing);
                        else
                        {
                            // Wav to Temp to A16 File
                            String sTmp = System.IO.Path.GetTempPath();
                            // When encrypted, the conversion goes to the temp folder first. The
                            // destination is the same file name in DestFolder, joined with a
                            // backslash as for the cover.
                            sA16 = A16Convertor.Wav2A18(sWav, sSection.StickerNumber, sTmp, 16000, sBook.CanMorphing);
                            String sTA16 = DestFolder + @"\" + System.IO.Path.GetFileName(sA16);
                            // Temp Encrypt to A16
                            if (A16Convertor.DRMFile(sA16, sTA16, DestFolder + @"\sn.txt") == 0)
                            {
                                // A return of 0 from DRMFile is taken as success: the temporary
                                // file is removed and the encrypted copy in DestFolder becomes the
                                // result; any other return leaves sA16 null, so the section is
                                // neither counted nor listed.
                                File.Delete(sA16);
                                sA16 = sTA16;
                            }
                            else
                                sA16 = null;
                        }
                        // Only sections that yielded a file advance the progress and appear in the
                        // status list.
                        if (sA16 != null)
                        {
                            progress += 1;
                            // Integer division truncates: with total 8, the third file gives 300 /
                            // 8 = 37 percent.
                            percent = (progress * 100) / total;
                            string sStatus = string.Format("{0} (Page:{1} - {2} )", sBook.BookTitle, sPage.PageNumber, sSection.StickerNumber);
                            // ReportProgress hands the percent and status text to
                            // bg_worker_ProgressChanged, which runs on the window's thread and so
                            // may update the controls.
                            bg_worker.ReportProgress(percent, sStatus);
                            try
                            {
                                FileInfo fInfo = new FileInfo(sA16);
                                // The device entry records the file name and the size read back
                                // from disk, together with its page and section numbers.
                                bDevice.AddA16File(fInfo.Name, fInfo.Length, sPage.PageNumber, sSection.SectionNumber);
                                bDevice.IsTeacher = IsEncrypted;
                            }
                            catch { }
                        }
                    }
            }
            #endregion            
        }

        /// <summary>
        /// Background Worker - Progress changed action
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void bg_worker_ProgressChanged(object sender, System.ComponentModel.ProgressChangedEventArgs e)
        {
            // UserState is the status string built in DoWork; each report adds one line, so the
            // list becomes a running log of converted sections.
            pb_Converting.Value = e.ProgressPercentage;
            lbStatus.Items.Add(e.UserState);
            lbStatus.Items.MoveCurrentToLast();            
        }

        /// <summary>
        /// Background Worker - Run Worker Completed Action
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void bg_worker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // A failure or a cancel is reported as such; the files sent before it stay listed.
            if (e.Error != null)
                MessageBox.Show(e.Error.Message, Properties.Resources.TXT_ERROR, MessageBoxButton.OK, MessageBoxImage.Hand);
            else if (e.Cancelled)
                MessageBox.Show(Properties.Resources.TXT_USER_BREAK, "Send to device", MessageBoxButton.OK, MessageBoxImage.Information);
            else
                MessageBox.Show(Properties.Resources.TXT_COMPLETED, "Send to device", MessageBoxButton.OK, MessageBoxImage.Information);
            // After the run, OK, which closes the window, takes the place of Close, which only
            // cancels.
            butOK.Visibility = Visibility.Visible;
            butClose.Visibility = Visibility.Hidden;
        }
        #endregion
    }
}
