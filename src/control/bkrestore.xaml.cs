/*
 * Backs up a chosen set of files into a .abc zip archive, or restores such an archive into
 * Device_Path, and runs the DotNetZip work on a BackgroundWorker. A button handler builds or opens
 * the archive in the zip field, sets isRestore and starts the worker. DoWork saves or extracts,
 * DotNetZip's progress events on the worker thread pass percentages to the UI through
 * ReportProgress, and RunWorkerCompleted re-enables the buttons and disposes the archive. While
 * zip is non-null a job is running, so the close button asks to cancel instead of closing. The
 * caller sets FileList, AllFileList and Device_Path before showing the window.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.ComponentModel;
using System.IO;
using Ionic.Zip;
using Microsoft.Win32;

namespace lanriNor.control
{
    /// <summary>
    /// BkRestore.xaml 的交互逻辑
    /// </summary>
    public partial class BkRestore : Window
    {
        /// <summary>
        /// Archive of the running job; it is non-null from the button click until
        /// RunWorkerCompleted disposes it.
        /// </summary>
        private ZipFile zip;
        private BackgroundWorker bg_worker;
        /// <summary>
        /// DoWork reads this to choose between extract and save, and the close prompt reads it for
        /// its caption.
        /// </summary>
        private bool isRestore;
        /// <summary>
        /// The close button sets this on the UI thread, and the progress handlers read it on the
        /// worker thread and cancel at their next event.
        /// </summary>
        private bool isUserBreak;
        /// <summary>
        /// Destination path for Save, kept here because DoWork receives only the archive.
        /// </summary>
        private string m_TargetFilename;

        public string Device_Path { get; set; }
        public string[] FileList { get; set; }
        public string[] AllFileList { get; set; }

        public BkRestore()
        {
            InitializeComponent();

            pbText.Text = "";
            pbar.Value = 0.0;
        }

        private void BackupButton_Click(object sender, RoutedEventArgs e)
        {
            //檢查路徑，是否是空的
            if (AllFileList.Length == 0 && FileList.Length == 0)
            {
                String Message = Properties.Resources.ERR_NO_VOICE;
                MessageBox.Show(Message, Properties.Resources.TXT_WARNING, MessageBoxButton.OK, MessageBoxImage.Exclamation);

                txtTitle.Foreground = Brushes.Red;
                txtTitle.Text = Message;
                return;
            }

            //选择备份保存地点
            SaveFileDialog sf = new SaveFileDialog();
            sf.Filter = Properties.Resources.TXT_BACKUPFILE + " (*.abc)|*.abc";
            sf.AddExtension = true;
            sf.OverwritePrompt = true;
            sf.Title = Properties.Resources.MSG_ABC_BACKUP;

            isRestore = false;
            isUserBreak = false;
            if (sf.ShowDialog() == true)
            {
                m_TargetFilename = sf.FileName;

                // The archive stays open for the worker; RunWorkerCompleted disposes it.
                zip = new ZipFile();
                // Both buttons stay disabled until RunWorkerCompleted, so a second job cannot
                // replace zip while the worker is using it.
                BackupButton.IsEnabled = RestoreButton.IsEnabled = false;                   //按鈕一律不能按

                zip.SaveProgress += zip_SaveProgress;
                // ZipError is hooked only for backup; a failed restore reaches the user through
                // e.Error in RunWorkerCompleted.
                zip.ZipError += zip_ZipError;
                zip.TempFileFolder = Path.GetTempPath();    //將臨時檔案放到C:\Users\User\AppData\Local\Temp\\

                //選取全部音檔或只選取部分音檔
                if (optAll.IsChecked == true)
                    zip.AddFiles(AllFileList, "");
                else
                    zip.AddFiles(FileList, "");

                //執行壓縮程序
                StartWorker(Properties.Resources.MSG_BACKUP_START, sf.FileName);
            }
        }

        private void RestoreButton_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog openFileDialog = new OpenFileDialog();
            openFileDialog.Filter = Properties.Resources.TXT_BACKUPFILE + " (*.abc)|*.abc";
            openFileDialog.Title = Properties.Resources.MSG_ABC_RESTORE;

            // Show open file dialog box
            bool? result = openFileDialog.ShowDialog();

            isRestore = true;
            isUserBreak = false;
            // Process open file dialog box results
            if (result == true)
            {
                // Opening reads the archive here on the UI thread, so a file that is not a
                // readable zip throws before any worker starts.
                zip = new ZipFile(openFileDialog.FileName);
                BackupButton.IsEnabled = RestoreButton.IsEnabled = false;

                zip.ExtractProgress += zip_ExtractProgress;
                zip.TempFileFolder = Path.GetTempPath();

                StartWorker(Properties.Resources.MSG_RESTORE_START, openFileDialog.FileName);
            }
        }

        /// <summary>
        /// Clears the progress, lists the start line and runs the backup or restore of zip on a
        /// new worker.
        /// </summary>
        private void StartWorker(string startMessage, string fileName)
        {
            // Called with zip already set; the bar and the list are reset so each job starts from
            // zero with one start line.
            pbText.Text = "";
            pbar.Value = 0.0;
            lbStatus.Items.Clear();
            lbStatus.Items.Add(string.Format("{0}: {1}", startMessage, fileName));

            bg_worker = new BackgroundWorker();
            // ReportProgress throws unless this is true, and the zip progress handlers call it for
            // each entry.
            bg_worker.WorkerReportsProgress = true;
            bg_worker.WorkerSupportsCancellation = true;
            bg_worker.ProgressChanged += bg_worker_ProgressChanged;
            bg_worker.RunWorkerCompleted += bg_worker_RunWorkerCompleted;
            bg_worker.DoWork += bg_worker_DoWork;
            // The archive is passed as the argument that DoWork reads back.
            bg_worker.RunWorkerAsync(zip);
        }

        /// <summary>
        /// 顯示進度條
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void bg_worker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            // Runs on the UI thread; UserState carries the entry name or the completion text.
            pbar.Value = e.ProgressPercentage;
            pbText.Text = String.Format("{0}%", e.ProgressPercentage);

            String Message = e.UserState as String;
            txtTitle.Text = Message;
        }

        /// <summary>
        /// 開始執行工作
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void bg_worker_DoWork(object sender, DoWorkEventArgs e)
        {
            //執行壓縮（將檔案備份）動作
            ZipFile zip = e.Argument as ZipFile;
            // Restore extracts every entry into Device_Path and overwrites existing files without
            // asking; backup writes the whole archive to the chosen target.
            if (isRestore)
                zip.ExtractAll(this.Device_Path, ExtractExistingFileAction.OverwriteSilently);
            else
                zip.Save(m_TargetFilename);
        }

        void bg_worker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            BackupButton.IsEnabled = RestoreButton.IsEnabled = true;
            // An exception thrown by Save or ExtractAll in DoWork arrives here as e.Error and is
            // shown over this window.
            if (e.Error != null)
                MessageBox.Show(this, e.Error.Message, Properties.Resources.TXT_ERROR, MessageBoxButton.OK, MessageBoxImage.Error);

            // Clearing zip marks the window idle, so the next close-button click closes the window
            // instead of prompting.
            zip.Dispose();
            zip = null;
        }

        /// <summary>
        /// 顯示錯誤
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void zip_ZipError(object sender, ZipErrorEventArgs e)
        {
            // Raised during Save on the worker thread, so the message is shown through the
            // window's dispatcher; setting Cancel ends the save after the message is shown.
            Dispatcher.Invoke(new Action(() => MessageBox.Show(this, e.Exception.ToString(), Properties.Resources.TXT_ERROR, MessageBoxButton.OK, MessageBoxImage.Error)));

            e.Cancel = true;
        }

        /// <summary>
        /// 備份時（壓縮前動作……）
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void zip_SaveProgress(object sender, SaveProgressEventArgs e)
        {
            //使用者按取消了
            if (isUserBreak)
            {
                e.Cancel = true;
                return;
            }

            switch (e.EventType)
            {
                case ZipProgressEventType.Saving_AfterWriteEntry:
                    // Integer percentage of entries written: with 3 entries the steps are 33, 66
                    // and 100. Only the bare file name is shown, because AddFiles put every entry
                    // at the archive root.
                    bg_worker.ReportProgress(e.EntriesSaved * 100 / e.EntriesTotal, Path.GetFileName(e.CurrentEntry.FileName));
                    break;

                case ZipProgressEventType.Saving_Completed:
                    // Sent after the last entry so the bar ends at 100 with the completion text.
                    bg_worker.ReportProgress(100, Properties.Resources.TXT_COMPLETED);
                    break;

                default:
                    break;
            }
        }

        /// <summary>
        /// 還原時（解壓縮前動作……）
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void zip_ExtractProgress(object sender, ExtractProgressEventArgs e)
        {
            //使用者按取消了
            if (isUserBreak)
            {
                e.Cancel = true;
                return;
            }

            switch (e.EventType)
            {
                case ZipProgressEventType.Extracting_AfterExtractEntry:
                    // Same integer percentage as for saving, but the full entry name is shown,
                    // which can include a folder for archives not made by this window.
                    bg_worker.ReportProgress(e.EntriesExtracted * 100 / e.EntriesTotal, e.CurrentEntry.FileName);
                    break;

                case ZipProgressEventType.Extracting_AfterExtractAll:
                    bg_worker.ReportProgress(100, Properties.Resources.TXT_COMPLETED);
                    break;

                default:
                    break;
            }
        }

        private void butClose_Click(object sender, RoutedEventArgs e)
        {
            //正在壓縮（還原）中
            if (zip != null)
            {
                var str = isRestore ? Properties.Resources.MSG_ABC_RESTORE : Properties.Resources.MSG_ABC_BACKUP;
                // Yes only raises the flag. The job stops at its next progress event, and the
                // window stays open until a later click finds zip cleared.
                if (MessageBox.Show(this, Properties.Resources.MSG_BREAK_PROCESS, str, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                {
                    isUserBreak = true;
                    txtTitle.Text = Properties.Resources.TXT_USER_BREAK;
                }
            }
            else
                this.Close();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // With no selection list, or an empty one, only the all-files option can be used, so a
            // backup never runs on an empty FileList.
            if (FileList != null)
            {
                //沒有選取，只能選取全部檔案
                if (FileList.Length == 0)       
                {
                    optSel.IsEnabled = false;
                    optAll.IsChecked = true;
                }
                else
                    optSel.IsChecked = true;        //預設是選取備份檔案
            }
            else
            {
                optSel.IsEnabled = false;
                optAll.IsChecked = true;
            }

            txtTitle.Text = Properties.Resources.MSG_BACKUP_TITLE; 
        }

        /// <summary>
        /// 移動視窗
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            this.DragMove();
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // The worker is kept after a job ends and is released only when the window closes.
            if (bg_worker != null)
            {
                bg_worker.Dispose();
                bg_worker = null;
            }
        }
    }
}
