/*
 * Ties together three stores of recorded books: the local bookshelf kept as XML under the user's
 * documents folder, a USB pen recognized by its model string, and a server account reached through
 * Protocol. When the window loads it checks the version and license marker files and opens the
 * bookshelf. It then starts a background worker that unpacks help, looks for a pen that is already
 * attached and probes the ad page; later USB add and remove events switch the device pane. Login,
 * refresh, download and a voice-by-voice upload queue share connectedServer, serProtocol and the
 * cached server XML files, which downloads later query with XPath. Dragging between the three
 * lists calls the same send, upload, download and import routines as the buttons, and closing
 * saves the bookshelf and the sticker numbers.
 */
namespace lanriNor 
{
	using Dropbox.Api;
	using Dropbox.Api.Users;
    using Ionic.Zip;
    using System;
	using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Reflection;
    using System.Runtime.InteropServices;
    using System.ComponentModel;
    using System.Threading;
    using System.Windows;
	using System.Xml;
	using System.Xml.XPath;
    using System.Windows.Controls;
    using System.Windows.Controls.Primitives;
    using System.Windows.Input;
    using System.Windows.Media;
    using System.Windows.Shapes;
    using System.Windows.Markup;
    using System.Windows.Data;
    using System.Windows.Navigation;
	using lanriNor.control;
    using Microsoft.VisualBasic;
    using lanriNor.network;
	using lanriNor.dropbox;

	/// <summary>
	/// Interaction logic for MainWindow.xaml
	/// </summary>
	public partial class MainWindow : Window
	{
        // for closebox
        [DllImport("user32.dll", SetLastError = true)]
        static extern int GetWindowLong(IntPtr hWnd, int nIndex);

        /// <summary>
        /// Paired with GetWindowLong in jaldetiaMain_Loaded: the current style is read, the
        /// WS_SYSMENU bit is cleared and the result is written back, which removes the system menu
        /// from the window.
        /// </summary>
        [DllImport("user32.dll")]
        static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);

        /// <summary>
        /// GWL_STYLE picks the window-style slot for Get/SetWindowLong, and WS_SYSMENU is the one
        /// style bit masked out of it at load.
        /// </summary>
        private const int GWL_STYLE = -16;
        private const int WS_SYSMENU = 0x00080000;
        /// <summary>
        /// Number of attempts butServerRefresh_Click makes for each server list before it reports
        /// an error and reopens the login dialog.
        /// </summary>
        private const int PROTOCOL_RETRY = 3;

        /// <summary>
        /// Temporary folder returned by the last successful DownloadBox run. It stays null until a
        /// download succeeds, and ClearCachedData deletes it when the window closes.
        /// </summary>
        private string cachedFolder;
        private Button _close;
        string help_folder;
        /// <summary>
        /// These paths are filled in by FileName_Init from config_folder and bookshelf_folder, so
        /// they are null until the constructor has run it.
        /// </summary>
        string version_file;
        string licenseEnable_file;
        string registered_file;
        string sticker_file;
        /// <summary>
        /// Assigned in jaldetiaMain_Loaded once the bookshelf folder exists. Every later save of
        /// the bookshelf writes to this path.
        /// </summary>
        string m_bookshelfFile;

        /// <summary>
        /// Substrings matched against each disk's Model text. A disk counts as a pen when its model
        /// contains any entry, and both the startup scan and UsbPenStateChanged apply this test.
        /// </summary>
        private string[] USB_FACTORY_CODE = new string[] { "DRP5100" };
        private string PLAYLIST_FILE = GlobalVar.PLAYLIST;
        private string CUS_PLAYLIST_FILE = GlobalVar.CS_PLAYLIST;
        /// <summary>
        /// Folder under the user's documents that holds the bookshelf XML, the books' files and the
        /// sticker number file.
        /// </summary>
        private string bookshelf_folder = Environment.GetFolderPath(System.Environment.SpecialFolder.Personal) + @"\LanriNor";
        /// <summary>
        /// Folder under the roaming application data that holds the version and license markers,
        /// the help pages and the cached server XML.
        /// </summary>
        private string config_folder = Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData) + @"\LanriNor";

        /// <summary>
        /// Raises StateChanged when a USB disk is added or removed (subscribed in Main_Startup) and
        /// lists the attached disks for the startup scan.
        /// </summary>
        private iTuner.UsbManager usbman = new iTuner.UsbManager();
		/// <summary>
		/// The pen currently shown, or null when there is none. It is written by the startup worker
		/// and by UsbPenStateChanged, and each device handler returns early while it is null.
		/// </summary>
		private iTuner.UsbDisk connectedUsbDevice = null;
        /// <summary>
        /// Set only after a successful Logon and cleared on logout, on a session timeout and on a
        /// failed server delete. UpdateServerView uses it to choose which buttons to show, and
        /// butServerLogin_Click uses it to decide between login and logout.
        /// </summary>
        private bool connectedServer = false;

        public Protocol serProtocol = null;
        /// <summary>
        /// The buddy list from the buddies XML, parsed twice with different status flags.
        /// MyBuddiesListAllStatus is scanned for pending invitations after each refresh, and
        /// MyBuddiesList fills the share dialog.
        /// </summary>
        List<Buddies> MyBuddiesList = null;
        List<Buddies> MyBuddiesListAllStatus = null;

        /// <summary>
        /// Server accounts with their books, parsed from xmltempfile. DummyBuddy sets it to an
        /// empty list while offline, and the upload quota check treats Buddys[0] as the user's own
        /// account.
        /// </summary>
        public List<Buddy> Buddys { get; set; }
        /// <summary>
        /// Set in jaldetiaMain_Loaded to the very list held by m_bs, so a book added or removed
        /// through either reference shows in both.
        /// </summary>
        public List<Book> Books { get; set; }
        public BookShelf m_bs;
        /// <summary>
        /// Book list read from the pen's playlist file or files. It is replaced on every
        /// UpdateUsbCapacity, and the send and delete paths write it back to the playlists.
        /// </summary>
        public BookShelfOnDevice DeviceBList;
        public List<BookOnDevice> DeviceBooks { get; set; }

        /// <summary>
        /// Recordings found on the pen by UsbPen.Scanning, or null when no pen is attached. The
        /// current list is handed to each WinBook editor that is opened.
        /// </summary>
        public List<A16Record> A16Records { get; set; }
        /// <summary>
        /// Plays one pen recording at a time. It is closed when the pen goes away, when the record
        /// selection changes and when the window closes.
        /// </summary>
        A18Player m_a18player = new A18Player();

        /// <summary>
        /// Progress dialog for the upload queue. It is created with the first file and closed and
        /// reset to null when the queue ends.
        /// </summary>
        private DlgProgress dlgPro;
        /// <summary>
        /// The book editor that is currently open. It is non-null only while that dialog shows, so
        /// that UpdateUsbPenStatus can pass it the fresh record list if a pen arrives or leaves
        /// meanwhile.
        /// </summary>
        private WinBook m_MyWinBook;
        /// <summary>
        /// Index into m_UploadFiles of the voice being sent, which is also the count of voices
        /// already finished.
        /// </summary>
        private int m_numFileUploaded;
        /// <summary>
        /// Set when a voice upload fails; the queue then stops without the completed message.
        /// </summary>
        private bool m_UploadFailed;

        /// <summary>
        /// Upload queue. Each entry joins "title|bookID|page|section|length|wavpath" with pipes and
        /// may add "|sticker"; UploadingBook splits it again.
        /// </summary>
        List<string> m_UploadFiles = new List<string>();
        /// <summary>
        /// Server book that is currently locked for uploading. The value "0" means that no book is
        /// locked.
        /// </summary>
        string m_LockedBookID = "0";
        /// <summary>
        /// Bare file names until FileName_Init prefixes them with config_folder. That prefixing is
        /// done in place, so it has to happen only once.
        /// </summary>
        private string xmltempfile = @"\_abcserv.xml";
        private string xmlBuddiesfile = @"\_abcbuddy.xml";

		/// <summary>
		/// Filled in by butDropbox_Click: the token comes from the login dialog, and the config and
		/// client are built from that token.
		/// </summary>
		public string dropbox_token;
		public DropboxClientConfig dropbox_config;
		public DropboxClient dropbox_client;

		/// <summary>
		/// Fractions between 0 and 1 bound to the DeviceSpace bar. MyRecordSize_P is cumulative
		/// (the book share plus the record share), so it marks where the second segment ends rather
		/// than how wide it is.
		/// </summary>
		public double MyBookSize_P { get; set; }
        public double MyRecordSize_P { get; set; }

        /// <summary>
        /// Resource path of the flag image on the language button, picked in the constructor from
        /// the UI culture.
        /// </summary>
        public string Flag_Lang { get; set; }

		/// <summary>
		/// 暫時用來避免UI在沒有Buddy（沒連Server）時，不能轉成XML
		/// </summary>
		public void DummyBuddy()
        {
            // Empty rather than null, because RefreshServerViewer and UpdateServerView loop over
            // Buddys even before any login.
            Buddys = new List<Buddy>();
        }

        /// <summary>
        /// In the corporate or home build, hides the text logo and binds the top and bottom bar
        /// images to paths from settings through ImagePathConverter. The constructor calls it after
        /// InitializeComponent, because the image controls must already exist.
        /// </summary>
        public void CustVersionInit()
        {
            if (Properties.Settings.Default.CORPVERSION || Properties.Settings.Default.HOMEVERSION)
            {
                imgLanrinor_text.Visibility = Visibility.Collapsed;

                //
                // Binding TOP BAR
                //
                Binding bind = new Binding();
                bind.Source = Properties.Settings.Default.CS_TOPBAR;
                bind.Converter = new ImagePathConverter();
                imgTopbar.SetBinding(Image.SourceProperty, bind);

                //
                // Binding BOTTOM BAR
                //
                bind = new Binding();
                bind.Source = Properties.Settings.Default.CS_BOTBAR;
                bind.Converter = new ImagePathConverter();
                imgBotbar.SetBinding(Image.SourceProperty, bind);
            }
        }

        /// <summary>
        /// Builds every file path from the two base folders. The constructor calls it first,
        /// because nothing else may read these paths earlier and a second call would put
        /// config_folder in front of the XML names twice.
        /// </summary>
        private void FileName_Init()
        {
            version_file = config_folder + "version.txt";
            licenseEnable_file = config_folder + "license.txt";
            registered_file = config_folder + "registered.key";
            help_folder = config_folder + "\\help";
            xmltempfile = config_folder + xmltempfile;
            xmlBuddiesfile = config_folder + xmlBuddiesfile;
            sticker_file = bookshelf_folder + "\\stickerfile.txt";
        }

        /// <summary>
        /// The order matters: the XAML controls are created first, then the paths, the
        /// build-specific images, the language flag, the bookshelf object and the sticker ranges.
        /// Files are read and the USB and server work are started later, in jaldetiaMain_Loaded.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();

			FileName_Init();

            // Cust Version Init (Corp or Home)
            CustVersionInit();

            // Init Language Button
            String lang = Thread.CurrentThread.CurrentUICulture.TwoLetterISOLanguageName;
            // Maps the two-letter UI language to a flag image. Any language not listed, including
            // English, gets the English flag.
            switch (lang)
            {
                case "it":
                    Flag_Lang = "res/flags/italian.png";
                    break;
                case "de":
                    Flag_Lang = "res/flags/german.png";
                    break;
                case "nl":
                    Flag_Lang = "res/flags/dutch.png";
                    break;
                case "es":
                    Flag_Lang = "res/flags/spanish.png";
                    break;
                case "fr":
                    Flag_Lang = "res/flags/french.png";
                    break;
                case "en":
                default:
                    Flag_Lang = "res/flags/english.png";
                    break;
            }
            Binding flag_bind = new Binding();
            flag_bind.Source = Flag_Lang;
            flag_bind.Converter = new ImagePathConverter();
            Lang_Button.SetBinding(Image.SourceProperty, flag_bind);

            // Created without a path; jaldetiaMain_Loaded sets m_Path before it opens the
            // bookshelf XML.
            m_bs = new BookShelf(null);
            // Static sticker number ranges from settings: Min and Max for ordinary books, and the
            // Publisher_ pair for publisher books.
            StickerNumber.Max = (uint)Properties.Settings.Default.PC_5100_MAX;
            StickerNumber.Min = (uint)Properties.Settings.Default.PC_5100_MIN;

            StickerNumber.Publisher_Max = (uint)Properties.Settings.Default.PC_5110_MAX;
            StickerNumber.Publisher_Min = (uint)Properties.Settings.Default.PC_5100_MIN;

            // bw_DoWork uses this client's blocking OpenRead for the ad page probe. The completed
            // handler and the CancelAsync call in UpdateUsbPenStatus only affect asynchronous
            // reads.
            m_webChecker = new WebClient();
            m_webChecker.OpenReadCompleted += new OpenReadCompletedEventHandler(m_webChecker_OpenReadCompleted);

            m_a18player.OnFinished += A18OnFinished;
        }

        private WebClient m_webChecker;

        /// <summary>
        /// Runs when an asynchronous read ends. Unless it was cancelled or failed, it reads the
        /// whole reply and navigates advBrowser to the Uri passed as the user state, but only when
        /// the text passes the same readiness test as the startup probe.
        /// </summary>
        private void m_webChecker_OpenReadCompleted(object sender, OpenReadCompletedEventArgs e)
        {
            if (!e.Cancelled)
            {
                if (e.Error == null)
                {
                    using (StreamReader sr = new StreamReader(e.Result))
                    {
                        String webText = sr.ReadToEnd();
                        // The readiness test works on text only: a reply that contains "404" or
                        // "error" anywhere, even in ordinary content, counts as not ready.
                        bool ready = !(webText.Contains("404")||webText.Contains("error"));
                        if (ready)
                        {
                            Uri cUri = e.UserState as Uri;
                            advBrowser.Navigate(cUri);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Written on the worker thread by bw_DoWork and read on the UI thread by
        /// bw_RunWorkerCompleted and UpdateUsbPenStatus. It stays false when the probe is skipped,
        /// fails or finds the page not ready.
        /// </summary>
        bool IsWebReady;

        protected BackgroundWorker m_secTask;

        /// <summary>
        /// Starts the one-time startup job: bw_DoWork runs on a pool thread and
        /// bw_RunWorkerCompleted then runs back on the UI thread.
        /// </summary>
        private void SecTask_Startup()
        {
            m_secTask = new BackgroundWorker();
            m_secTask.DoWork += bw_DoWork;
            m_secTask.RunWorkerCompleted += bw_RunWorkerCompleted;
            m_secTask.WorkerSupportsCancellation = true;
            m_secTask.RunWorkerAsync();
        }
        /// <summary>
        /// Runs on the UI thread after DoWork has finished. It acts on what the worker found: it
        /// navigates the ad browser if the probe succeeded and shows the pen if one was found. This
        /// happens here because both steps touch UI controls.
        /// </summary>
        void bw_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if((!e.Cancelled)&&(e.Error == null))
            {
                if (IsWebReady)
                {
                    advBrowser.Navigate(GlobalVar.ADV_URL);
                }

				if (connectedUsbDevice != null)
				{
					UpdateUsbPenStatus(connectedUsbDevice.Name);
				}
            }
        }
        /// <summary>
        /// Unpacks the help archive into help_folder unless that folder and its index page already
        /// exist. Every failure is swallowed, and Main_Help_MouseDown later reports the help as
        /// missing. Show_Readme deletes help_folder when the version changes, so each new version
        /// unpacks the archive again.
        /// </summary>
        private void Extract_helpfile()
        {
            if (!(Directory.Exists(help_folder) && File.Exists(help_folder + "\\" + GlobalVar.HelpIndexFile)))
            {
                try
                {
                    Directory.CreateDirectory(help_folder);
                    if (File.Exists(GlobalVar.HelpZipFile))
                    {
                        using (ZipFile zipFile = new ZipFile(GlobalVar.HelpZipFile))
                        {
                            zipFile.ExtractAll(help_folder, ExtractExistingFileAction.OverwriteSilently);
                        }
                    }
                }
                catch
                { }
            }
        }
		/// <summary>
		/// 開Thread去偵測USB
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
        void bw_DoWork(object sender, DoWorkEventArgs e)
        {
            // Waits two seconds after the worker starts, then unpacks help and scans the disks.
            Thread.Sleep(2000);
            Extract_helpfile();
            // Finds a pen that is already attached when the window opens; UsbPenStateChanged
            // handles add and remove events after that.
            Collection<iTuner.UsbDisk> cs = this.usbman.GetAvailableDisks();
            foreach (iTuner.UsbDisk disk in cs)
            {
                if (e.Cancel)
                {
                    return;
                }

				// The first disk whose model contains a factory code becomes the connected pen,
				// and the method returns at once. So the ad-page probe below runs only when no pen
				// is found at startup.
				foreach (string cd in USB_FACTORY_CODE)
				{
					if (disk.Model.Contains(cd))
					{
						this.connectedUsbDevice = disk;
						// A pen with no volume label gets GlobalVar.DefaultVolumeName.
						if (string.IsNullOrEmpty(disk.Volume))
						{
							// A pen whose volume label is empty gets the default label, written
							// through DriveInfo from this worker thread.
							DriveInfo drive = new DriveInfo(this.connectedUsbDevice.Name);
							drive.VolumeLabel = GlobalVar.DefaultVolumeName;
						}
						return;
					}
				}

            }

            // Blocking probe of the ad page. The result is kept in IsWebReady for the completed
            // handler, and any exception is shown in a message box, leaving IsWebReady false.
            try
            {
                if (GlobalVar.ADV_ENABLE)
                {
                    using (StreamReader stream = new StreamReader(m_webChecker.OpenRead(GlobalVar.ADV_URL)))
                    {
                        string webText = stream.ReadToEnd();
                        IsWebReady = !(webText.Contains("404")||webText.Contains("error"));
                    }
                }
            }
            catch (Exception se)
            {
                MessageBox.Show(se.Message);
            }
        }

        /// <summary>
        /// The USB state event is subscribed before the worker starts, so a pen plugged in during
        /// the startup scan is still reported. UpdateServerView then draws the logged-out layout
        /// with only the login button.
        /// </summary>
        private void Main_Startup()
        {
            usbman.StateChanged += new iTuner.UsbStateChangedEventHandler(UsbPenStateChanged);
            SecTask_Startup();
            UpdateServerView();
        }

        /// <summary>
        /// 刷新帳號所有本的內容（本、章、聲音筆）
        /// </summary>
        private void RefreshServerViewer()
        {
            // Throws away all buddy expanders and builds one new expander for each buddy in Buddys
            // through BuddyExpanderCreate.
            this.MyServerBuddyPanel.Children.Clear();
            foreach (Buddy myBuddy in this.Buddys)
            {
                BuddyExpanderCreate(myBuddy);
            }
        }

        /// <summary>
        /// 更新畫面
        /// </summary>
        private void UpdateServerView()
        {
            // Switches between the two server layouts. Logged in: the server buttons are visible,
            // login is hidden, the buddy expanders are rebuilt and the footer shows the total book
            // count. Logged out: the buttons, footer and buddy view are hidden.
            if (this.connectedServer)
            {
                MyServerListBox.DataContext = null;
                butUploadBook.Visibility = butServerRefresh.Visibility = butServerDelete.Visibility = butServerDownload.Visibility = butServerLogout.Visibility = System.Windows.Visibility.Visible;
                butServerLogin.Visibility = System.Windows.Visibility.Collapsed;
                RefreshServerViewer();
                MyServerListBox.Visibility = System.Windows.Visibility.Hidden;
                this.MyServerBuddyViewer.Visibility = System.Windows.Visibility.Visible;
                // Sums the books across all buddies; for example, two buddies with 3 and 4 books
                // give a footer count of 7.
                int bookcount = 0;
                if (Buddys != null)
                {
                    foreach (Buddy bds in Buddys)
                    {
                        bookcount += bds.BuddyBooks.Count;
                    }
                }
                stServBooks.Text = String.Format(Properties.Resources.TB_NUM_BOOK, bookcount);
            }
            else
            {
				MyServerListBox.DataContext = null;
                butUploadBook.Visibility = butServerRefresh.Visibility = butServerDelete.Visibility = butServerDownload.Visibility = butServerLogout.Visibility = System.Windows.Visibility.Collapsed;
                butServerLogin.Visibility = System.Windows.Visibility.Visible;
				stServBooks.Text = "";
				this.MyServerBuddyViewer.Visibility = System.Windows.Visibility.Hidden;
            }
            // Drops onto the server list are accepted only while logged in.
            MyServerListBox.AllowDrop = connectedServer;
        }

        /// <summary>
        /// Reloads everything shown about the pen: its label, the book list from the playlist or
        /// playlists, the recordings, and the space figures turned into playing time. It does
        /// nothing when no pen is connected.
        /// </summary>
        private void UpdateUsbCapacity()
        {
			if (this.connectedUsbDevice == null)
			{
				return;
			}
            // Each DataContext is set to null and then back to this window, which forces the
            // bindings to read the lists again after they have been replaced.
            MyDeviceList.DataContext = null;
            UsbPen myUsbPen = new UsbPen(this.connectedUsbDevice);
            this.MyTotalSize.Text = String.Format("{0}", myUsbPen.GetLabel());
            // The teacher build also reads the custom playlist, passing the list already read so
            // that both are merged. If neither file yields a list, an empty BookShelfOnDevice is
            // used, so DeviceBooks is never null after this point.
            DeviceBList = BookShelfOnDevice.ReadFromPlaylist(this.connectedUsbDevice.Name + PLAYLIST_FILE, null);
            if (App.IsTeacherVersion)
            {
                DeviceBList = BookShelfOnDevice.ReadFromPlaylist(this.connectedUsbDevice.Name + CUS_PLAYLIST_FILE,DeviceBList);
            }
            if (null == DeviceBList)
            {
                DeviceBList = new BookShelfOnDevice();
            }
            DeviceBooks = DeviceBList.BooksOnDevice;
            this.MyDeviceList.DataContext = this;
            MyA16RecordList.DataContext = null;
            A16Records = new List<A16Record>();
            myUsbPen.Scanning(A16Records);
            MyA16RecordList.DataContext = this;
            DriveInfo tmpDriveInfo = new DriveInfo(this.connectedUsbDevice.Name);
            // Byte sizes are turned into playing time with Size2length and formatted with
            // Time2String. The same three strings fill both the size panel and the time panel.
            this.MyBookSize.Text = A16Convertor.Time2String(A16Convertor.Size2length((long)(myUsbPen.AllBookSize)));
            this.MyRecordSize.Text = A16Convertor.Time2String(A16Convertor.Size2length((long)(myUsbPen.AllRecordSize)));
            this.MyFreeSize.Text = A16Convertor.Time2String(A16Convertor.Size2length(tmpDriveInfo.AvailableFreeSpace));
            this.MyBookUsedTime.Text = MyBookSize.Text;
            this.MyRecUsedTime.Text = MyRecordSize.Text;
            this.MyAvailableTime.Text = MyFreeSize.Text;
            DeviceSpace.DataContext = null;
            // Both fractions share one denominator, free + book + record. For example, 200 MB of
            // books, 100 MB of records and 700 MB free give MyBookSize_P = 0.2 and MyRecordSize_P
            // = 0.1 + 0.2 = 0.3.
            this.MyBookSize_P = (double)(myUsbPen.AllBookSize) / (double)((tmpDriveInfo.AvailableFreeSpace + (long)(myUsbPen.AllBookSize) + (long)(myUsbPen.AllRecordSize)));
            this.MyRecordSize_P = (double)(myUsbPen.AllRecordSize) / (double)((tmpDriveInfo.AvailableFreeSpace + (long)(myUsbPen.AllBookSize) + (long)(myUsbPen.AllRecordSize))) + MyBookSize_P;
            DeviceSpace.DataContext = this;
            // The book count is taken from the list box items after rebinding, so it matches what
            // is shown.
            stDeviceBooks.Text = String.Format(Properties.Resources.TB_NUM_BOOK, MyDeviceList.Items.Count);
        }
		/// <summary>
		/// A null name means no pen: playback stops, the device controls hide, the ad view returns,
		/// the record list is dropped and, if the ad page was ready, the browser goes back to it. A
		/// name means a pen is present: the device panes show, any pending asynchronous web check
		/// is cancelled and the capacity is reloaded.
		/// </summary>
		private void UpdateUsbPenStatus(string usbdisk = null)
		{
            if (usbdisk == null)
            {
                this.m_a18player.Close();
                butDevEject.Visibility = this.butDevDelete.Visibility = this.butDevRestore.Visibility = butDevImport.Visibility = System.Windows.Visibility.Hidden;
                butSend2Dev.Visibility = System.Windows.Visibility.Hidden;
                Device_BG_Image.Visibility = System.Windows.Visibility.Hidden;
                USB_DeviceView.Visibility = System.Windows.Visibility.Hidden;
                FEP_AdvView.Visibility = System.Windows.Visibility.Visible;
                FEP_AdvBrowser.Visibility = System.Windows.Visibility.Hidden;
                this.A16Records = null;
                //Return to main page
                if (IsWebReady)
                {
                    advBrowser.Navigate(GlobalVar.ADV_URL);
                }
            }
            else
            {
                butDevEject.Visibility = this.butDevDelete.Visibility = this.butDevRestore.Visibility = butDevImport.Visibility = System.Windows.Visibility.Visible;
                butSend2Dev.Visibility = System.Windows.Visibility.Visible;
                Device_BG_Image.Visibility = System.Windows.Visibility.Visible;
                USB_DeviceView.Visibility = System.Windows.Visibility.Visible;
                FEP_AdvView.Visibility = System.Windows.Visibility.Hidden;
                FEP_AdvBrowser.Visibility = System.Windows.Visibility.Collapsed;
                // Only an asynchronous read makes IsBusy true, so this cancels a pending
                // OpenReadAsync and leaves the ad view hidden.
                if (m_webChecker.IsBusy)
                {
                    m_webChecker.CancelAsync();
                }
                this.UpdateUsbCapacity();
            }
            // An editor that is open at that moment gets the current record list, or null after a
            // removal.
            if (null != m_MyWinBook)
            {
                m_MyWinBook.A18Records = this.A16Records;
            }
		}
        /// <summary>
        /// Handles USB add and remove events. An Added event counts only for a disk whose model
        /// matches a factory code; that disk becomes the connected pen, gets the default label if
        /// it has none, and is shown. A Removed event clears the pen and switches to the no-pen
        /// view.
        /// </summary>
        private void UsbPenStateChanged(iTuner.UsbStateChangedEventArgs e)
        {
			bool match_cd = false;
			foreach (string cd in USB_FACTORY_CODE)
			{
				if (e.Disk.Model.Contains(cd))
				{
					match_cd = true;
					break;
				}
			}

			// match_cd is computed first, so an added disk that is not a pen leaves the current
			// state unchanged.
			if (match_cd && e.State == iTuner.UsbStateChange.Added)
            {
                this.connectedUsbDevice = e.Disk;

                if (string.IsNullOrEmpty(connectedUsbDevice.Volume))
                {
                    DriveInfo tmpDevice = new DriveInfo(this.connectedUsbDevice.Name);
                    tmpDevice.VolumeLabel = GlobalVar.DefaultVolumeName;
                }

                this.UpdateUsbPenStatus(e.Disk.Name);
            }
			else if (e.State == iTuner.UsbStateChange.Removed)
            {
                this.connectedUsbDevice = null;
                this.UpdateUsbPenStatus(null);
            }
        }
        /// <summary>
        /// Corporate build only: when the registration is not valid, the registration dialog is
        /// shown, and refusing it shows a contact error and closes the window.
        /// </summary>
        private void Installation_Checker()
        {
            UserRegs uReg = new UserRegs();
            uReg.Owner = this;
            if (!uReg.IsValid())
            {
                this.GrayWindows(true);
                bool? result = uReg.ShowDialog();
                if (!(result.HasValue && result.Value))
                {
                    MessageBox.Show(Properties.Resources.ERR_CONTACT_EVRERIX, Properties.Resources.TXT_ERROR, MessageBoxButton.OK, MessageBoxImage.Error);
                    this.Close();
                    return;
                }
                this.GrayWindows(false);
            }
        }
        /// <summary>
        /// version_file stores the version of the last run. When it is missing or does not contain
        /// the current version, the run counts as an upgrade: the license marker and help folder
        /// are deleted, the readme opens in Notepad and the version is recorded. After that, a
        /// missing license marker brings up the license dialog.
        /// </summary>
        private void Show_Readme()
        {
            string version = Assembly.GetExecutingAssembly().GetName().Version.ToString();
            bool last_cfg = true;
            if (File.Exists(version_file))
            {
                using (StreamReader sr = new StreamReader(version_file))
                {
                    // A substring test: the file passes when its text contains the current version
                    // string anywhere.
                    if (sr.ReadToEnd().Contains(version))
                        last_cfg = false;
                    sr.Close();
                }
            }
            // Deleting the license marker here makes the license dialog below appear again after
            // every version change.
            if (last_cfg )
            {
                if (File.Exists(licenseEnable_file))
                    File.Delete(licenseEnable_file);
                if (Directory.Exists(help_folder))
                    Directory.Delete(help_folder, true);

				// The readme is looked for in the current directory. If it is absent, the version
				// file is not written here, so this upgrade block runs again next time unless the
				// license step below writes the version.
				string readme_file = System.Environment.CurrentDirectory + "\\Readme.txt";
				if (File.Exists(readme_file))
				{
					try
					{
						Process.Start("notepad.exe", readme_file);
						using (StreamWriter sw = new StreamWriter(version_file))
						{
							sw.WriteLine(version);
							sw.Close();
						}
					}
					catch(Exception exx)
					{
						MessageBox.Show(exx.Message);
					}
                }
            }
            // Without the license marker: the license text must load, or the user is told to
            // reinstall and the window closes. Declining also closes the window. Accepting writes
            // the version file and the marker, saves any language chosen in the dialog, and
            // restarts the process.
            if (!File.Exists(licenseEnable_file))
            {
                LicenseBox lic = new LicenseBox();
                lic.Owner = this;
                if (!lic.LoadLicenseFile(Properties.Resources.FILE_LICENSE))
                {
                    System.Windows.MessageBox.Show(Properties.Resources.MSG_REINSTALL, Properties.Resources.TXT_ERROR, MessageBoxButton.OK, MessageBoxImage.Error );
                    this.Close();
                    return;
                }
                
                this.GrayWindows(true);
                bool? result = lic.ShowDialog();
                if (!(result.HasValue && result.Value))
                {
                    this.Close();
                    return;
                }
                this.GrayWindows(false);
                
                // Written only after the license is accepted, so declining leaves both markers
                // absent and the dialog comes back on the next start.
                using (StreamWriter sw = new StreamWriter(version_file))
                {
                    sw.WriteLine(version);
                    sw.Close();
                }

                using (StreamWriter sw = new StreamWriter(licenseEnable_file))
                {
                    sw.WriteLine(version);
                    sw.Close();
                }
                
                if (!string.IsNullOrEmpty(lic.Lang))
                {
                    App.SaveLanguage(lic.Lang);
                }

                //restart
                Process.Start(Environment.ProcessPath);
                // A new instance has just been started from the current executable path; this one
                // asks the application to shut down.
                Application.Current.Shutdown();
            }
        }
        /// <summary>
        /// Fixes the window at 1024×720, without a border or resizing, and turns off the main
        /// viewer's scroll bars so that the content is laid out at exactly that size.
        /// </summary>
        private void AdjustScreen()
        {
			double h = SystemParameters.WorkArea.Height;
            double w = SystemParameters.WorkArea.Width;
			this.WindowStyle = System.Windows.WindowStyle.None;
			this.ResizeMode = ResizeMode.NoResize;
			this.Width = 1024;
			this.Height = 720;
            MainViewer.VerticalScrollBarVisibility = ScrollBarVisibility.Disabled;
            MainViewer.HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
			MainViewer.Height = 720;
			MainViewer.Width = 1024;
        }
        /// <summary>
        /// Startup runs in this order: strip the system menu, run the version and license checks
        /// (and registration in the corporate build), show the no-pen state, hook the title-bar
        /// images, make sure both folders exist, open the bookshelf and load its stickers, bind the
        /// lists, and start the USB and server parts. Any exception is shown, and AdjustScreen
        /// still runs.
        /// </summary>
        private void jaldetiaMain_Loaded(object sender, RoutedEventArgs e)
        {
            IntPtr hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
            // Clears bit 0x00080000 from the current style value: style & ~WS_SYSMENU.
            SetWindowLong(hwnd, GWL_STYLE, GetWindowLong(hwnd, GWL_STYLE) & ~WS_SYSMENU);

            try
            {
                this.Show_Readme();
            	if (Properties.Settings.Default.CORPVERSION)
            	{
                	this.Installation_Checker();
            	}
                UpdateUsbPenStatus();

				// The close button from the template is found by its part name, and IsCancel is
				// turned off so that pressing Esc does not trigger it.
				_close = (Button)Template.FindName("PART_Close", this);
				if (_close != null) _close.IsCancel = false;

                this.Main_Min.MouseDown += new MouseButtonEventHandler(Main_Min_MouseDown);
                this.Main_Close.MouseDown += new MouseButtonEventHandler(Main_Close_MouseDown);
                this.Main_Help.MouseDown += new MouseButtonEventHandler(Main_Help_MouseDown);
                // The bookshelf folder is created if needed; config_folder is created next in
                // every case.
                if (!Directory.Exists(this.bookshelf_folder))
                {
                    Directory.CreateDirectory(this.bookshelf_folder);
                }
                // The server's book and buddy lists are cached in the config folder.
                Directory.CreateDirectory(this.config_folder);
                this.m_bookshelfFile = this.bookshelf_folder + @"\mybookself.xml";
                this.m_bs.m_Path = this.bookshelf_folder;
                this.Books = this.m_bs.Books;
                // OpenXML returning 0 while no file exists means a first run, so one starter book
                // titled from resources is added. An existing file that yields 0 books gets no
                // starter book.
                if (this.m_bs.OpenXML(this.m_bookshelfFile, false) == 0 && !File.Exists(this.m_bookshelfFile))
                {
                    Book myFB = new Book(this.bookshelf_folder, null, true);
                    myFB.BookTitle = Properties.Resources.TB_MY_FIRST_BOOK;
                    Books.Add(myFB);
                }
                // StickerNumber is loaded with every sticker on the shelf; the edit, delete and
                // close paths do the same again after each change.
                StickerNumber.Import(this.m_bs.GetAllSticker());
                // Placeholder fractions for the space bar until UpdateUsbCapacity measures a pen.
                MyBookSize_P = 0.3;
                MyRecordSize_P = 0.8;
				DeviceSpace.DataContext = this;
				DummyBuddy();
                MyComputerListBox.DataContext = this;
                
                this.Main_Startup();
                UpdateNumBooks();
            }
            catch (Exception ex2)
            {
                MessageBox.Show(ex2.Message, Title, MessageBoxButton.OK, MessageBoxImage.Hand);
            }
            AdjustScreen();
        }

        /// <summary>
        /// Opens the help index with the configured browser. The loop checks the same path three
        /// times with no pause, and the not-found message appears only on the third miss (cc == 2).
        /// Errors from starting the process are shown in a message box.
        /// </summary>
        void Main_Help_MouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                for (int cc = 0; cc < 3; cc++)
                {
                    string index = help_folder + "\\" + GlobalVar.HelpIndexFile;
                    if (File.Exists(index))
                    {
                        Process.Start(new ProcessStartInfo(GlobalVar.IE_EXE, index) { UseShellExecute = true });
                        break;
                    }
                    else if (cc > 1)
                    {
                        MessageBox.Show(Properties.Resources.ERR_HELP_NOT_FOUND, Properties.Resources.TXT_ERROR, MessageBoxButton.OK, MessageBoxImage.Hand);
                    }
                }
            }
            catch (Exception exx)
            {
                MessageBox.Show(this, exx.Message, Properties.Resources.TXT_ERROR, MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }
        /// <summary>
        /// Rebinding the list box to this window makes it read Books again; the book counter is
        /// updated with it.
        /// </summary>
        private void RefreshMyComputerList()
        {
            MyComputerListBox.DataContext = null;
            MyComputerListBox.DataContext = this;
            UpdateNumBooks();
        }
        /// <summary>
        /// Only a left-button press on the title-bar image closes the window; other buttons are
        /// ignored.
        /// </summary>
        void Main_Close_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton != MouseButton.Left)
            {
                return;
            }
            this.Close();
        }
        void Main_Min_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton != MouseButton.Left)
            {
                return;
            }
            this.WindowState = WindowState.Minimized;
        }
        /// <summary>
        /// Opens the editor for the double-clicked book. On OK, the edited copy replaces the book
        /// at the same index in Books (the list shared with m_bs), the shelf is saved and the
        /// stickers are loaded again. Cancelling changes nothing, and the selection is restored in
        /// both cases.
        /// </summary>
        private void MyComputerListBox_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            int nIndex = MyComputerListBox.SelectedIndex;
            if (nIndex >= 0)
            {
                this.GrayWindows(true);
                this.m_MyWinBook = new control.WinBook(Books[nIndex]);
                this.m_MyWinBook.Owner = this;
                this.m_MyWinBook.A18Records = this.A16Records;
                // GetValueOrDefault turns a null dialog result into false, so only an explicit OK
                // counts.
                if (this.m_MyWinBook.ShowDialog().GetValueOrDefault())
                {
                    Books[nIndex] = this.m_MyWinBook.GetUpdateBook;
                    m_bs.Save2XML(this.m_bookshelfFile);
                    StickerNumber.Import(this.m_bs.GetAllSticker());
                }
                this.GrayWindows(false);
                MyComputerListBox.Items.Refresh();
                MyComputerListBox.ScrollIntoView(Books[nIndex]);
                MyComputerListBox.SelectedIndex = nIndex;
                m_MyWinBook = null;
            }
        }
        /// <summary>
        /// Dims the main window and hides the ad browser while a dialog is up, and restores both
        /// afterwards. Callers pair true with false around each dialog, many of them in a finally
        /// block.
        /// </summary>
        private void GrayWindows(bool bEnable)
        {
            if (bEnable)
            {
                this.Opacity = 0.8;
                this.advBrowser.Visibility = System.Windows.Visibility.Hidden;
                }
            else
            {
                this.Opacity = 1;
                this.advBrowser.Visibility = System.Windows.Visibility.Visible;
                }
        }
        
        /// <summary>
        /// Stops playback, logs out of the server if a session is open, then saves the bookshelf
        /// XML and the sticker numbers, loading the stickers from the shelf first so that the file
        /// matches it.
        /// </summary>
        private void jaldetiaMain_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // m_bookshelfFile is set part way through jaldetiaMain_Loaded. If the window closes
            // before that point, nothing is saved.
            if (null == this.m_bookshelfFile)
            {
                return;
            }

            //
            // Prevent Playing
            //
            this.m_a18player.Close();
            //
            // Logout Server Account
            //
            if (this.connectedServer)
            {
				if (null != serProtocol)
				{
					serProtocol.Logout();
				}
            }
           
            // The save happens on every close once startup has got this far, even when nothing
            // changed.
            this.m_bs.Save2XML(this.m_bookshelfFile);
            StickerNumber.Import(this.m_bs.GetAllSticker());
            StickerNumber.Save2File(sticker_file);
        }
        /// <summary>
        /// Deletes the files in the download temp folder and then the folder itself. Any failure is
        /// ignored, and a null or missing folder is skipped.
        /// </summary>
        private void ClearCachedData()
        {
            if (!string.IsNullOrEmpty(cachedFolder) && Directory.Exists(cachedFolder))
            {
                try
                {
                    foreach (string myfile in Directory.GetFiles(cachedFolder))
                    {
                        File.Delete(myfile);
                    }
                    Directory.Delete(cachedFolder, true);
                }
                catch { }
            }
        }
        /// <summary>
        /// After the cache is cleared, the process is killed outright, which also ends any threads,
        /// dialogs or downloads still running.
        /// </summary>
        private void jaldetiaMain_Closed(object sender, EventArgs e)
        {
            this.ClearCachedData();

            // Shows the local book count in the footer when the list exists.
            Process.GetCurrentProcess().Kill();
        }
        private void UpdateNumBooks()
        {
            if (Books != null)
            {
                stNumBooks.Text = String.Format(Properties.Resources.TB_NUM_BOOK, Books.Count);
            }
        }
        /// <summary>
        /// Local books are capped at 200. A new book opens in the editor and is added only when the
        /// editor was not cancelled; the shelf XML is not saved here but on a later edit, delete or
        /// close.
        /// </summary>
        private void butAddBook_Click(object sender, RoutedEventArgs e)
        {
            if(this.Books.Count() >= 200)
            {
                MessageBox.Show(Properties.Resources.ERR_REACH_MAX_BOOKS, Title, MessageBoxButton.OK, MessageBoxImage.Hand);
                return;
            }
            
            Book newbook = new Book(bookshelf_folder,null,true);

            this.GrayWindows(true);
            this.m_MyWinBook = new control.WinBook(newbook);
            this.m_MyWinBook.Owner = this;
            this.m_MyWinBook.A18Records = this.A16Records;
            this.m_MyWinBook.ShowDialog();
            // IsCancel is checked instead of the dialog result; on cancel newbook is still the
            // unsaved object, which is what ScrollIntoView receives.
            if (!this.m_MyWinBook.IsCancel)
            {
                newbook = this.m_MyWinBook.GetUpdateBook;
                Books.Add(newbook);
            }
            this.GrayWindows(false);
            MyComputerListBox.Items.Refresh();
            MyComputerListBox.ScrollIntoView(newbook);
            // The last item is selected even after a cancel, because the list is unchanged and its
            // last item is then the previous last book.
            MyComputerListBox.SelectedIndex = MyComputerListBox.Items.Count - 1;
            UpdateNumBooks();
            m_MyWinBook = null;
        }
        /// <summary>
        /// Removes every checked local book the user confirms, with No as the default answer. The
        /// shelf is saved and the stickers loaded again only when at least one book was removed; an
        /// exception stops the loop but what was already removed is still saved.
        /// </summary>
        private void butDelBook_Click(object sender, RoutedEventArgs e)
        {

            bool bModified = false;

            if (Books.Count == 0)
            {
                return;
            }

            try
            {
                // Walks from the end, so removing a book from the shared list does not shift the
                // indexes of books not yet visited.
                for (int n = Books.Count - 1; n >= 0; --n)
                {
                    Book ab = Books[n];
                    if (ab.IsChecked)
                    {
                        if (MessageBox.Show(String.Format(Properties.Resources.MSG_CONFIRM_TO_REMOVE, ab.BookTitle), Properties.Resources.TXT_WARNING, MessageBoxButton.YesNo, MessageBoxImage.Exclamation, MessageBoxResult.No) == MessageBoxResult.Yes)
                        {
                            m_bs.Remove(ab);
                            bModified = true;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, Properties.Resources.TXT_ERROR, MessageBoxButton.OK, MessageBoxImage.Hand);
            }

            if (bModified)
            {
                this.m_bs.Save2XML(this.m_bookshelfFile);
                StickerNumber.Import(this.m_bs.GetAllSticker());
                MyComputerListBox.Items.Refresh();
                UpdateNumBooks();
            }
        }
        /// <summary>
        /// Copies the selected local books to the pen. Books that are not completed, whose titles
        /// already exist on the pen, or whose stickers belong to another book on the pen are
        /// skipped with a message. The rest are sent only if they fit in 90% of the free space, and
        /// the playlists are then rewritten and the capacity reloaded.
        /// </summary>
        private void butSend2Dev_Click(object sender, RoutedEventArgs e)
        {
            Int64 nSize = 0;
            int nSelectedItems = 0;
            bool bContainTeachingBook = false;
            bool bSendBook = false;
			
			if (this.connectedUsbDevice == null)
			{
				return;
			}

            control.FileProcess fp = new FileProcess();
            Book[] myComputerSel = GetMyComputerSel();

            //
            // Validate multi-teacher books 
            //
            if (App.IsTeacherVersion && null!=myComputerSel)
            {
                // Teacher build: a publisher book must be the only book selected. If one is
                // selected, the publisher book already on the pen is deleted before sending, since
                // the pen holds one at a time.
                foreach (Book b in myComputerSel)
                {
                    if (b.IsPublisher && 1 < myComputerSel.Length)
                    {
                        MessageBox.Show(this, Properties.Resources.MSG_ONLYONE_PUBLISHERBOOK, Properties.Resources.TXT_ERROR, MessageBoxButton.OK, MessageBoxImage.Hand);
                        return;
                    }
                    if (b.IsPublisher)
                    {
                        bContainTeachingBook = true;
                    }
                }
                if (bContainTeachingBook)
                {
                    string del_book = DeviceBList.FindPublisherBook();
                    if (null != del_book)
                    {
                        DeviceBList.DeleteBook(del_book, connectedUsbDevice.Name);
                        // Rewritten at once, so the playlists don't name the deleted book when
                        // nothing is sent below.
                        DeviceBList.WriteToPlaylist(this.connectedUsbDevice.Name + PLAYLIST_FILE, false);
                        DeviceBList.WriteToPlaylist(this.connectedUsbDevice.Name + CUS_PLAYLIST_FILE, true);
                    }
                }
            }

            // A null selection becomes an empty array, so nSelectedItems stays 0 and the "select
            // an item" message appears.
            foreach (Book ab in myComputerSel ?? new Book[0])
            {
                nSelectedItems++;
                //
                //  No Completed 
                //  Don't transfer
                //
                if (!ab.IsCompleted)
                {
                   MessageBox.Show(String.Format(Properties.Resources.ERR_CANNOT_TRANSFER, ab.BookTitle), Properties.Resources.TXT_WARNING, MessageBoxButton.OK, MessageBoxImage.Warning);
                }
                else if (DeviceBList.IsExistBook(ab.BookTitle))
                {
                    MessageBox.Show(String.Format(Properties.Resources.ERR_SAME_BOOK, ab.BookTitle), Properties.Resources.TXT_WARNING, MessageBoxButton.OK, MessageBoxImage.Warning);
                }
                else
                {
					// Checks each sticker of the book against the pen. A sticker already owned by
					// a book with a different title is a conflict, and all conflicts are listed in
					// one message before the book is skipped.
					string[] stickernumber = ab.GetAllSticker();
					if (stickernumber.Length > 0)
					{
						string err_msg = "";
						foreach (string sn in stickernumber)
						{
							// For example, sending "Zoo" when the pen maps sticker 1001 to "Farm"
							// adds one line for 1001 and "Farm", and "Zoo" is not sent. The same
							// sticker under the same title is not a conflict.
							string msg = this.DeviceBList.GetBookTitle(sn);
							if (!string.IsNullOrEmpty(msg) && ab.BookTitle.CompareTo(msg) != 0)
							{
								err_msg += String.Format(Properties.Resources.ERR_EXISTED_BOOK.Replace("\\n", "\n"), sn, msg);
							}
                        }

						if (!string.IsNullOrEmpty(err_msg))
						{
							MessageBox.Show(err_msg, Properties.Resources.TXT_WARNING);
							continue;
						}
					}
					bSendBook = true;
                    nSize += ab.GetA180FileSize();
                    fp.Books.Add(ab);
                }//
            }
            // nSelectedItems counts every selected book, skipped ones included, so this message
            // appears only when nothing was selected at all.
            if (0 == nSelectedItems)
            {
                MessageBox.Show(Properties.Resources.ERR_SEL_ITEM, Properties.Resources.TXT_INFO, MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
			// Everything selected was skipped, and each skip has already been explained in its own
			// message.
			if (bSendBook == false)
			{
				return;
			}
            DriveInfo di = new DriveInfo(connectedUsbDevice.Name);
            // Leaves a 10% margin: with 100 MB free, up to 90 MB of book files may be sent.
            if (nSize > di.AvailableFreeSpace * 0.9)
            {
                MessageBox.Show(Properties.Resources.ERR_NO_SPACE, Properties.Resources.TXT_ERROR, MessageBoxButton.OK, MessageBoxImage.Hand);
                return;
            }
            fp.DestFolder = connectedUsbDevice.Name;
            fp.BSOnDevice = this.DeviceBList;
            // Books are written encrypted exactly when a publisher book is among them.
            fp.IsEncrypted = bContainTeachingBook;
            this.GrayWindows(true);
            fp.Owner = this;
            fp.ShowDialog();
            this.GrayWindows(false);
            // The playlists are written after the copy dialog closes, whatever its result, so they
            // match whatever FileProcess left in DeviceBList.
            this.DeviceBList.WriteToPlaylist(this.connectedUsbDevice.Name + PLAYLIST_FILE, false);
            if (App.IsTeacherVersion)
            {
                this.DeviceBList.WriteToPlaylist(this.connectedUsbDevice.Name + CUS_PLAYLIST_FILE, true);
            }
            UpdateUsbCapacity();
        }

        /// <summary>
        /// After a confirmation whose default is No, runs the helper program from the application
        /// folder with the pen's drive name and waits for it to exit. Failures to start it are
        /// ignored.
        /// </summary>
        private void butDevEject_Click(object sender, RoutedEventArgs e)
        {
            if (this.connectedUsbDevice != null)
            {
                if (MessageBox.Show(Properties.Resources.MSG_EJECT, Properties.Resources.TXT_EJECT, MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) == MessageBoxResult.No)
                {
                    return;
                }

                try
                {
                    // The dialog result is compared with No, so closing the box any other way also
                    // counts as consent.
                    Process myProc = new Process();
                    myProc.StartInfo.FileName = GlobalVar.AppFolder + "\\RDrive.exe";

                    myProc.StartInfo.Arguments = this.connectedUsbDevice.Name;
                    
                    myProc.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                    if (myProc.Start())
                    {
                        myProc.WaitForExit();
                    }

                    myProc.Close();
                }
                catch
                {

                }
            }
        }

        /// <summary>
        /// Opens the link with the configured browser. Handled stops the click from bubbling to the
        /// window's MouseLeftButtonDown, which would otherwise call DragMove.
        /// </summary>
        private void Twitter_Link_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                Process.Start(new ProcessStartInfo(GlobalVar.IE_EXE, GlobalVar.Twitter_URL) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, Properties.Resources.TXT_ERROR, MessageBoxButton.OK, MessageBoxImage.Hand);
            }
            e.Handled = true;
        }

        private void FaceBook_Link_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                Process.Start(new ProcessStartInfo(GlobalVar.IE_EXE, GlobalVar.FaceBook_URL) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, Properties.Resources.TXT_ERROR, MessageBoxButton.OK, MessageBoxImage.Hand);
            }
            e.Handled = true;
        }
        /// <summary>
        /// Opens the invitation dialog over the current server session; without a login it only
        /// reports that a login is needed.
        /// </summary>
        private void Invite_Button_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (connectedServer)
            {
                invitemail em = new invitemail();
                em.hConn = serProtocol;
                em.Owner = this;
                em.ShowDialog();
            }
            else
            {
                MessageBox.Show(Properties.Resources.ERR_LOGIN_FIRST, Properties.Resources.TXT_ERROR, MessageBoxButton.OK, MessageBoxImage.Hand);
            }
            e.Handled = true;
        }
        private void Syvanix_Link_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                Process.Start(new ProcessStartInfo(GlobalVar.IE_EXE, GlobalVar.Syvanix_URL) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, Properties.Resources.TXT_ERROR, MessageBoxButton.OK, MessageBoxImage.Hand);
            }
            e.Handled = true;
        }
        /// <summary>
        /// Builds two path lists from the pen's recordings, one with the selected records and one
        /// with all of them, each as drive name + FullPath(title) + ".a18". The restore dialog gets
        /// both, and the capacity is reloaded afterwards.
        /// </summary>
        private void butDevRestore_Click(object sender, RoutedEventArgs e)
		{
			if (this.connectedUsbDevice == null)
			{
				return;
			}

            List<string> tmpFilelist = new List<string>();
            List<string> allFilelist = new List<string>();
            foreach (A16Record a16Rec in A16Records)
            {
                // For example, a drive named "E:\" and a title whose FullPath is "rec\1001" give
                // "E:\rec\1001.a18".
                String filePath = this.connectedUsbDevice.Name + A16Convertor.FullPath(a16Rec.MyRecordTitle) + ".a18";
                if (a16Rec.MyRecordSelected.GetValueOrDefault())
                {
                    tmpFilelist.Add(filePath);
                }
                allFilelist.Add(filePath);
            }
            BkRestore bkres = new BkRestore();
            bkres.Device_Path = this.connectedUsbDevice.Name;
            bkres.FileList = tmpFilelist.ToArray();
            bkres.AllFileList = allFilelist.ToArray();
            this.GrayWindows(true);
            bkres.Owner = this;
            bkres.ShowDialog();
            this.GrayWindows(false);
            UpdateUsbCapacity();
        }
        /// <summary>
        /// Deletes the selected recordings and then the selected books on the pen, asking once for
        /// each. bRefreshed becomes true as soon as anything is selected, even if every question is
        /// answered No, so the "nothing selected" message means nothing was selected.
        /// </summary>
        private void butDevDelete_Click(object sender, RoutedEventArgs e)
        {
			if (this.connectedUsbDevice == null)
			{
				return;
			}

            bool bRefreshed = false;
            foreach (A16Record a16Rec in A16Records)
            {
                if (a16Rec.MyRecordSelected.GetValueOrDefault())
                {
                    bRefreshed = true;
                    if (MessageBox.Show(String.Format(Properties.Resources.MSG_CONFIRM_REMOVE_REC, a16Rec.MyRecordTitle), Properties.Resources.TXT_QUE, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                    {
                        File.Delete(this.connectedUsbDevice.Name + A16Convertor.FullPath(a16Rec.MyRecordTitle) + ".a18");
                    }
                }
            }
            // Books are collected first and deleted in a second loop, because DeleteBook changes
            // the collection behind DeviceBooks, which the first loop is walking.
            List<BookOnDevice> itemsToRemove = new List<BookOnDevice>();
            foreach (BookOnDevice bk in DeviceBooks)
            {
                if (bk.BookSelected.GetValueOrDefault())
                {
                    bRefreshed = true;
                    itemsToRemove.Add(bk);
                }
            }

            foreach (BookOnDevice abookOnDevice in itemsToRemove)
            {
                if (MessageBox.Show(String.Format(Properties.Resources.MSG_CONFIRM_REMOVE_BOOK, abookOnDevice.BookTitle), Properties.Resources.TXT_QUE, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                {
                    DeviceBList.DeleteBook(abookOnDevice.BookTitle, this.connectedUsbDevice.Name);
                    DeviceBList.WriteToPlaylist(this.connectedUsbDevice.Name + PLAYLIST_FILE, false);
                    if (App.IsTeacherVersion)
                    {
                        DeviceBList.WriteToPlaylist(this.connectedUsbDevice.Name + CUS_PLAYLIST_FILE, true);
                    }
                }
            }
            // Returns before UpdateUsbCapacity only when nothing was selected; otherwise the view
            // is reloaded.
            if (!bRefreshed)
            {
                MessageBox.Show(Properties.Resources.MSG_SEL_REMOVEITEM, Properties.Resources.TXT_INFO, MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            UpdateUsbCapacity();
        }
        /// <summary>
        /// Lets the user drag the borderless window from any area that does not handle the press
        /// itself.
        /// </summary>
        private void jaldetiaMain_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Begin dragging the window
			if (e.LeftButton == MouseButtonState.Pressed)
			{
				DragMove();
				e.Handled = true;
			}
        }

        /// <summary>
        /// Logged out: shows the login dialog again and again, pre-filled from the stored user
        /// data, until a logon succeeds or the dialog is cancelled; each failure shows the server's
        /// message. A success stores the credentials (kept only if "remember" is ticked) and
        /// fetches the lists. Logged in: the same button becomes logout, as the comment further
        /// down describes.
        /// </summary>
        private void butServerLogin_Click(object sender, RoutedEventArgs e)
        {
            if (!connectedServer)
            {
                string szUsername;
                string szPassword;
                LoginBox myLogUI;
                string szError;

                this.GrayWindows(true);
                try
                {
                    GlobalVar.OpenUserData();
                    szUsername = GlobalVar.Username;
                    szPassword = GlobalVar.Password;
                    szError = "";
                    // The loop is left only by a successful logon or by cancelling the dialog.
                    while (!connectedServer)
                    {
                        Mouse.OverrideCursor = null;
                        myLogUI = new LoginBox(true);
                        myLogUI.IsRemembered = !string.IsNullOrEmpty(GlobalVar.Username);
                        myLogUI.User = szUsername;
                        myLogUI.Password = szPassword;
                        myLogUI.ErrorMsg = szError;
                        myLogUI.Owner = this;
                        if (!myLogUI.ShowDialog().GetValueOrDefault())
                        {
                            break;
                        }
                        szUsername = myLogUI.User;
                        szPassword = myLogUI.Password;
                        Mouse.OverrideCursor = Cursors.Wait;
                        // Each attempt builds a new Protocol with the upload event handlers
                        // attached; the one that logs on is kept as the session in serProtocol.
                        serProtocol = new Protocol();
                        serProtocol.MyUploadDataCompleted += new UploadDataCompletedEventHandler(serProtocol_MyUploadDataCompleted);
                        serProtocol.MyUploadProgressChanged += new UploadProgressChangedEventHandler(serProtocol_MyUploadProgressChanged);

                        //Check whether Development URL
                        if (App.ISDEVURL)
                        {
                            // Development build: FIXURL wins when it is set, otherwise DEV_URL is
                            // used. Release build: SERVER_URL1 replaces SERVER_URL when it is not
                            // empty.
                            if (!string.IsNullOrEmpty(App.FIXURL))
                            {
                                serProtocol.SetURL = App.FIXURL;
                            }
                            else
                            {
                                serProtocol.SetURL = GlobalVar.DEV_URL;
                            }
                        }
                        else
                        {
                            serProtocol.SetURL = GlobalVar.SERVER_URL;
                            if (!string.IsNullOrEmpty(GlobalVar.SERVER_URL1))
                            {
                                serProtocol.SetURL = GlobalVar.SERVER_URL1;
                            }
                        }
                        string pv = String.Format("{0:D2}{1:D2}{2:D2}{3:D2}", Assembly.GetExecutingAssembly().GetName().Version.Major,
                            Assembly.GetExecutingAssembly().GetName().Version.Minor,
                            Assembly.GetExecutingAssembly().GetName().Version.Build,
                            Assembly.GetExecutingAssembly().GetName().Version.Revision);
                        if (serProtocol.Logon(szUsername, szPassword, pv, false))
                        {
                            connectedServer = true;
                            GlobalVar.SetUserData(szUsername, szPassword, myLogUI.IsRemembered);
                        }
                        else
                        {
                            MessageBox.Show(this, serProtocol.ErrorMessage, Properties.Resources.TXT_ERROR, MessageBoxButton.OK, MessageBoxImage.Hand);

                        }
                    }
                    // The lists are fetched only after a successful logon; a cancelled login
                    // leaves the view logged out.
                    if (connectedServer)
                    {
                        this.butServerRefresh_Click(null,null);
                    }

                }
                finally
                {
                    // Runs even when an exception escapes, so the cursor, the dimming and the
                    // server view are restored in every case.
                    Mouse.OverrideCursor = null;
                    this.GrayWindows(false);
                    UpdateServerView();
                }
            }
            else
            {
                this.GrayWindows(true);
                LoginBox lb = new LoginBox(false);
                lb.Owner = this;
                // When already connected, the same button acts as logout after confirmation in
                // LoginBox(false): the open session is logged out. connectedServer is cleared in
                // finally, so it is cleared even if Logout throws.
                if (lb.ShowDialog().GetValueOrDefault())
                {
                    try
                    {
                        serProtocol.Logout();
                    }
                    finally
                    {
                        connectedServer = false;
                    }
                }
                UpdateServerView();
                this.GrayWindows(false);
            }
        }

        /// <summary>
        /// Fetches the book list. On a session timeout it reports the error, marks the session
        /// lost, reopens login and returns false. A non-empty reply is saved with an XML header to
        /// xmltempfile, parsed into Buddys and drawn. An empty reply returns false so that the
        /// caller can retry.
        /// </summary>
        private bool RefreshGetListFromServer()
        {
            bool bExecuted = false;
            if (connectedServer && serProtocol != null)
            {
                string r = serProtocol.GetBookList();
                // Calling the login handler from here nests: a successful login calls
                // butServerRefresh_Click, which calls this method again.
                if (serProtocol.IsSessionTimeOut)
                {
                    MessageBox.Show(serProtocol.ErrorMessage, Properties.Resources.TXT_ERROR, MessageBoxButton.OK, MessageBoxImage.Hand);
                    // The session is gone, so the login button logs in again.
                    connectedServer = false;
                    this.butServerLogin_Click(null, null);
                    return false;
                }
                // xmltempfile is more than a parse step: PrepareDownloadList and Join2BookShelf
                // query this same file later.
                if (!string.IsNullOrEmpty(r))
                {
                    Save2XMLFile(r, this.xmltempfile);
                    Buddys = Buddy.ImportFromXML(this.xmltempfile);
                    UpdateServerView();
                    bExecuted = true;
                }
            }
            return bExecuted;
        }
        /// <summary>
        /// Fetches the buddy list and saves it to xmlBuddiesfile, then parses it twice with
        /// different flags for the two buddy lists. A timeout here only reports the error and
        /// returns false, with no new login.
        /// </summary>
        private bool RefreshGetBuddiesListFromServer()
        {
            bool bExecuted = false;
            if (connectedServer && serProtocol != null)
            {
                string r = serProtocol.GetBuddysList();
                // Unlike the book list, this path leaves connectedServer unchanged, so the
                // caller's retry loop can still try again.
                if (serProtocol.IsSessionTimeOut)
                {
                    MessageBox.Show(serProtocol.ErrorMessage, Properties.Resources.TXT_ERROR, MessageBoxButton.OK, MessageBoxImage.Hand);
                    return false;
                }
                if (!string.IsNullOrEmpty(r))
                {
                    Save2XMLFile(r, this.xmlBuddiesfile);
                    MyBuddiesList = Buddies.ImportFromXML(this.xmlBuddiesfile, "/GETBUDDIES", false);
                    MyBuddiesListAllStatus = Buddies.ImportFromXML(this.xmlBuddiesfile, "/GETBUDDIES", true);
                    bExecuted = true;
                }
            }
            return bExecuted;
        }
        
        /// <summary>
        /// Tries the book list and then the buddy list, up to PROTOCOL_RETRY times each. When all
        /// attempts fail (idx ends equal to PROTOCOL_RETRY), it shows an error and reopens login.
        /// Afterwards every buddy waiting on the user gets its own invitation dialog, one after the
        /// other.
        /// </summary>
        private void butServerRefresh_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Mouse.OverrideCursor = Cursors.Wait;
                int idx = 0;
                for (; idx < PROTOCOL_RETRY; ++idx)
                {
                    if (RefreshGetListFromServer())
                    {
                        break;
                    }
                }
                // The loop breaks on success, so idx equals PROTOCOL_RETRY only when all three
                // attempts returned false.
                if (idx == PROTOCOL_RETRY)
                {
                    MessageBox.Show(Properties.Resources.ERR_GETBOOKLIST, Properties.Resources.TXT_ERROR, MessageBoxButton.OK, MessageBoxImage.Hand);
                    this.butServerLogin_Click(null,null);
                }

                idx = 0;
                for (; idx < PROTOCOL_RETRY; ++idx)
                {
                    if (RefreshGetBuddiesListFromServer())
                    {
                        break;
                    }
                }
                if (idx == PROTOCOL_RETRY)
                {
                    MessageBox.Show(Properties.Resources.ERR_GETBUDDYLIST, Properties.Resources.TXT_ERROR, MessageBoxButton.OK, MessageBoxImage.Hand);
                    this.butServerLogin_Click(null,null);
                }

            }
            finally
            {
                Mouse.OverrideCursor = null;
            }
            //
            // Inviting listener
            //
            if (this.MyBuddiesListAllStatus != null)
            {
                // Uses the list parsed with the "all status" flag, because the filtered list may
                // not include pending invitations.
                foreach (Buddies bs in this.MyBuddiesListAllStatus)
                {
                    if (bs.IsWaitingForMe)
                    {
                        InviteBox invbox = new InviteBox(1, bs);
                        invbox.hConn = serProtocol;
                        invbox.Owner = this;
                        invbox.ShowDialog();
                    }
                }
            }

        }

        /// <summary>
        /// Deletes checked server books that belong to the user's own account, after a confirmation
        /// whose default is No; checked books of other buddies are ignored. A failed RemoveBook is
        /// treated as a lost session: the session is dropped, login reopens and the remaining
        /// deletions stop. Any success triggers one refresh at the end.
        /// </summary>
        private void butServerDelete_Click(object sender, RoutedEventArgs e)
        {
            bool bUpdated = false;

            if (Buddys == null)
            {
                return;
            }

            foreach (Buddy myBuddy in this.Buddys)
            {
                foreach (BuddyBook bookInfo in myBuddy.BuddyBooks)
                {
                    if (bookInfo.BookChecked)
                    {
                        // Checked books of other accounts are passed over without any message.
                        if (myBuddy.IsMySelf)
                        {
                            if (MessageBox.Show(String.Format(Properties.Resources.MSG_CONFIRM_TO_REMOVE, bookInfo.BookTitle), Properties.Resources.TXT_QUE, MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.No)
                            {
                                if (!this.serProtocol.RemoveBook(bookInfo.BookID.ToString()))
                                {
                                    MessageBox.Show(this.serProtocol.ErrorMessage, Properties.Resources.TXT_ERROR, MessageBoxButton.OK, MessageBoxImage.Hand);
                                    connectedServer = false;
                                    this.butServerLogin_Click(null, null);
                                    return;
                                }
                                bUpdated = true;
                            }
                        }
                    }
                }
            }
            if (bUpdated)
            {
                butServerRefresh_Click(null, null);
            }
        }
        /// <summary>
        /// Collects the server books to act on: the selected items of the buddy list box clicked
        /// last (remembered in the panel's Tag by lb_SelectionChanged), plus every checked book
        /// across all buddies, without duplicates. Returns null when there are none, and callers
        /// treat null as nothing selected.
        /// </summary>
        private BuddyBook[] GetServerSelectedListBox()
        {
            List<BuddyBook> myBuddyBookList = new List<BuddyBook>();
            if (this.MyServerBuddyPanel.Tag != null)
            {
                ListBox lb = this.MyServerBuddyPanel.Tag as ListBox;
                if (lb != null)
                {
                    for (int myi = 0; myi < lb.SelectedItems.Count; myi++)
                    {
                        BuddyBook myBBook = lb.SelectedItems[myi] as BuddyBook;
                        myBuddyBookList.Add(myBBook);
                    }
                }
            }
            // Reference equality on BuddyBook keeps a book that is both selected and checked from
            // being listed twice.
            if (Buddys != null)
            {
                foreach (Buddy myBuddy in Buddys)
                {
                    foreach (BuddyBook ab in myBuddy.BuddyBooks)
                    {
                        if (ab.BookChecked && myBuddyBookList.IndexOf(ab) < 0)
                        {
                            myBuddyBookList.Add(ab);
                        }
                    }
                }
            }
            if (myBuddyBookList.Count() > 0)
            {
                return myBuddyBookList.ToArray<BuddyBook>();
            }
            return null;
        }




        //--------------------------------------------------------------------------------
        //
        // Dropbox Login etc 
        //
        //--------------------------------------------------------------------------------




        private void butDropbox_Click(object sender, RoutedEventArgs e)
        {
		
			// Shows the login dialog; a null AccessToken means it failed or was cancelled, and the
			// method stops with a message.
			dropbox_login dial = new dropbox_login();
			dial.ShowDialog();
		
			// Check Auth Success?
			if(dial.AccessToken == null)
			{
				System.Windows.Forms.MessageBox.Show("Token nothing");
				return;
			}

			// With the token, a client is created and the account is requested asynchronously.
			// When the request finishes, the callback waits three seconds and then shows the
			// account's email in a WinForms message box.
			dropbox_token = dial.AccessToken;
	
	
		   // Create Dropbox API Config instance, Set Dropbox API Name。
		   dropbox_config = new DropboxClientConfig("LanriNorv2");

		   // Create Dropbox API Operation instance (Operation Token ＆ Operation Config Info。
		   dropbox_client = new DropboxClient(dropbox_token, dropbox_config);


		   // Get Account info.
		   dropbox_client.Users.BeginGetCurrentAccount((result) =>
				{
					// Thread sleep , let user see login success message.
					Thread.Sleep(3000);

					// return login completed ?
					if (result.IsCompleted == true)
					{
						// Get Account Info.
						FullAccount accountInfo = dropbox_client.Users.EndGetCurrentAccount(result);

						// Show Login email account.
						System.Windows.Forms.MessageBox.Show("email->" + accountInfo.Email);
					}
				},
				null);

		}

        /// <summary>
        /// Same import routine as dropping pen books onto the local list.
        /// </summary>
        void butDevImport_Click(object sender, RoutedEventArgs e)
        {
            BookImportFromDevice();
        }
        /// <summary>
        /// Queues each selected server book: a title that is not on the local shelf is queued at
        /// once, and one that is asks before overwriting, with No as default. It builds the file
        /// lists from the cached XML, downloads them, and then rebuilds the books from the temp
        /// folder.
        /// </summary>
        private void butServerDownload_Click(object sender, RoutedEventArgs e)
        {
            List<string> Download_BookID = new List<string>();
            BuddyBook[] myBBooks = this.GetServerSelectedListBox();
            if(myBBooks==null)
            {
                return;
            }
            foreach (BuddyBook bBook  in myBBooks)
            {
                // Matching is by title only, so a different local book with the same title counts
                // as a duplicate.
                if (m_bs.Find(bBook.BookTitle) == null)
                {
                    Download_BookID.Add(bBook.BookID.ToString());
                    continue;
                }
                MessageBoxResult rt = MessageBox.Show(String.Format(Properties.Resources.MSG_OVERWRITE_IN_LOCAL, bBook.BookTitle), Properties.Resources.TXT_QUE, MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No);
                if (rt != MessageBoxResult.No)
                {
                    Download_BookID.Add(bBook.BookID.ToString());
                }
            }

            if (Download_BookID.Count() > 0)
            {
                //
                // Get the Download URL
                //
                List<String> DownloadURLS = this.PrepareDownloadList(Download_BookID.ToArray());
                if (DownloadURLS == null)
                {
                    MessageBox.Show(Properties.Resources.ERR_DL_BOOK, Properties.Resources.TXT_ERROR, MessageBoxButton.OK, MessageBoxImage.Hand);
                    return;
                }

                DownloadBox downloadWin = new DownloadBox();
                downloadWin.DownloadURL = DownloadURLS;
                downloadWin.Owner = this;
                if (!(downloadWin.ShowDialog().GetValueOrDefault()))
                {
                    return;
                }

                // The temp folder is remembered only after a successful download, so that it is
                // deleted when the window closes.
                this.cachedFolder = downloadWin.TmpFolder;
                this.Join2BookShelf(Download_BookID.ToArray(), downloadWin.TmpFolder);
                this.RefreshMyComputerList();
            }
        }

        /// <summary>
        /// For each book id, finds the BOOK element in the cached list and builds one pipe-joined
        /// string: the title, then the cover URL if there is one, then each VOICE URL under each
        /// PAGE. For example, a book with a cover and two voices gives "Zoo|cover-url|url1|url2".
        /// Any error, such as an id missing from the file, makes the whole result null.
        /// </summary>
        private List<String> PrepareDownloadList(String[] BookID)
        {
            List<String> URLs = new List<string>();
            try
            {
                XPathDocument xPathDoc = new XPathDocument(this.xmltempfile);
                XPathNavigator xPathNav = xPathDoc.CreateNavigator();

                foreach (string bid in BookID)
                {
                    String url = "";

                    // The id is placed inside the XPath predicate as it is; the * step matches a
                    // BOOK under any child of the root.
                    string myXPath = string.Format(@"/GETBOOKLST/*/BOOK[@id=""{0}""]", bid);
                    XPathNodeIterator xpnIter = xPathNav.Select(myXPath);
                    xpnIter.MoveNext();
                    XPathNavigator xpnBook = xpnIter.Current;
                    XPathNavigator xpnTitle = xpnBook.SelectSingleNode(@"TITLE");
                    // The timestamp is read but not used here; a missing or unparsable lastUpdate
                    // still throws and therefore turns the whole result into null.
                    DateTime tmstamp = xpnBook.SelectSingleNode("@lastUpdate").ValueAsDateTime; // PRP-271
                    XPathNavigator xpnCover = xpnBook.SelectSingleNode(@"COVER_URL");

                    // A book without TITLE starts with an empty first field; without COVER_URL the
                    // cover field is left out instead of being left empty.
                    if (null != xpnTitle)
                    {
                        url = xpnTitle.Value;
                    }
                    if (null != xpnCover)
                    {
                        url += "|";
                        url += xpnCover.Value;
                    }
                    //
                    // Iterating PAGE
                    //
                    foreach (XPathNavigator page in xpnBook.Select(@"PAGE"))
                    {
                        //
                        // Iterating VOICE
                        //
                        foreach (XPathNavigator vc in page.Select(@"VOICE"))
                        {
                            XPathNavigator xpnURL = vc.SelectSingleNode(@"URL");
                            if (null != xpnURL)
                            {
                                url += "|";
                                url += xpnURL.Value;
                            }
                        }
                    }

                    URLs.Add(url);
                }
            }
            catch
            {
                return null;
            }
            return URLs;
        }

        /// <summary>
        /// Rebuilds each downloaded book on the local shelf from the cached XML and the temp
        /// folder. A local book with the same title is removed and added again with the downloaded
        /// cover; the options are set; pages and sections are created as needed; and each voice
        /// whose file arrived is attached. Any exception silently ends the whole loop, and books
        /// finished before it stay on the shelf.
        /// </summary>
        private void Join2BookShelf(String[] Downloaded_BookID,string cachedFolder)
        {
            try
            {
                XPathDocument xPathDoc = new XPathDocument(this.xmltempfile);
                XPathNavigator xPathNav = xPathDoc.CreateNavigator();

                foreach (string bid in Downloaded_BookID)
                {
                    string myXPath = string.Format(@"/GETBOOKLST/*/BOOK[@id=""{0}""]", bid);
                    XPathNodeIterator xpnIter = xPathNav.Select(myXPath);
                    xpnIter.MoveNext();
                    XPathNavigator xpnBook = xpnIter.Current;
                    XPathNavigator xpnTitle = xpnBook.SelectSingleNode(@"TITLE");
                    DateTime tmstamp = xpnBook.SelectSingleNode("@lastUpdate").ValueAsDateTime; // PRP-271
                    XPathNavigator xpnCover = xpnBook.SelectSingleNode(@"COVER_URL");
                    XPathNavigator xpnOptions = xpnBook.SelectSingleNode(@"OPTIONS");

                    //
                    // Replicate Book 
                    //
                    Book myBook = this.m_bs.Find(xpnTitle.Value);
                    // Removing first and adding again replaces the local book completely; sections
                    // that are not in the download are gone afterwards.
                    if (null != myBook)
                    {
                        m_bs.Remove(myBook);
                    }

                    string bkcover = null;

                    if (null != xpnCover)
                    {
                        // The cover file name is appended straight to cachedFolder, so the path
                        // only resolves when that folder string ends with a separator. A missing
                        // file means no cover.
                        bkcover = cachedFolder + System.IO.Path.GetFileName(xpnCover.Value);
                        if (!File.Exists(bkcover))
                        {
                            bkcover = null;
                        }
                    }
                                       
                    //
                    // Recreate the Book 
                    //
                    this.m_bs.Add(xpnTitle.Value,bkcover);
                    // Looked up again by title because Add only takes the title and the cover path
                    // and does not return the book.
                    myBook = this.m_bs.Find(xpnTitle.Value);
                    //
                    // Options
                    //
                    if (null != xpnOptions)
                    {
                        // OPTIONS flags: "CS" marks a publisher book, "VM" allows morphing, and
                        // "AS" turns on auto sticker numbers with the start value after the colon.
                        // For example "VM|AS:1200" sets morphing, auto stickers and a start value
                        // of "1200".
                        myBook.IsPublisher = xpnOptions.ToString().Contains("CS");
                        myBook.CanMorphing = xpnOptions.ToString().Contains("VM");
                        myBook.IsAutoStickerNum = xpnOptions.ToString().Contains("AS");
                        if (myBook.IsAutoStickerNum)
                        {
                            try
                            {
                                // With no colon, AutoStickerFrom keeps its previous value; the
                                // catch falls back to the lowest sticker number.
                                string[] optionParts = xpnOptions.ToString().Split(':');
                                if(optionParts.Length >1)
                                {
                                    myBook.AutoStickerFrom = optionParts[1];
                                }
                            }
                            catch
                            {
                                myBook.AutoStickerFrom = StickerNumber.Min.ToString();
                            }
                        }
                    }
					//
					// Iterating PAGE
					//
					int pageIndex = 0; 
                    foreach (XPathNavigator page in xpnBook.Select(@"PAGE"))
                    {
                        // Page indexes from the server are zero-based.
                        pageIndex = page.SelectSingleNode("@pageind").ValueAsInt;
                        //
                        // Create Page
                        //
                        if (pageIndex >= myBook.MAXPAGES)
                        {
                            break;
                        }
                        // Pads with blank pages up to the index; for example, pageind 3 on a
                        // one-page book adds pages until TotalPage is 4. Indexes at or above
                        // MAXPAGES end the page loop before this point.
                        while (pageIndex >= myBook.TotalPage)
                        {
                            myBook.AddPage();
                        }
						//
						// Iterating VOICE
						//
						int sectionIndex = 0;
                        foreach (XPathNavigator vc in page.Select(@"VOICE"))
                        {
                            // Sections work like pages: an index at or above Page.MAXSECTION ends
                            // the loop for this page, and lower indexes are padded with empty
                            // sections.
                            sectionIndex = vc.SelectSingleNode(@"@section").ValueAsInt;
                            //
                            // Create Voice
                            //
                            if (sectionIndex >= Page.MAXSECTION)
                            {
                                break;
                            }
                            while (sectionIndex >= myBook.Pages[pageIndex].Sections.Count())
                            {
                                myBook.Pages[pageIndex].Add();
                            }

                            XPathNavigator xpnLength = vc.SelectSingleNode(@"LENGTH");
                            XPathNavigator xpnSticker = vc.SelectSingleNode(@"STICKER");
                            XPathNavigator xpnURL = vc.SelectSingleNode(@"URL");
                            // Only the URL's file name is used, since DownloadBox stores the files
                            // flat in the temp folder. A missing file leaves the section empty,
                            // while a missing URL node throws and ends the whole rebuild.
                            String a18FileName = System.IO.Path.GetFileName(xpnURL.Value);
                            if (System.IO.File.Exists(cachedFolder + a18FileName))
                            {
                                myBook.Pages[pageIndex].Sections[sectionIndex].SetWavFile(cachedFolder + a18FileName, false);
                                myBook.Pages[pageIndex].Sections[sectionIndex].SetVoiceLength = xpnLength.ValueAsInt;
                                myBook.Pages[pageIndex].Sections[sectionIndex].SetLastUpdate = tmstamp;
                                if (null != xpnSticker)
                                {
                                    myBook.Pages[pageIndex].Sections[sectionIndex].StickerNumber = xpnSticker.ToString();
                                }
                            }
                        }
                    }
                }
            }
            catch 
            {
            }
        }

        /// <summary>
        /// Returns the books checked on the shelf plus those selected in the list, without
        /// duplicates, or null when there are none. The drop handlers check books on purpose so
        /// that they show up here.
        /// </summary>
        Book[] GetMyComputerSel()
        {
            List<Book> myBooks = m_bs.GetSelectedItems();
            for (int myi = 0; myi < MyComputerListBox.SelectedItems.Count; myi++)
            {
                Book myBook = MyComputerListBox.SelectedItems[myi] as Book;
                if (myBooks.IndexOf(myBook) < 0)
                {
                    myBooks.Add(myBook);
                }
            }
            if (myBooks.Count() > 0)
            {
                return myBooks.ToArray<Book>();
            }
            return null;
        }
        //
        // Upload Books
        //
        private void butUploadBook_Click(object sender, RoutedEventArgs e)
        {
            // Builds the upload queue and starts it. For each selected book: quota check, AddBook,
            // book id from the reply, overwrite handling, cover and options; then one queue entry
            // for each section that holds a voice. The entries are then sent one after another
            // through UploadingBook and the completed event.
            if (!connectedServer)
            {
                return;
            }

            //Server
            m_UploadFiles.Clear();
            // The counter, the queue and the failure flag are reset for each run, because the
            // completed handler uses all three.
            m_numFileUploaded = 0;
            m_UploadFailed = false;

            Book[] books = this.GetMyComputerSel();
            if (null == books)
            {
                MessageBox.Show(Properties.Resources.MSG_SEL_UL_BOOK, Properties.Resources.TXT_INFO, MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            try
            {
                Mouse.OverrideCursor = Cursors.Wait;
                foreach (Book b in books)
                {
                    //
                    // Check Quota
                    //
					if (Buddys.Count > 0 && (
						Buddys[0].IsMySelf && b.TotalFileSize > (Buddys[0].Quota)))
                    {
                        // The quota check applies only when Buddys[0] is the user's own account.
                        // OK skips this book and goes on with the next, Cancel stops adding books,
                        // and books queued so far still upload.
                        if (MessageBox.Show(this, String.Format(Properties.Resources.ERR_NO_MORE_QUOTA, A16Convertor.Time2String(A16Convertor.Size2length(Buddys[0].Quota))), b.BookTitle, MessageBoxButton.OKCancel, MessageBoxImage.Hand) == MessageBoxResult.Cancel)
                        {
                            break;
                        }
                        continue;
                    }

                    // AddBook's result and GetLastResult are read together: the second
                    // comma-separated field of the reply is taken as the server book id even when
                    // AddBook failed, so an existing book's id can be reused for overwriting. A
                    // reply with no comma skips the book.
                    bool bAdded = serProtocol.AddBook(b.BookTitle);
                    string[] resp = serProtocol.GetLastResult.Split(',');
                    if (resp.Length < 2)
                    {
                        continue;
                    }
                    string bookID = resp[1];
                    b.ServerBookID = bookID;
                    
                    if (!bAdded)
                    {
                        // A duplicate or failure reply offers to overwrite. Yes removes the book's
                        // voices on the server before new ones are queued; a RemoveAllVoices
                        // failure with error code 2 is not reported.
                        if (serProtocol.GetLastResult.Contains("duplicate")
                            || serProtocol.GetLastResult.Contains("<ADDBOOK>failure,"))
                        {
                            if (MessageBox.Show(String.Format(Properties.Resources.MSG_OVERWRITE_IN_SERV, b.BookTitle), Properties.Resources.TXT_QUE, MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes)
                            {
                                continue;
                            }
                            if (!serProtocol.RemoveAllVoices(bookID)
                                && serProtocol.GetErrorCode != 2)
                            {
                                MessageBox.Show(serProtocol.GetLastResult, Properties.Resources.TXT_ERROR, MessageBoxButton.OK, MessageBoxImage.Hand);
                            }
                        }
                        else if (serProtocol.IsSessionTimeOut)
                        {
                            MessageBox.Show(serProtocol.ErrorMessage, Properties.Resources.TXT_ERROR, MessageBoxButton.OK, MessageBoxImage.Hand);
                            connectedServer = false;
                            this.butServerLogin_Click(null, null);
                        }
                        else
                        {
                            MessageBox.Show(String.Format(Properties.Resources.ERR_ADD_BOOK, serProtocol.ErrorMessage), Properties.Resources.TXT_ERROR, MessageBoxButton.OK, MessageBoxImage.Hand);
                        }
                    }
                    // The cover is uploaded under the same id whatever the AddBook outcome was,
                    // unless the book has no image.
                    if (!b.IsEmptyImage)
                    {
                        serProtocol.UploadBookCover(bookID, b.BookImage);
                    }

                    //
                    // Enhanced Option
                    //
                    string cfg = "";
                    // Builds the options string that Join2BookShelf parses. For example, auto
                    // stickers from 1200 with morphing gives "VM|AS:1200", adding publisher gives
                    // "VM|AS:1200|CS", and publisher alone gives "CS".
                    if (b.IsAutoStickerNum && b.CanMorphing)
                    {
                        cfg = "VM|AS:" + b.AutoStickerFrom;
                    }
                    else if (b.IsAutoStickerNum)
                    {
                        cfg = "AS:" + b.AutoStickerFrom;
                    }
                    else if (b.CanMorphing)
                    {
                        cfg = "VM";
                    }

					if (b.IsPublisher)
					{
						if (cfg.Length == 0)
						{
							cfg = "CS";
						}
						else
						{
							cfg += "|CS";
						}
                    }
                    serProtocol.UpdateBookOptions(bookID, cfg);

                    // Sections whose voice length is below 1 are skipped, so empty sections never
                    // reach the queue.
                    for (int myp = 0; myp < b.Pages.Count; ++myp)
                    {
                        for (int mys = 0; mys < b.Pages[myp].Sections.Count; ++mys)
                        {
                            Section mySec = b.Pages[myp].Sections[mys];
                            if (mySec.GetVoiceLength < 1)
                            {
                                continue;
                            }
                            // Example entry: "Zoo|57|0|2|15|<wav path>|1201" for page 0, section
                            // 2, length 15 and sticker 1201. The page and section are zero-based,
                            // and the sticker field appears only when the section has one.
                            string record = b.BookTitle;
                            record += "|" + bookID;
                            record += "|" + myp.ToString();
                            record += "|" + mys.ToString();
                            record += "|" + mySec.GetVoiceLength.ToString();
                            record += "|" + mySec.GetWavFullPath();
                            if (!string.IsNullOrEmpty(mySec.StickerNumber))
                            {
                                record += "|" + mySec.StickerNumber;
                            }
                            m_UploadFiles.Add(record);
                        }
                    }
                }
                // No lock is held when the chain starts, so the first entry locks its own book.
                m_LockedBookID = "0";
                UploadingBook();
            }
            finally
            {
                Mouse.OverrideCursor = null;
            }
        }//

        /// <summary>
        /// One step of the upload chain: called once to start and again from the completed handler
        /// after each file. When the index reaches the end of the queue it unlocks the book, closes
        /// the dialog, enables the window again, reports success unless a file failed, and
        /// refreshes. An empty queue returns at once with no message.
        /// </summary>
        void UploadingBook()
        {
            // m_numFileUploaded > 0 tells a finished run from one that queued nothing, which just
            // returns.
            if (m_numFileUploaded >= m_UploadFiles.Count())
            {
                if (m_numFileUploaded > 0)
                {
                    if (m_LockedBookID != "0")
                    {
                        serProtocol.SetLock(m_LockedBookID, false, "");
                    }
                    if (null != dlgPro)
                    {
                        dlgPro.Close();
                        this.GrayWindows(false);
                        this.IsEnabled = true;
                        dlgPro = null;
                    }
                    if (!m_UploadFailed)
                    {
                        MessageBox.Show(Properties.Resources.MSG_UL_BOOK, Properties.Resources.TXT_COMPLETED, MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                    this.butServerRefresh_Click(null, null);
                }
                return;
            }
            // The window is disabled while the chain runs, and it is enabled again only in the
            // end-of-queue branch above.
            if (dlgPro == null)
            {
                this.GrayWindows(true);
                this.IsEnabled = false;
                dlgPro = new DlgProgress();
                dlgPro.Owner = this;
            }
            // A wav path that contains a pipe would shift the fields, since the entry is split on
            // every pipe.
            string[] fields = m_UploadFiles[m_numFileUploaded].Split(new char[] { '|' });
            dlgPro.SetTitle(fields[0]);
            // Entries are queued book by book, so the lock changes only at a book boundary: the
            // previous book is unlocked and the new one locked before its first voice.
            if (m_LockedBookID != fields[1])
            {
                if (m_LockedBookID != "0")
                {
                    serProtocol.SetLock(m_LockedBookID, false, "");
                }
                m_LockedBookID = fields[1];
                serProtocol.SetLock(m_LockedBookID, true, null);
            }
            // The upload is started here and finishes asynchronously; Show is non-modal, so this
            // handler returns and the UI keeps processing events until MyUploadDataCompleted
            // fires.
            serProtocol.UploadVoice(fields[1], fields[2], fields[3], Convert.ToInt32(fields[4]), fields[5], (fields.Length == 7) ? fields[6] : null);
            dlgPro.Show();
        }
        
        /// <summary>
        /// Overall percent = files done / N × 100 + this file's sent / total / N × 100. For
        /// example, with 4 files, index 1 and half of it sent: 25 + 12.5 = 37.5, shown as 37.
        /// </summary>
        private void serProtocol_MyUploadProgressChanged(object sender, UploadProgressChangedEventArgs e)
        {
            if (dlgPro != null && dlgPro.ShowActivated)
            {
                double p = ((double)(e.BytesSent) * 100.0 / (double)(m_UploadFiles.Count) / (double)(e.TotalBytesToSend)) + ((double)(m_numFileUploaded) / (double)(m_UploadFiles.Count) * 100.0);
                dlgPro.SetProgress((int)p);
            }
        }
        /// <summary>
        /// Called when one voice upload ends. On error, every entry after the current one is
        /// removed, so the increment below reaches the end and UploadingBook ends the run. For
        /// example, with 5 queued and a failure at index 1, entries 2 to 4 go, the count becomes 2,
        /// the index becomes 2 and the run ends.
        /// </summary>
        private void serProtocol_MyUploadDataCompleted(object sender, UploadDataCompletedEventArgs e)
        {
            if (e.Error != null)
            {
                // The failed voice is reported and the rest of the queue is dropped, so the run
                // ends here: the book is unlocked and the dialog closed.
                m_UploadFailed = true;
                MessageBox.Show(String.Format(Properties.Resources.ERR_UPLOAD_FILE, m_UploadFiles[m_numFileUploaded].Split('|')[0], e.Error.Message), Properties.Resources.TXT_ERROR, MessageBoxButton.OK, MessageBoxImage.Hand);
                m_UploadFiles.RemoveRange(m_numFileUploaded + 1, m_UploadFiles.Count - m_numFileUploaded - 1);
            }
            // Each completion moves the index on and calls UploadingBook, which either sends the
            // next entry or ends the run.
            m_numFileUploaded++;
            UploadingBook();
        }
        /// <summary>
        /// Writes an XML declaration followed by the server's text as it is, then flushes and
        /// closes the file. Any I/O error returns false.
        /// </summary>
        public static bool Save2XMLFile(string strXml, string filepath)
        {
            try
            {
                StreamWriter sw = new StreamWriter(filepath);
                sw.Write("<?xml version=\"1.0\" encoding=\"UTF-8\"?>");
                sw.Write(strXml);
                sw.Flush();
                sw.Close();
            }
            catch
            {
                return false;
            }
            return true;
        }
        /// <summary>
        /// Same as the path overload, but the writer is flushed and not closed, so the caller's
        /// stream stays open.
        /// </summary>
        public static bool Save2XMLFile(string strXml, Stream fStream)
        {
            try
            {
                StreamWriter sw = new StreamWriter(fStream);
                sw.Write("<?xml version=\"1.0\" encoding=\"UTF-8\"?>");
                sw.Write(strXml);
                sw.Flush();
            }
            catch
            {
                return false;
            }
            return true;
        }
        /// <summary>
        /// Edits the sharing of one of the user's own server books. Each buddy is pre-checked if
        /// its CusID is in the book's shared list; after OK, newly checked buddies are added and
        /// unchecked buddies that were shared are removed. Only the book list is fetched again
        /// afterwards.
        /// </summary>
        private void BuddyBookList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            BuddyBook bBook = ((sender as ListBox).SelectedValue as BuddyBook);
            if (bBook == null)
            {
                return;
            }

            // Books owned by other accounts cannot be shared from here, so the double-click does
            // nothing for them.
            if (!bBook.BookOwner.IsMySelf)
            {
                return;
            }
            this.GrayWindows(true);
            ShareBox bWin = new network.ShareBox();
            bWin.BookCover = bBook.BookCover;
            bWin.BookTitle = bBook.BookTitle;
            bWin.BookInfo = String.Format(Properties.Resources.MSG_TIME_UPDATED.Replace("\\n", "\n"), bBook.TotalLengthToString, bBook.LastDatetime.ToShortDateString());

            // IsChecked on the shared buddy objects is reset for each book, so ticks left over
            // from another book are cleared.
            foreach (Buddies b in this.MyBuddiesList)
            {
                b.IsChecked = false;
                foreach (int i in bBook.SharedBuddyList)
                {
                    if (b.CusID.CompareTo(i.ToString()) == 0)
                    {
                        b.IsChecked = true;
                        break;
                    }
                }
            }
            bWin.MyBuddies = MyBuddiesList;
            bWin.hConn = serProtocol;
            bWin.Owner = this;
            if (bWin.ShowDialog().GetValueOrDefault())
            {
                foreach (Buddies b in bWin.MyBuddies)
                {
                    int bid = Convert.ToInt32(b.CusID);
                    // List<int>.Find returns the matching id, or 0 when there is none, so a
                    // positive bi means the buddy already shares the book.
                    int bi = bBook.SharedBuddyList.Find(delegate(int bk) { return (bk == bid); });
                    if (b.IsChecked == true)
                    {
                        if (0 >= bi)
                        {
                            serProtocol.AddShare(bBook.BookID.ToString(), b.Name);
                        }
                    }
                    else
                    {
                        if (0 < bi)
                        {
                            serProtocol.RemoveShare(bBook.BookID.ToString(), b.Name);
                        }
                    }
                }
                // Only the book list is refreshed, which is enough to reload the shared lists
                // drawn in the buddy expanders.
                RefreshGetListFromServer();
            }
            this.GrayWindows(false);
        }

        /// <summary>
        /// A mouse selection in the pen's book list clears the selection in its record list. A
        /// change made by code while the mouse is elsewhere leaves the other list unchanged.
        /// </summary>
        private void MyDeviceList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (MyDeviceList.IsMouseOver)
            {
                MyA16RecordList.SelectedIndex = -1;
            }
        }

        private void MyA16RecordList_FocusableChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
        }

        /// <summary>
        /// The reverse of the book-list rule; any selection change also stops playback, which
        /// butStopMyRec_Click relies on.
        /// </summary>
        private void MyA16RecordList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (MyA16RecordList.IsMouseOver)
            {
                MyDeviceList.SelectedIndex = -1;
            }
            if (null != this.m_a18player)
            {
                this.m_a18player.Close();
            }
        }
        private void MyBookGroupCheckbox_Checked(object sender, RoutedEventArgs e)
        {

        }
        private void MyRecordGroupCheckbox_Checked(object sender, RoutedEventArgs e)
        {

        }

        /// <summary>
        /// Sets every recording's selection to the group checkbox's state, including null for an
        /// indeterminate checkbox.
        /// </summary>
        private void MyRecordGroupCheckbox_Click(object sender, RoutedEventArgs e)
        {
            foreach (A16Record a16rec in A16Records)
            {
                a16rec.MyRecordSelected = MyRecordGroupCheckbox.IsChecked;
            }
        }

        /// <summary>
        /// Sets every pen book's selection to the group checkbox's state.
        /// </summary>
        private void MyBookGroupCheckbox_Click(object sender, RoutedEventArgs e)
        {
            foreach (BookOnDevice ab in DeviceBooks)
            {
                ab.BookSelected = MyBookGroupCheckbox.IsChecked;
            }
        }

        /// <summary>
        /// The button's Tag is bound to the buddy's I_AM. For the user's own account it opens the
        /// profile editor and sends the password, display name and head image changes; for anyone
        /// else it only shows their name and email.
        /// </summary>
        private void butUserInfo_Click(object sender, RoutedEventArgs e)
        {
            Button bt = (Button)sender;
            if (null == bt.Tag)
            {
                e.Handled = true;
                return;
            }
            // A Tag that is not a Buddy ends the click without any action.
            Buddy myBuddy = bt.Tag as Buddy;
            if (null == myBuddy)
            {
                e.Handled = true;
                return;
            }
            try
            {
                this.GrayWindows(true);
                if (myBuddy.IsMySelf)
                {
                    UserInfo uInfo = new UserInfo();
                    uInfo.MyBuddy = myBuddy;
                    uInfo.Owner = this;
                    if (uInfo.ShowDialog().GetValueOrDefault())
                    {
                        bool bUpdated = true;
                        // bUpdated stays true until an update call fails; the later updates are
                        // then skipped, so the error shown is that call's reply. With no change
                        // the lists are only refreshed.
                        if (!String.IsNullOrEmpty(uInfo.Password))
                        {
                            bUpdated = serProtocol.UpdateCustomerPassword(uInfo.Password);
                        }
                        // Only the password step checks for a session timeout; a later failure
                        // just shows the last server reply.
                        if (!bUpdated && serProtocol.IsSessionTimeOut)
                        {
                            MessageBox.Show(serProtocol.ErrorMessage, Properties.Resources.TXT_ERROR, MessageBoxButton.OK, MessageBoxImage.Hand);
                            connectedServer = false;
                            this.butServerLogin_Click(null, null);
                            return;
                        }
                        if (bUpdated && myBuddy.BuddyDisplayName.CompareTo(uInfo.Displayname) != 0)
                        {
                            bUpdated = serProtocol.UpdateCustomerDisplayName(uInfo.Displayname);
                        }
                        if (bUpdated && myBuddy.BuddyImage.CompareTo(uInfo.HeadImage) != 0)
                        {
                            bUpdated = serProtocol.UploadCustomerHeadImage(uInfo.HeadImage);
                        }
                        // A refresh runs only when every update that was tried succeeded.
                        if (bUpdated)
                        {
                            butServerRefresh_Click(null, null);
                        }
                        else
                        {
                            MessageBox.Show(this, serProtocol.GetLastResult, Properties.Resources.TXT_ERROR, MessageBoxButton.OK, MessageBoxImage.Hand);
                        }
                    }
                }
                else
                {    
                    // The resource text writes line breaks as literal "\n", so they are turned
                    // into real newlines before formatting.
                    string msg = String.Format(Properties.Resources.MSG_BUDDY_NAME_EMAIL.Replace("\\n", "\n"), myBuddy.BuddyDisplayName, myBuddy.BuddyEmail);
                    MessageBox.Show(this, msg, Properties.Resources.TXT_INFO, MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            finally
            {
                this.GrayWindows(false);
            }
        }

        /// <summary>
        /// Saves the chosen language only when the dialog returns OK; the UI is not reloaded here.
        /// </summary>
        private void SelLanguage()
        {
            SelLang win = new SelLang();
            win.Owner = this;
            this.GrayWindows(true);
            if (win.ShowDialog().GetValueOrDefault())
            {
                App.SaveLanguage(win.Lang);
            }
            this.GrayWindows(false);
        }

        /// <summary>
        /// Builds a short version with two parts (for example "2.1") and a build line with the full
        /// version and the executable's creation date, then shows the corporate/home about box or
        /// the standard one.
        /// </summary>
        private void Image_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Version.ToString(2) keeps only the major and minor parts.
            string version = Assembly.GetExecutingAssembly().GetName().Version.ToString(2);
            DateTime ch = new FileInfo(Assembly.GetExecutingAssembly().Location).CreationTime;
            string ver_build = String.Format(Properties.Resources.MSG_VERS_BUILD.Replace("\\n", "\n"), Assembly.GetExecutingAssembly().GetName().Version.ToString(), ch.ToShortDateString());
            
            if(Properties.Settings.Default.CORPVERSION || Properties.Settings.Default.HOMEVERSION)
            {
                about_MelreTor ab = new about_MelreTor(version,ver_build,Properties.Settings.Default.HOMEVERSION);
                try
                {
                    this.GrayWindows(true);
                    ab.Owner = this;
                    ab.ShowDialog();
                }
                finally
                {
                    this.GrayWindows(false);
                }
            }
            else
            {
                control.about ab = new control.about(version,ver_build);
                try
                {
                    this.GrayWindows(true);
                    ab.Owner = this;
                    ab.ShowDialog();
                }
                finally
                {
                    this.GrayWindows(false);
                }
            }
        }

        /// <summary>
        /// Renames the pen's volume from an input box that starts with the current label. An empty
        /// answer (which InputBox also returns on Cancel) keeps the current label, or sets the
        /// default label when there is none. Errors are shown, and the view is reloaded after a
        /// change.
        /// </summary>
        private void MyTotalSize_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
			if (this.connectedUsbDevice == null)
			{
				return;
			}

            try
            {
                DriveInfo di = new DriveInfo(connectedUsbDevice.Name);
                string newVol = Microsoft.VisualBasic.Interaction.InputBox(Properties.Resources.MSG_DISK_VOL, Properties.Resources.MSG_DEVICE_LABEL, di.VolumeLabel, -1, -1);
                // An empty result leaves a non-empty label unchanged.
                if (newVol.Length == 0)
                {
                    if (di.VolumeLabel.Length == 0)
                    {
                        di.VolumeLabel = GlobalVar.DefaultVolumeName;
                    }
                }
                else
                {
                    di.VolumeLabel = newVol;
                }
                UpdateUsbCapacity();
            }
            catch (Exception em)
            {
                MessageBox.Show(em.Message);
            }
        }

        /// <summary>
        /// Opens the link's absolute URI through the shell and marks the event handled so the frame
        /// does not navigate.
        /// </summary>
        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            ProcessStartInfo sInfo = new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true };
            Process.Start(sInfo);
            e.Handled = true;
        }

        private void advBrowser_Navigated(object sender, NavigationEventArgs e)
        {
        }
        /// <summary>
        /// When the ad page first loads while the placeholder view is showing, the placeholder is
        /// swapped for the browser.
        /// </summary>
        private void advBrowser_LoadCompleted(object sender, NavigationEventArgs e)
        {
            if (Visibility.Visible == FEP_AdvView.Visibility)
            {
                FEP_AdvBrowser.Visibility = Visibility.Visible;
                FEP_AdvView.Visibility = Visibility.Hidden;
            }
        }

        /// <summary>
        /// Starts a drag from the local list as soon as the left button is held over it. The
        /// payload is the ListBox itself under the format "BookList"; the targets read the
        /// selection themselves. The other lists use "SerList" (buddy lists) and "DevList" (pen).
        /// </summary>
        private void MyComputerListBox_MouseMove(object sender, MouseEventArgs e)
        {
            ListBox lb = MyComputerListBox;
            if (null != lb)
            {
                if (e.LeftButton == MouseButtonState.Pressed)
                {
                    // DoDragDrop blocks until the drop or cancel, so nothing after it in this
                    // handler runs during the drag.
                    DataObject dataObj = new DataObject("BookList", lb);
                    DragDrop.DoDragDrop(lb, dataObj, DragDropEffects.Copy);
                }
            }
        }

        

        private void MyComputerListBox_DragEnter(object sender, DragEventArgs e)
        {

        }

        private void MyComputerListBox_DragLeave(object sender, DragEventArgs e)
        {
            this.MyDeviceTip.IsOpen = false;
            this.MyServerTip.IsOpen = false;
            this.MyBookImportTip.IsOpen = false;
        }

        /// <summary>
        /// Decides what a drop on the local list may do. Server books show a tooltip that lists
        /// them and allow the drop; local books are allowed without a tip; pen books show the
        /// import tooltip; anything else is refused and closes the tips.
        /// </summary>
        private void MyComputerListBox_DragOver(object sender, DragEventArgs e)
        {
            e.Effects = DragDropEffects.None;
            if (e.Data.GetDataPresent("SerList"))
            {
                object lb = e.Data.GetData("SerList");
                if (lb != null)
                {
                    // The tooltip text is built once, when the tip opens; after that, each
                    // DragOver only moves it to 20 px right of and below the cursor.
                    if (!this.MyComputerTip.IsOpen)
                    {
                       
                        BuddyBook[] myBooks = GetServerSelectedListBox();
                        string bookTitles = "";
                        foreach (BuddyBook ab in myBooks ?? new BuddyBook[0])
                        {
                            bookTitles += ab.BookTitle;
                            bookTitles += "\n";
                        }
                        this.MyComputerTip_Text.Text = String.Format(Properties.Resources.MSG_DL_TO_PC, bookTitles);
                        this.MyComputerTip.IsOpen = true;
                    }
                    Point pos = e.GetPosition(MyComputerListBox);
                    MyComputerTip.HorizontalOffset = pos.X + 20;
                    MyComputerTip.VerticalOffset = pos.Y + 20;
                    e.Effects = DragDropEffects.Copy | DragDropEffects.Move;
                }
                else
                {
                    MyComputerTip.IsOpen = false;
                }
            }
            else if (e.Data.GetDataPresent("BookList"))
            {
                object lb = e.Data.GetData("BookList");
                if (lb != null)
                {
                    e.Effects = DragDropEffects.Copy | DragDropEffects.Move;
                }
                else
                {
                    MyComputerTip.IsOpen = false;
                }
            }
            else if (e.Data.GetDataPresent("DevList"))
            {
                // Pen books: the tip lists the titles from GetMyDeviceSel followed by the import
                // prompt.
                object lb = e.Data.GetData("DevList");
                if (lb != null)
                {
                    if (!this.MyBookImportTip.IsOpen)
                    {
                        string bookTitles = "";
                        BookOnDevice[] myBooks = GetMyDeviceSel();
                        foreach (BookOnDevice ab in myBooks ?? new BookOnDevice[0])
                        {
                            bookTitles += ab.BookTitle + "\n";
                        }
                        bookTitles += Properties.Resources.MSG_IMPORT_TO_PC;
                        this.MyBookImportTip_Text.Text = bookTitles;
                        this.MyBookImportTip.IsOpen = true;
                    }
                    Point pos = e.GetPosition(MyComputerListBox);
                    MyBookImportTip.HorizontalOffset = pos.X + 20;
                    MyBookImportTip.VerticalOffset = pos.Y + 20;
                    e.Effects = DragDropEffects.Copy | DragDropEffects.Move;
                }
                else
                {
                    MyBookImportTip.IsOpen = false;
                }
            }
            else
            {
                MyBookImportTip.IsOpen = false;
                MyComputerTip.IsOpen = false;
            }
        }

        /// <summary>
        /// A drop of server books downloads them and a drop of pen books imports them. Local books
        /// dropped back onto their own list do nothing.
        /// </summary>
        private void MyComputerListBox_Drop(object sender, DragEventArgs e)
        {
            this.MyBookImportTip.IsOpen = this.MyComputerTip.IsOpen = false;
            if (e.Data.GetDataPresent("SerList"))
            {
                object lb = e.Data.GetData("SerList");
                if (lb != null)
                {
                    this.butServerDownload_Click(null, null);
                }
            }
            else if (e.Data.GetDataPresent("DevList"))
            {
                object lb = e.Data.GetData("DevList");
                if (lb != null)
                {
                    BookImportFromDevice();
                }
            }
        }

        /// <summary>
        /// Sending pen books from a drag: the dropped list's selected books are checked so that
        /// GetMyComputerSel includes them, the usual send runs, then the check is cleared on every
        /// book in the list and the list is redrawn.
        /// </summary>
        private void MyDeviceList_Drop(object sender, DragEventArgs e)
        {
            this.MyDeviceTip.IsOpen = false;
            if (e.Data.GetDataPresent("BookList"))
            {
                object lb = e.Data.GetData("BookList");
                if (lb != null)
                {
                    ListBox myBset = lb as ListBox;
                    if (myBset.SelectedItems.Count > 0)
                    {
                        // The drag payload is the ListBox, so its selection is read now, at drop
                        // time, not when the drag started.
                        foreach (Book ab in myBset.SelectedItems)
                        {
                            ab.IsChecked = true;
                        }
                        butSend2Dev_Click(null, null);
                        
                        foreach (Book ab in myBset.Items)
                        {
                            ab.IsChecked = false;
                        }
                        RefreshMyComputerList();
                    }
                }
            }
        }
        /// <summary>
        /// Attached to each buddy book list in BuddyExpanderCreate as well. While the left button
        /// is held it starts a "SerList" drag carrying that list; the tips are closed once
        /// DoDragDrop returns, when the drag is over.
        /// </summary>
        private void MyServerListBox_MouseMove(object sender, MouseEventArgs e)
        {
            ListBox lb = sender as ListBox;
            if (null == lb)
            {
                return;
            }
            if (null != lb)
            {
                if (e.LeftButton == MouseButtonState.Pressed)
                {
                    DataObject dataObj = new DataObject("SerList", lb);
                    DragDrop.DoDragDrop(lb, dataObj, DragDropEffects.Copy);
                }
            }//
            MyBookImportTip.IsOpen = false;
            MyComputerTip.IsOpen = false;
            MyServerTip.IsOpen = false;
        }

        /// <summary>
        /// Over a server list: local books show a tooltip listing the upload and allow the drop,
        /// server books are allowed with no tip, and anything else is refused. The other two tips
        /// are closed first, so only the server tip can show here.
        /// </summary>
        private void MyServerListBox_DragOver(object sender, DragEventArgs e)
        {
            e.Effects = DragDropEffects.None;
            MyBookImportTip.IsOpen = false;
            MyComputerTip.IsOpen = false;
            if (e.Data.GetDataPresent("BookList"))
            {
                object lb = e.Data.GetData("BookList");
                if (lb != null)
                {
                    if (!this.MyServerTip.IsOpen)
                    {
                        Book[] myBooks = GetMyComputerSel();
                        string bookTitles = "";
                        foreach (Book ab in myBooks ?? new Book[0])
                        {
                            bookTitles += ab.BookTitle + "\n";
                        }
                        bookTitles += Properties.Resources.MSG_UL_TO_SERV;
                        MyServerTip_Text.Text = bookTitles;
                        MyServerTip.IsOpen = true;
                    }
                    Point pos = e.GetPosition(MyServerListBox);
                    MyServerTip.HorizontalOffset = pos.X + 20;
                    MyServerTip.VerticalOffset = pos.Y + 20;
                    e.Effects = DragDropEffects.Copy | DragDropEffects.Move;
                }
                else
                {
                    MyServerTip.IsOpen = false;
                }
            }
            else if (e.Data.GetDataPresent("SerList"))
            {
                object lb = e.Data.GetData("SerList");
                if (lb != null)
                {
                    e.Effects = DragDropEffects.Copy | DragDropEffects.Move;
                }
                else
                {
                    MyComputerTip.IsOpen = false;
                    MyServerTip.IsOpen = false;
                    MyBookImportTip.IsOpen = false;
                }
            }
            else
            {
                MyComputerTip.IsOpen = false;
                MyServerTip.IsOpen = false;
                MyBookImportTip.IsOpen = false;
            }
        }

        private void MyServerListBox_DragLeave(object sender, DragEventArgs e)
        {
            MyComputerTip.IsOpen = false;
            MyServerTip.IsOpen = false;
            MyBookImportTip.IsOpen = false;
        }

        /// <summary>
        /// Same check, act and uncheck steps as the device drop, but it runs the upload instead of
        /// the send to the pen.
        /// </summary>
        private void MyServerListBox_Drop(object sender, DragEventArgs e)
        {
            this.MyServerTip.IsOpen = false;
            if (e.Data.GetDataPresent("BookList"))
            {
                object lb = e.Data.GetData("BookList");
                if (lb != null)
                {
                    ListBox myBset = lb as ListBox;
                    if (myBset.SelectedItems.Count > 0)
                    {
                        foreach (Book ab in myBset.SelectedItems)
                        {
                            ab.IsChecked = true;
                        }
                        butUploadBook_Click(null, null);
                        foreach (Book ab in myBset.Items)
                        {
                            ab.IsChecked = false;
                        }
                        RefreshMyComputerList();
                   }
                }
            }
        }

       /// <summary>
       /// Over the pen list: local books show the send tooltip and allow the drop. Pen books
       /// dragged within the pen list keep the effect None, so that drop is refused.
       /// </summary>
       private void MyDeviceList_DragOver(object sender, DragEventArgs e)
        {
            e.Effects = DragDropEffects.None;
            if (e.Data.GetDataPresent("BookList"))
            {
                object lb = e.Data.GetData("BookList");
                if (lb != null)
                {
                    if (!this.MyDeviceTip.IsOpen)
                    {
                        Book[] myBooks = GetMyComputerSel();
                        string bookTitles = "";
                        foreach (Book ab in myBooks ?? new Book[0])
                        {
                            bookTitles += ab.BookTitle + "\n";
                        }
                        bookTitles += Properties.Resources.MSG_TX_TO_DEVICE;
                        this.MyDeviceTip_Text.Text = bookTitles;
                        this.MyDeviceTip.IsOpen = true;
                    }
                    Point pos = e.GetPosition(MyDeviceList);
                    MyDeviceTip.HorizontalOffset = pos.X + 20;
                    MyDeviceTip.VerticalOffset = pos.Y + 20;
                    e.Effects = DragDropEffects.Copy | DragDropEffects.Move;
                }
                else
                {
                    MyBookImportTip.IsOpen = false;
                    MyDeviceTip.IsOpen = false;
                    MyComputerTip.IsOpen = false;
                }
            }
            else if (e.Data.GetDataPresent("DevList"))
            {
                // Dragging the pen's own books only closes the import tip; the effect stays None.
                object myCha = e.Data.GetData("DevList");
                this.MyBookImportTip.IsOpen = false;
                if (null == myCha)
                {
                    MyDeviceTip.IsOpen = false;
                    MyComputerTip.IsOpen = false;
                    return;
                }

            }
            else
            {
                MyBookImportTip.IsOpen = false;
                MyDeviceTip.IsOpen = false;
                MyComputerTip.IsOpen = false;
            }
        }

        private void MyDeviceList_DragLeave(object sender, DragEventArgs e)
        {
            this.MyDeviceTip.IsOpen = false;
            this.MyServerTip.IsOpen = false;
            this.MyBookImportTip.IsOpen = false;
        }

        void A18OnFinished(object state)
        {

        }

        /// <summary>
        /// Plays the selected recording. Start returning -3 reports a zero-length file, any other
        /// negative value reports that the file cannot be played, and an exception reports a
        /// playback error.
        /// </summary>
        private void MyA16RecordList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            A16Record myRecord = this.MyA16RecordList.SelectedItem as A16Record;
            if (null == myRecord)
            {
                return;
            }

            try
            {
                int errcode = this.m_a18player.Start(myRecord.FilePath);
                // -3 is tested before the general negative case, so it gets its own message.
                if (errcode == -3)
                {
                    MessageBox.Show(Properties.Resources.ERR_ZERO_LEN, Properties.Resources.TXT_ERROR, MessageBoxButton.OK, MessageBoxImage.Hand);
                }
                else if (errcode < 0)
                {
                    MessageBox.Show(Properties.Resources.ERR_UNPLAYABLE, Properties.Resources.TXT_ERROR, MessageBoxButton.OK, MessageBoxImage.Hand);
                }
            }
            catch
            {
                MessageBox.Show(Properties.Resources.ERR_PLAYBACK, Properties.Resources.TXT_ERROR, MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }

        private void ScrollViewer_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            DragMove();
            e.Handled = true;
        }

        /// <summary>
        /// A drag from the pen list starts only while the mouse is over it and at least one item is
        /// selected; the payload format is "DevList".
        /// </summary>
        private void MyDeviceList_MouseMove(object sender, MouseEventArgs e)
        {
            ListBox lb = MyDeviceList;
            if (null != lb)
            {
                if (e.LeftButton == MouseButtonState.Pressed)
                {
                    if (lb.IsMouseOver)
                    {
                        if (lb.SelectedItems.Count > 0)
                        {
                            DataObject dataObj = new DataObject("DevList", lb);
                            DragDrop.DoDragDrop(lb, dataObj, DragDropEffects.Copy);

                            //
                            // prevent from messing up Drag and Drop
                            //
                            e.Handled = true;
                        }
                    }
                }
            }
        }

        private void MyDeviceList_Scroll(object sender, System.Windows.Controls.Primitives.ScrollEventArgs e)
        {

        }

        /// <summary>
        /// Returns the pen books selected in the list plus those whose checkbox is ticked, without
        /// duplicates, or null when there are none.
        /// </summary>
        private BookOnDevice[] GetMyDeviceSel()
        {
            List<BookOnDevice> myBooks = new List<BookOnDevice>();
            for (int myi = 0; myi < MyDeviceList.SelectedItems.Count; myi++)
            {
                myBooks.Add(MyDeviceList.SelectedItems[myi] as BookOnDevice);
            }
            // The comparison with true treats null (indeterminate) as not selected.
            foreach (BookOnDevice ab in DeviceBooks)
            {
                if (ab.BookSelected == true)
                {
                    if (myBooks.IndexOf(ab) < 0)
                    {
                        myBooks.Add(ab);
                    }
                }
            }
            if (myBooks.Count() > 0)
            {
                return myBooks.ToArray<BookOnDevice>();
            }
            return null;
        }

        //
        // PRP-137
        // 
        //
        private void BookImportFromDevice()
        {
            // Imports the selected pen books onto the local shelf. Teacher books and titles that
            // already exist locally are refused with a message. For the rest, each recording file
            // is attached to a new book while a progress dialog shows percent done and an estimate
            // of the time left. The shelf is saved once, after all books.
            bool bImported = false;
            string importedTitles = "";
            List<BookOnDevice> importBooks = new List<BookOnDevice>();
            List<string> File2Copy = new List<string>();
            BookOnDevice[] myBooks = GetMyDeviceSel();
            if (null == myBooks)
            {
                return;
            }

            Mouse.OverrideCursor = Cursors.Wait;

            foreach (BookOnDevice ab in myBooks)
            {
                // Teacher books are refused before their files are counted, so they never take
                // part in the progress total.
                if (ab.IsTeacher)
                {
                    string ermsg = String.Format(Properties.Resources.ERR_CORP_BOOK, ab.BookTitle);
                    MessageBox.Show(this, ermsg, Properties.Resources.MSG_BOOK_IMPORT, MessageBoxButton.OK, MessageBoxImage.Hand);
                }
                else if(m_bs.Find(ab.BookTitle)!=null)
                {
                    string ermsg = String.Format(Properties.Resources.ERR_DUPLICATE_IMPORT, ab.BookTitle);
                    MessageBox.Show(this, ermsg, Properties.Resources.MSG_BOOK_IMPORT, MessageBoxButton.OK, MessageBoxImage.Hand);
                }
                else
                {
                    importBooks.Add(ab);

                    // File2Copy keeps the same book-then-file order as the loop below, which is
                    // what lets fileSizes be read in step with it.
                    foreach (A16Info ain in ab.A16Files)
                    {
                        File2Copy.Add(this.connectedUsbDevice.Name + @"\" + A16Convertor.FullPath(ain.Name));
                    }
                }
            }

            // A file that is missing or cannot be read counts as size 0, so the list still has one
            // entry for each path.
            List<long> fileSizes = new List<long>();
            long totalSize = 0L;
            foreach (string fl in File2Copy)
            {
                try
                {
                    FileInfo info = new FileInfo(fl);
                    if (info.Exists)
                    {    
                        fileSizes.Add(info.Length);
                        totalSize += info.Length;
                    }
                    else
                    {
                        fileSizes.Add(0);
                    }
                }
                catch
                {
                    fileSizes.Add(0);
                }
            }
            long copiedSize = 0L;
            // Progress dialog, shown non-modally; the loop below keeps it repainting with
            // DoEvents.
            DlgProgress dlgBImport = new DlgProgress();
            dlgBImport.Owner = this;
            dlgBImport.SetIcon(Properties.JaldeTiaREM.IMPORTICON);
            dlgBImport.SetProgress(0);
            dlgBImport.SetTitle("");
            dlgBImport.SetCaption(Properties.Resources.TXT_IMPORTING);
            dlgBImport.Show();

            int fileIndex = 0;
            //
            // Copy the files & rebuild the book.
            //
            foreach (BookOnDevice ab in importBooks)
            {
                bImported = true;
                // The cover is read from the pen's root, where FileProcess wrote it.
                m_bs.Add(ab.BookTitle, this.connectedUsbDevice.Name + @"\" + ab.BookImage);
                if (string.IsNullOrEmpty(importedTitles))
                {
                    importedTitles = ab.BookTitle;
                }
                else
                {
                    importedTitles = importedTitles + ", " + ab.BookTitle;
                }
                // Found again by title because Add does not return the new book.
                Book myBook = m_bs.Find(ab.BookTitle);
                foreach (A16Info ain in ab.A16Files)
                {
                    try
                    {
                        // Pages on the pen are numbered from 1, so page "3" becomes index 2, and
                        // blank pages are added until that index exists. A value that does not
                        // convert throws and is skipped by the catch.
                        int P = Convert.ToInt16(ain.Page) - 1;
                        while (P >= myBook.TotalPage)
                        {
                            myBook.AddPage();
                        }
                        // The section's position in SECTION_NAME.SNAME is its index. A name not in
                        // that list gives -1, which fails when the section is used, so that file
                        // is skipped.
                        int S = SECTION_NAME.SNAME.IndexOf(ain.Section);
                        while (S >= myBook.Pages[P].Sections.Count())
                        {
                            myBook.Pages[P].Add();
                        }
                        String OldFileName = this.connectedUsbDevice.Name + @"\" + A16Convertor.FullPath(ain.Name);
                        if (System.IO.File.Exists(OldFileName))
                        {
                            myBook.Pages[P].Sections[S].SetWavFile(OldFileName, false);
                            myBook.Pages[P].Sections[S].SetVoiceLength = A18Player.GetFileLength(OldFileName);
                            myBook.Pages[P].Sections[S].SetLastUpdate = DateTime.Now;
                            // The sticker number is the file name without its extension and
                            // without its last character, so "1201y" gives "1201". CanMorphing is
                            // set again for each file, so the last file attached decides the
                            // book's value.
                            string stnum = System.IO.Path.GetFileNameWithoutExtension(ain.Name);
                            myBook.Pages[P].Sections[S].StickerNumber = stnum.Substring(0, stnum.Length - 1);
                            myBook.CanMorphing = stnum.Contains("y");

                            // fileSizes holds one size per entry of File2Copy, in the same
                            // book-then-file order as this loop; fileIndex moves on only for files
                            // that exist.
                            if (fileIndex < fileSizes.Count)
                            {
                                copiedSize += fileSizes[fileIndex++];
                            }
                            // Percent = copied / total × 100, and seconds left = bytes still to
                            // copy divided by DEVICE_BITRATEPERSEC. For example, 1 MB copied out
                            // of 3 MB shows 33%.
                            double percent = (copiedSize * 100.0) / (double)totalSize;
                            long secondsLeft = (totalSize - copiedSize) / GlobalVar.DEVICE_BITRATEPERSEC;
                            string est_msg = String.Format(Properties.Resources.MSG_EST_TIME, secondsLeft);
                            dlgBImport.SetTitle(est_msg);
                            dlgBImport.SetProgress((int)percent);
                            // DoEvents pumps messages so that the dialog repaints while this loop
                            // holds the UI thread.
                            System.Windows.Forms.Application.DoEvents();
                        }
                    }
                    catch
                    {
                    }
                }
            }
            dlgBImport.Close();
            Mouse.OverrideCursor = null;

            // Nothing is saved and no message appears when every selected book was refused.
            if (bImported)
            {
                this.m_bs.Save2XML(this.m_bookshelfFile);
                RefreshMyComputerList();
                string successMessage = string.Format(Properties.Resources.MSG_BOOK_IMPORTED, importedTitles);
                MessageBox.Show(this, successMessage, Properties.Resources.TXT_COMPLETED, MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        /// <summary>
        /// Shows the pen's serial number from the first line of sn.txt at the pen's root, but only
        /// when the file's last-write date, as a short date string, equals the fixed date built
        /// above. Otherwise nothing appears, and an exception shows the not-found error.
        /// </summary>
        private void img_Device_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {

            DateTime dt = new DateTime(2004, 8, 23, 16, 54, 0);
            string date_str = dt.ToShortDateString();
            if (this.connectedUsbDevice != null)
            {
                try
                {
                    FileInfo info = new FileInfo(this.connectedUsbDevice.Name + @"\sn.txt");
                    // The comparison uses the short date strings, so only the day counts, not the
                    // time of day.
                    if (info.LastWriteTime.ToShortDateString().CompareTo(date_str) == 0)
                    {
                        StreamReader rd = new StreamReader(info.OpenRead());
                        string serial = rd.ReadLine();
                        rd.Close();
                        MessageBox.Show(String.Format(Properties.Resources.MSG_SERIAL_NUM, serial), this.connectedUsbDevice.Volume, MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                }
                catch
                {
                    MessageBox.Show(this, Properties.Resources.ERR_SN_NOT_FOUND, Properties.Resources.TXT_ERROR, MessageBoxButton.OK, MessageBoxImage.Hand);
                }
            }
        }
        /// <summary>
        /// The row's button sets the list's selection to its own item, which also stops any
        /// playback through SelectionChanged, and then plays it through the double-click handler,
        /// which does not read its event arguments.
        /// </summary>
        private void butPlayMyRec_Click(object sender, RoutedEventArgs e)
        {
            this.MyA16RecordList.SelectedItem = (sender as FrameworkElement).DataContext;
            MyA16RecordList_MouseDoubleClick(sender, null);
        }

        /// <summary>
        /// Stopping reuses the record list's selection handler, which closes the player.
        /// </summary>
        private void butStopMyRec_Click(object sender, RoutedEventArgs e)
        {
            MyA16RecordList_SelectionChanged(sender, null);
        }
        /// <summary>
        /// Builds one expander for a buddy. Its header is a 230×64 canvas holding the bound avatar,
        /// display name, a divider line, the books summary and a user-info button whose Tag is the
        /// buddy. Its content is a book list parsed from XAML, bound to BuddyBooks and wired to the
        /// same selection, share and drag handlers as the server list. It is added to the panel
        /// already expanded.
        /// </summary>
        private void BuddyExpanderCreate(Buddy myBuddy)
        {
            Expander exBuddyInfo = new Expander();

            Canvas mySubMenu = new Canvas();
            mySubMenu.Background = Brushes.LightGray;
            mySubMenu.UseLayoutRounding = true;
            mySubMenu.Width = 230;
            mySubMenu.Height = 64;

            Image buddyImage = new Image();
            Binding bindImage = new Binding("BuddyImage");
            bindImage.Source = myBuddy;
            bindImage.Converter = new ImagePathConverter();
            bindImage.Mode = BindingMode.Default;
            buddyImage.SetBinding(Image.SourceProperty, bindImage);
            buddyImage.Height = 58;
            buddyImage.Width = 58;
            buddyImage.HorizontalAlignment = HorizontalAlignment.Left;
            buddyImage.VerticalAlignment = VerticalAlignment.Top;

            mySubMenu.Children.Add(buddyImage);
            Canvas.SetLeft(buddyImage, 2);
            Canvas.SetTop(buddyImage, 3);

            TextBlock displayNameText = new TextBlock();
            displayNameText.FontWeight = FontWeights.Bold;
            displayNameText.Width = 164;
            Binding bindDisplayName = new Binding("BuddyDisplayName");
            bindDisplayName.Source = myBuddy;
            displayNameText.SetBinding(TextBlock.TextProperty, bindDisplayName);

            mySubMenu.Children.Add(displayNameText);
            Canvas.SetLeft(displayNameText, 64);
            Canvas.SetTop(displayNameText, 3);

            // Next, craft out our line.
            XmlTextReader xamlText = new XmlTextReader(new StringReader(@"<Path xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' xmlns:sdk='http://schemas.microsoft.com/winfx/2006/xaml/presentation/sdk' Data='M60,19 L228,19' Fill='#FFF4F4F5' Height='1' Canvas.Left='62' Stretch='Fill' Stroke='Black' Canvas.Top='19' UseLayoutRounding='False' Width='150'/>"));
            // XamlReader.Load parses the markup into a live element with the normal presentation
            // namespaces.
            UIElement xamlUIElement = (UIElement)XamlReader.Load(xamlText);
            mySubMenu.Children.Add(xamlUIElement);

            // Back to the regular stuff.
            TextBlock booksInfoText = new TextBlock();
            booksInfoText.FontWeight = FontWeights.Bold;
            booksInfoText.Width = 164;
            booksInfoText.Height = 36;
            Binding bindBooksInfo = new Binding("BuddyBooksInfo");
            bindBooksInfo.Source = myBuddy;
            booksInfoText.SetBinding(TextBlock.TextProperty, bindBooksInfo);

            mySubMenu.Children.Add(booksInfoText);
            Canvas.SetLeft(booksInfoText, 64);
            Canvas.SetTop(booksInfoText, 22);
            //

            Button butUserInfo = new Button();
            butUserInfo.Click += new RoutedEventHandler(butUserInfo_Click);
            // The button's look comes from the EMButton template in the application resources, and
            // the click goes to butUserInfo_Click.
            butUserInfo.Template = System.Windows.Application.Current.Resources["EMButton"] as ControlTemplate;
            butUserInfo.Width = 32;
            butUserInfo.Height = 32;
            Binding bindMe = new Binding("I_AM");
            bindMe.Source = myBuddy;
            // The Tag gets the buddy through I_AM, which is how butUserInfo_Click knows which
            // account was clicked.
            butUserInfo.SetBinding(Button.TagProperty, bindMe);

            mySubMenu.Children.Add(butUserInfo);
            Canvas.SetLeft(butUserInfo, 195);
            Canvas.SetTop(butUserInfo, 3);
            //
            Border border = new Border();
            border.BorderBrush = Brushes.Gray;
            border.BorderThickness = new Thickness(2);
            border.Child = mySubMenu;
            exBuddyInfo.Header = border;
            //
            exBuddyInfo.HorizontalAlignment = HorizontalAlignment.Left;
            exBuddyInfo.IsExpanded = true;

            Grid grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(20) });
            grid.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(1, GridUnitType.Star) });
            //
            xamlText = new XmlTextReader(new StringReader(@"<ListBox  xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' xmlns:sdk='http://schemas.microsoft.com/winfx/2006/xaml/presentation/sdk' x:Name='BuddyBookList' BorderThickness='0' BorderBrush='Transparent' Grid.Column='1' SelectionMode='Extended' Background='Transparent'   VerticalAlignment='Top' ScrollViewer.CanContentScroll='True' ItemTemplate='{DynamicResource MyBuddyBookTemplate}' Template='{StaticResource NoScroll}' ><ListBox.Resources><SolidColorBrush x:Key='{x:Static SystemColors.HighlightBrushKey}' Color='#FFAA4A9B' /></ListBox.Resources></ListBox>"));
            // The book list is parsed from markup so that its item template and scroll template
            // are taken from resources when it loads.
            xamlUIElement = (UIElement)XamlReader.Load(xamlText);
            ListBox bookList = (ListBox)xamlUIElement;
			// The selection handler remembers this list as the one clicked last, and the other
			// handlers make it act like the main server list.
			bookList.SelectionChanged += new SelectionChangedEventHandler(lb_SelectionChanged);
			bookList.MouseDoubleClick += new MouseButtonEventHandler(BuddyBookList_MouseDoubleClick);
            bookList.AllowDrop = true;
            bookList.DragOver += new DragEventHandler(MyServerListBox_DragOver);
            bookList.DragLeave += new DragEventHandler(MyServerListBox_DragLeave);
            bookList.Drop += new DragEventHandler(MyServerListBox_Drop);
            bookList.MouseMove += new MouseEventHandler(MyServerListBox_MouseMove);

            // ItemsSource is bound to this buddy's BuddyBooks, so the list shows that buddy's
            // books.
            Binding bindBooks = new Binding("BuddyBooks");
            bindBooks.Source = myBuddy;
            bookList.SetBinding(ItemsControl.ItemsSourceProperty, bindBooks);
            //
            grid.Children.Add(bookList);
            //
            exBuddyInfo.Content = grid;
            //
            MyServerBuddyPanel.Children.Add(exBuddyInfo);
            
        }

		/// <summary>
		/// The panel's Tag holds the buddy list whose selection changed last;
		/// GetServerSelectedListBox reads only that list's selection.
		/// </summary>
		private void lb_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			this.MyServerBuddyPanel.Tag = sender;
		}

        /// <summary>
        /// A drag over the ad browser closes the three tooltips, so none stays open while the
        /// cursor is over the browser.
        /// </summary>
        private void FEP_AdvBrowser_DragOver(object sender, DragEventArgs e)
        {
            this.MyBookImportTip.IsOpen = false;
            this.MyDeviceTip.IsOpen = false;
            this.MyComputerTip.IsOpen = false;
        }

        /// <summary>
        /// Opens the language dialog from the flag button.
        /// </summary>
        private void Lang_Button_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            SelLanguage();
        }

    }

}
