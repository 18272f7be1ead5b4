/*
 * Runs a modal editor for one book. The window edits a duplicate of the Book it is given and,
 * through GetUpdateBook, hands back either that copy or the original, depending on whether Confirm
 * was clicked. It has two views: a cover step for the title, the cover image and the automatic
 * sticker numbering settings, and a page view that lists the pages and the sections of the
 * selected page. A section row can enter an edit mode for a sticker number or for a voice
 * recording, tracked by m_curEditItem, and most commands refuse to run while a row is in that
 * mode. Sections can also be filled from WAV files, from device records, or from a zip archive
 * whose numbered folders map to pages, and these changes rerun automatic sticker numbering when it
 * is switched on.
 */
#region

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using lanriNor.Properties;
using Ionic.Zip;
using Microsoft.VisualBasic;
using Microsoft.Win32;
using MessageBox = System.Windows.MessageBox;

#endregion

namespace lanriNor.control
{
    public partial class WinBook : Window
    {
        private ZipFile zip;
        private BackgroundWorker bg_worker;

        private Page m_selPage;                         // 선택된 페이지정보

        private Book m_book;                            // Copy for Editing
        private Book m_orgbook;                         // Reference to original book

        /// <summary>
        /// Index into m_Sections of the row now in edit mode, or -1 when there is none. While it is
        /// 0 or above, adding or deleting pages and sections, starting another edit and importing a
        /// WAV file all return at once.
        /// </summary>
        private int m_curEditItem = -1;
        /// <summary>
        /// Stays true unless Win_Confirm_Click runs, so closing the window any other way reports it
        /// as cancelled through IsCancel.
        /// </summary>
        private bool m_Cancelled=true;
        /// <summary>
        /// Set only by Win_Confirm_Click. It decides whether GetUpdateBook returns the edited copy
        /// or the original.
        /// </summary>
        private bool m_bSaved = false;

        /// <summary>
        /// Sticker text of the row as it was when sticker editing began. The Cancel button and
        /// Confirm write it back.
        /// </summary>
        private string m_orgSticker;
        /// <summary>
        /// Numeric form of m_orgSticker, or 0 when that text does not parse as an unsigned number.
        /// StickerHandler compares the typed value with it to tell whether anything changed.
        /// </summary>
        private uint m_oldSticker;

        // Global 
        public List<A16Record> A18Records { get; set; }
        public iTuner.UsbDisk UsbDevice;
        /// <summary>
        /// Set in Window_Loaded to the copy's own Pages list, the same list object. Clearing it
        /// during import therefore empties the book's pages, and indexes taken after AddPage read
        /// the book's list.
        /// </summary>
        public List<Page> m_Pages { get; set; }
        /// <summary>
        /// Sections of the page selected in PageListBox, the same list as m_selPage.Sections, or
        /// null when no page is selected. m_curEditItem indexes into it.
        /// </summary>
        public List<Section> m_Sections { get; set; }

        public Book GetUpdateBook
        {
            // The edited copy is handed back only after Confirm; otherwise callers get the book
            // they passed in.
            get
            {
                if (!m_bSaved)
                    return m_orgbook;
                return m_book;
            }
        }

        public bool IsCancel
        {
            // False only after Win_Confirm_Click has run.
            get { return m_Cancelled; }
        }

        // CTORs
        public WinBook(Book mybk)
        {

            InitializeComponent();            

            // Edits go to the duplicate. The original is kept for the Compare on close and for
            // GetUpdateBook when nothing was confirmed.
            m_orgbook = mybk;
            m_book = mybk.Duplicate();

            // GridBookInfo binds against the window itself. The book fields are bound in
            // Window_Loaded with the copy as their explicit source.
            GridBookInfo.DataContext = this;
        }
        private void SetBookCoverWindow()
        {
            // Shows the cover step and hides Edit and Import, which belong to the page view. Once
            // Window_Loaded has attached the TextChanged handler, writing tbBookTitle.Text raises
            // it and writes the same title back to m_book.
            GridBookCover.Visibility = Visibility.Visible;
            GridOpenBook.Visibility = Visibility.Collapsed;
            butEdit.Visibility = Visibility.Collapsed;
            butImport.Visibility = Visibility.Collapsed;
            tbBookTitle.Text=m_book.BookTitle;
        }

        private void SetOpenBookWindow()
        {
            // In the page view, Edit returns to the cover step and Import loads sections from a
            // zip archive.
            GridBookCover.Visibility = Visibility.Collapsed;
            GridOpenBook.Visibility = Visibility.Visible;
            butEdit.Visibility = Visibility.Visible;
            butImport.Visibility = Visibility.Visible;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            
            // Each binding here names m_book as its source, so the checkboxes and text fields
            // change the copy and not m_orgbook.
            Binding binding = new Binding("BookTitle") { Source = m_book };
            tbBookInfoTitle.SetBinding(TextBlock.TextProperty, binding);

            binding = new Binding("BookInfo") { Source = m_book };
            tbBookInfoDetail.SetBinding(TextBlock.TextProperty, binding);

            binding = new Binding("CanMorphing") { Source = m_book };
            ckMorphing.SetBinding(CheckBox.IsCheckedProperty, binding);

            binding = new Binding("AutoStickerFrom") { Source = m_book };
            edAutoStickerNumberFrom.SetBinding(TextBox.TextProperty, binding);

            binding = new Binding("IsAutoStickerNum") { Source = m_book };
            ckAutoSticker.SetBinding(CheckBox.IsCheckedProperty, binding);

            binding = new Binding("IsPublisher") { Source = m_book };
            ckColorSound.SetBinding(CheckBox.IsCheckedProperty, binding);

            // The logo path passes through ImagePathConverter before it reaches Image.Source.
            binding = new Binding("Cus_Logo") { Source = m_book };
            binding.Converter = new ImagePathConverter();
            binding.Mode = BindingMode.Default;
            this.Cus_Image.SetBinding(Image.SourceProperty, binding);
                        
            // Hidden rather than Collapsed, so the layout keeps its space. Its IsChecked value,
            // bound to IsPublisher, is still read as the publisher flag in every sticker check.
            if (!App.IsTeacherVersion)
                ckColorSound.Visibility = Visibility.Hidden;

            // Each edit of the title box is written straight into the copy's BookTitle.
            tbBookTitle.TextChanged += tbBookTitle_TextChanged;
            tbBookTitle.Tag = Properties.Resources.MSG_INPUT_BOOK_TITLE;

            // A book whose original title is empty opens on the cover step so that a title can be
            // entered. A book that has a title opens on the page view.
            if (String.IsNullOrEmpty(m_orgbook.BookTitle))
                SetBookCoverWindow();
            else
                SetOpenBookWindow();            

            BitmapImage bitmapImage = new BitmapImage();
            bitmapImage.BeginInit();
            // OnLoad caching reads the whole image at EndInit, so the file is not kept open. It is
            // used only when the path names an existing file; other URIs load with the default
            // caching.
            if(File.Exists(m_book.BookImage))
                bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
            bitmapImage.UriSource = new Uri(m_book.BookImage, UriKind.RelativeOrAbsolute);
            bitmapImage.EndInit();

            UserBookCover.Stretch = System.Windows.Media.Stretch.Uniform;
            UserBookCover.Source = bitmapImage;

            // Both image controls share one BitmapImage.
            SmallCoverImage.Source = bitmapImage;
            SmallCoverImage.Stretch = System.Windows.Media.Stretch.Uniform;

            // Must come before UpdateButtonOnSection, which reads m_Pages.Count.
            m_Pages = m_book.Pages;

            // Both lists bind to this window's m_Pages and m_Sections properties.
            PageListBox.DataContext = this;
            SectionListBox.DataContext = this;
            UpdateButtonOnSection();
        }

        private void UpdateButtonOnSection()
        {
            // The two import buttons and the add and delete section buttons share one visibility:
            // Hidden while the book has no pages, Visible otherwise. It is recomputed after pages
            // are added or deleted.
            this.Win_ImportPenBut.Visibility = this.Win_ImportWavBut.Visibility = (m_Pages.Count == 0 ? Visibility.Hidden : Visibility.Visible);
            this.Win_DelSecBut.Visibility = this.Win_AddSecBut.Visibility = this.Win_ImportPenBut.Visibility;

        }

        private void tbBookTitle_TextChanged(object sender, TextChangedEventArgs e)
        {
            m_book.BookTitle = tbBookTitle.Text;
        }

        private void Add_Cover_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Marking the event handled stops it from bubbling up to Window_MouseDown, which would
            // start a window drag. Only the left button goes on.
            e.Handled = true;

            if (e.ChangedButton != MouseButton.Left)
                return;

            try
            {
                var dlg = new Microsoft.Win32.OpenFileDialog {Filter = ImageResize.SUPPORTED_FILE_FILTER};
                if (dlg.ShowDialog() == true)
                {
                    // Only a path containing ".pdf", in any case, is sent through the PDF-to-image
                    // route.
                    if (dlg.FileName.ToLower().Contains(".pdf"))
                    {
                        // Path of the Ghostscript library. If it is empty or the file is missing,
                        // the user may open the download page, and no cover is set.
                        var gsDll = PDF2Image.GetPDFLib();
                        if (String.IsNullOrEmpty(gsDll) || !File.Exists(gsDll))
                        {
                            if (MessageBox.Show(this, Properties.Resources.MSG_GHOSTSCRIPT, Properties.Resources.TXT_INFO, MessageBoxButton.YesNo, MessageBoxImage.Asterisk)==MessageBoxResult.Yes)
                                 Process.Start(new ProcessStartInfo(GlobalVar.IE_EXE, GlobalVar.GhostScript_URL) { UseShellExecute = true });
                            return;
                        }

                        // A random file name in the temp folder, given a .jpg extension, receives
                        // the rendered page.
                        var tmp = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
                        tmp = Path.ChangeExtension(tmp, "jpg");
                        // The page number comes from an input box that defaults to 1. An empty or
                        // non-numeric answer makes Convert.ToInt32 throw, and the catch below
                        // reports it.
                        int pageNum = Convert.ToInt32(Interaction.InputBox(Properties.Resources.MSG_PAGE_NUMBER, Properties.Resources.MSG_PDF_TO_JPEG, "1"));
                        // Renders page pageNum alone at 96 dpi. Output under 100 bytes is
                        // treated as a failed conversion.
                        if (!PDF2Image.CreateImage(dlg.FileName, tmp, "jpeg", pageNum, pageNum, 96, 96, gsDll) || misc.GetFileLength(tmp)<100)
                        {                            
                            MessageBox.Show(this, Properties.Resources.ERR_PDF2JPG, Properties.Resources.TXT_ERROR, MessageBoxButton.OK, MessageBoxImage.Hand);
                            // A failed render may still leave a partial file, so it is removed
                            // before returning.
                            if (File.Exists(tmp))
                                File.Delete(tmp);
                            return;
                        }

                        m_book.BookImage = tmp;
                        File.Delete(tmp);
                    }
                    else
                        m_book.BookImage = dlg.FileName;

                    var coverImage = new BitmapImage();
                    coverImage.BeginInit();
                    // With OnLoad caching the pixels are read at EndInit, so a bad file throws
                    // into the catch below while the cover controls still show the previous image.
                    coverImage.CacheOption = BitmapCacheOption.OnLoad;
                    coverImage.UriSource = new Uri(m_book.BookImage, UriKind.RelativeOrAbsolute);
                    coverImage.EndInit();
                    UserBookCover.Stretch = System.Windows.Media.Stretch.Uniform;
                    UserBookCover.Source = coverImage;

                    SmallCoverImage.Stretch = System.Windows.Media.Stretch.Uniform;
                    SmallCoverImage.Source = coverImage;

                }
            }
            catch (Exception ex)
            {
                // Any failure while picking, converting or loading the file is shown as a message,
                // and the displayed cover is not replaced.
                MessageBox.Show(this, ex.Message, Properties.Resources.TXT_ERROR, MessageBoxButton.OK, MessageBoxImage.Hand);
            }            
        }


        private void PageListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            int i = PageListBox.SelectedIndex;
            // An open edit is ended first, because m_curEditItem indexes the current m_Sections
            // and the next step replaces that list.
            if (m_curEditItem >= 0)
            {
                m_Sections[m_curEditItem].SetEditMode(0);
                m_curEditItem = -1;
            }

            if (i >= 0)
            {
                // Clearing and then resetting DataContext makes the section list's bindings read
                // the reassigned m_Sections again.
                SectionListBox.DataContext = null;
                m_selPage = m_Pages[i];
                m_Sections = m_Pages[i].Sections;
                SectionListBox.DataContext = this;
                SectionListBox.Items.Refresh();
            }
            else
            {
                // With no page selected, the section list is emptied and m_selPage is null; the
                // add, delete and import handlers check for that before acting.
                m_selPage = null;
                m_Sections = null;
                SectionListBox.DataContext = null;
                SectionListBox.Items.Refresh();
            }
        }

        private void SectionItemCanvas_MouseEnter(object sender, MouseEventArgs e)
        {
            // Hover selection is skipped during an edit, because a selection change ends edit mode
            // in SectionListBox_SelectionChanged.
            if (m_curEditItem >= 0) return;

            // The row under the pointer becomes the selection, which is the row the sticker and
            // voice edit buttons act on.
            SectionListBox.SelectedItem = ((Canvas) sender).DataContext;
            if (!SectionListBox.IsFocused)
                SectionListBox.Focus();
        }

        
        /// <summary>
        /// Leaving the row ends edit mode. StickerNumber keeps its current text, because only
        /// Cancel and Confirm put m_orgSticker back.
        /// </summary>
        private void SectionListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (m_curEditItem >= 0)
            {
                m_Sections[m_curEditItem].SetEditMode(0);
                m_curEditItem = -1;

            }
        }

        /// <summary>
        /// Confirms a sticker edit. The row's StickerNumber text must parse as an unsigned number,
        /// and if it equals m_oldSticker the edit simply ends. A changed number must pass
        /// StickerNumber.IsValid with the publisher flag and must not already be in use, and it may
        /// then trigger renumbering of the following sections. Each error path returns before the
        /// last two lines, so the row stays in edit mode for another try.
        /// </summary>
        private void StickerHandler()
        {
            if (m_curEditItem >= 0)
            {

                try
                {
                    // Empty, non-numeric, negative or too-large text throws here, and the catch
                    // reports it while keeping edit mode.
                    uint n = Convert.ToUInt32(m_Sections[m_curEditItem].StickerNumber);

                    // For example, a row that had no sticker starts with m_oldSticker 0, so typing
                    // 1200 counts as a change and is checked. Typing the old number again skips
                    // all checks.
                    if (m_oldSticker != n)    // Check sticker value changed
                    {
                        
                        if (!StickerNumber.IsValid(n, ckColorSound.IsChecked.Value))
                        {
                            MessageBox.Show(StickerNumber.GetError(-1), Properties.Resources.TXT_ERROR,  MessageBoxButton.OK, MessageBoxImage.Hand);
                            return;
                        }

                        // A count from FindSticker below 2 is accepted. A count of 2 or more goes
                        // to the duplicate error below.
                        if (m_book.FindSticker(n.ToString())<2)
                        {
                            if (MessageBox.Show(Properties.Resources.MSG_AUTO_INC_WARNING, Properties.Resources.MSG_AUTO_NUMBERING, System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question, System.Windows.MessageBoxResult.No) == MessageBoxResult.Yes)
                            {
                                // Renumbering is asked to start at n+1 from the current page and
                                // section numbers. The list is then refreshed so the changed
                                // numbers appear.
                                int ret = m_book.AutoStickerNumber(m_selPage.PageNumber, m_Sections[m_curEditItem].SectionNumber, n+1, ckColorSound.IsChecked.Value);
                                MessageBox.Show(string.Format(Properties.Resources.MSG_STICKER_ASSIGNED, ret), Properties.Resources.MSG_AUTO_NUMBERING, System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Asterisk);
                                SectionListBox.Items.Refresh();
                            }
                        }
                        else
                        {
                            
                            // A number already in use shows the duplicate-sticker error and keeps
                            // edit mode.
                            MessageBox.Show( StickerNumber.GetError((int)Caller.STICKER_ERR_NUM.ERR_DUP_STICKER), Properties.Resources.TXT_ERROR, MessageBoxButton.OK, MessageBoxImage.Hand);                        
                            return;
                        }
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message, Properties.Resources.TXT_ERROR,  MessageBoxButton.OK, MessageBoxImage.Hand);                    
                    return;
                }

                // Reached only when the number is unchanged or accepted; this leaves edit mode.
                m_Sections[m_curEditItem].SetEditMode(0);
                m_curEditItem = -1;
                
            }
        }

        private void butStickerOk_MouseDown(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;

            if (e.ChangedButton != MouseButton.Left)
                return;
            
            // Same path as pressing Enter in the sticker box.
            StickerHandler();            
        }

        private void butStickerCancel_MouseDown(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;

            if (e.ChangedButton != MouseButton.Left)
                return;
            // Cancel restores the text saved when editing began, then leaves edit mode.
            if (m_curEditItem >= 0)
            {
                m_Sections[m_curEditItem].StickerNumber = m_orgSticker;
                m_Sections[m_curEditItem].SetEditMode(0);
                m_curEditItem = -1;
            }
        }

        private void PlaybackButton_MouseDown(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;

            if (e.ChangedButton != MouseButton.Left)
                return;

            // Acts only on the row whose index m_curEditItem holds.
            if (m_curEditItem < 0) return;
            if (m_Sections == null) return;

            // Status codes as the case labels here give them: 0 stopped, 1 recording, 2 paused, 3
            // recording paused, 4 playing back.
            int n = m_Sections[m_curEditItem].GetStatus();

            try
            {
                // The finally block clears the wait cursor even if the section call throws.
                Mouse.OverrideCursor = Cursors.Wait;
                // Stopped or playing calls Playback, recording or paused recording calls Stop, and
                // status 2 calls Pause.
                switch (n)
                {
                    case 0:
                    case 4: //Playback
                        m_Sections[m_curEditItem].Playback();
                        break;
                    case 1:// Record
                    case 3: //Pause RECord
                        m_Sections[m_curEditItem].Stop();
                        break;
                    case 2: //Pause
                        m_Sections[m_curEditItem].Pause();
                        break;
                }
            }
            finally
            {
                Mouse.OverrideCursor = null;
            }
        }

        private void RecordButton_MouseDown(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;

            if (e.ChangedButton != MouseButton.Left)
                return;

            if (m_curEditItem < 0) return;
            if (m_Sections == null) return;

            switch (m_Sections[m_curEditItem].GetStatus())
            {
                case 0://Stop
                    // When stopped with a recording already present, the user is asked before it
                    // is overwritten. An empty section starts recording straight away.
                    if (m_Sections[m_curEditItem].GetFileSize() > 0)
                    {
                        if (MessageBox.Show(Properties.Resources.MSG_OVERWRITE_RECORD, Properties.Resources.TXT_WARNING,  MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                            return;
                    }

                    if (!m_Sections[m_curEditItem].Record())
                    {
                        MessageBox.Show(Properties.Resources.ERR_SOUND_RECORD, Properties.Resources.TXT_WARNING, MessageBoxButton.OK, MessageBoxImage.Hand);
                        return;
                    }
                    break;
                // A paused recording resumes through Record. Status 1 pauses, and statuses 2 and 4
                // stop.
                case 3://Pause_Record
                    if (!m_Sections[m_curEditItem].Record())
                    {
                        MessageBox.Show(Properties.Resources.ERR_SOUND_RECORD, Properties.Resources.TXT_WARNING, MessageBoxButton.OK, MessageBoxImage.Hand);
                        return;
                    }
                    break;
                case 1://Record
                    m_Sections[m_curEditItem].Pause();
                    break;
                case 2://Pause
                case 4://Playback
                    m_Sections[m_curEditItem].Stop();
                    break;
                

            }
        }

        private void CloseButton_MouseDown(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;

            if (e.ChangedButton != MouseButton.Left)
                return;

            // Ends edit mode on the row in the same way a selection change does.
            if (m_curEditItem >= 0)
            {
                m_Sections[m_curEditItem].SetEditMode(0);
                m_curEditItem = -1;
            }
        }

        private void butEdit_Click(object sender, RoutedEventArgs e)
        {            
            // Returns to the cover step and refills the title box from the copy.
            SetBookCoverWindow();            
        }

        private void Win_Close_Click(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            // Comparing with the original decides whether to warn. Answering No keeps the window
            // open.
            bool bChanged = m_orgbook.Compare(m_book) != 0;

            if (bChanged)
                if (MessageBox.Show(Properties.Resources.MSG_SURE_TO_CLOSE, Properties.Resources.TXT_WARNING, MessageBoxButton.YesNo, MessageBoxImage.Warning)==MessageBoxResult.No) 
                    return;

            if (m_curEditItem >= 0)
            {
                m_Sections[m_curEditItem].SetEditMode(0);
                m_curEditItem = -1;
            }            
            // m_bSaved is still false here, so GetUpdateBook gives the caller the original.
            DialogResult = false;
            Close();
        }
        /// <summary>
        /// With auto numbering off, the start value is not checked. Otherwise the text must parse
        /// as an unsigned number that passes StickerNumber.IsValid for the given publisher flag,
        /// and a parse failure counts as invalid.
        /// </summary>
        private bool IsAutoStickerValid(bool isPublisher = false)
        {
            bool bRet = false;

            if (ckAutoSticker.IsChecked == false) return true;

            try
            {
                bRet = StickerNumber.IsValid(Convert.ToUInt32(edAutoStickerNumberFrom.Text), isPublisher);
            }
            catch
            {
                bRet = false;
            }
            return bRet;
        }
        private void Win_Next_Click(object sender, RoutedEventArgs e)
        {
            // The cover step can be left only with a non-blank title of at most 255 characters
            // and, when auto numbering is on, a valid start number.
            if (String.IsNullOrWhiteSpace(m_book.BookTitle))
            {
                MessageBox.Show(this, Properties.Resources.MSG_MUST_TITLE, Properties.Resources.TXT_ERROR, MessageBoxButton.OK, MessageBoxImage.Hand);
                return;
            }
            if (m_book.BookTitle.Length > 255)
            {
                MessageBox.Show(this, Properties.Resources.MSG_255_LETTERS, Properties.Resources.TXT_ERROR, MessageBoxButton.OK, MessageBoxImage.Hand);
                return;
            }
            if (!IsAutoStickerValid(ckColorSound.IsChecked.Value))
            {
                MessageBox.Show(this, Properties.Resources.MSG_VALID_STICKER_NUM, Properties.Resources.TXT_ERROR, MessageBoxButton.OK, MessageBoxImage.Hand);
                return;
            }
            
            if (ckAutoSticker.IsChecked == true)
            {
                MessageBoxResult res = MessageBox.Show(string.Format(Properties.Resources.MSG_REARRANGE_FROM, edAutoStickerNumberFrom.Text), Properties.Resources.TXT_WARNING, MessageBoxButton.YesNoCancel, MessageBoxImage.Warning, MessageBoxResult.No);
                // Cancel stays on the cover step. No unchecks the box, which also stops
                // RunAutoSticker from then on, and leaves the numbers as they are.
                if (res == MessageBoxResult.Cancel) return;
                if (res == MessageBoxResult.No)
                    ckAutoSticker.IsChecked = false;
                else
                    m_book.AutoStickerNumber(null, null, 0, ckColorSound.IsChecked.Value);
            }
            SetOpenBookWindow();
        }

        private void Win_Confirm_Click(object sender, RoutedEventArgs e)
        {
            // A row still in edit mode gets its pre-edit sticker text back, so only numbers
            // accepted by StickerHandler are kept.
            if (m_curEditItem >= 0)
            {
                m_Sections[m_curEditItem].StickerNumber = m_orgSticker;
                m_Sections[m_curEditItem].SetEditMode(0);
                m_curEditItem = -1;
            }
            // Together these flags make GetUpdateBook return the edited copy and IsCancel report
            // false.
            m_Cancelled =false;
            m_bSaved = true;
            DialogResult = true;
            Close();
        }

        private void Window_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // A left-button press that reaches the window unhandled drags it. Handlers that set
            // Handled keep their clicks from doing so.
            if (e.LeftButton == MouseButtonState.Pressed)
                DragMove();
        }

        private void Win_AddSecBut_Click(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            // Section changes are refused while a row is in edit mode.
            if (m_curEditItem >= 0) return;
            if (m_selPage != null)
            {
                // Add appends to m_selPage.Sections, the list m_Sections also refers to, so the
                // new row is its last item. NumSection holds the count as text.
                m_selPage.Add();  
                m_selPage.NumSection = m_selPage.Sections.Count().ToString();                  
                SectionListBox.Items.Refresh();
                SectionListBox.ScrollIntoView(m_Sections[m_Sections.Count - 1]);
                SectionListBox.SelectedIndex = m_Sections.Count - 1;
                // Renumbering runs after each add so that the numbering includes the new section.
                RunAutoSticker();
            }
        }
        /// <summary>
        /// Renumbers the whole book with a null page and section and a start of 0, the same call
        /// Win_Next_Click makes, and only while the auto sticker box is checked. The add, delete
        /// and import handlers call it after changing sections or pages.
        /// </summary>
        private void RunAutoSticker()
        {
            if (this.ckAutoSticker.IsChecked == true)
                m_book.AutoStickerNumber(null, null, 0, ckColorSound.IsChecked.Value);
            
        }
        private void Win_DelSecBut_Click(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            if (m_curEditItem >= 0) return;
            if (m_selPage != null && m_selPage.Sections.Count > 0)
            {
                // Only the last section of the page can be removed.
                Section curSection = m_selPage.Sections[m_selPage.Sections.Count() - 1];
                string question = String.Format(Properties.Resources.MSG_DEL_SECTION_QUE, curSection.SectionNumber);
                // Confirmation is asked only when that section has a sticker number or a recorded
                // voice. An empty section is removed straight away.
                if (!String.IsNullOrEmpty(curSection.StickerNumber) || curSection.GetVoiceLength>0)
                {
                    if (MessageBox.Show(question, Properties.Resources.TXT_WARNING, MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes)
                        return;
                }
                m_selPage.RemoveLast();
                m_selPage.NumSection = m_selPage.Sections.Count().ToString();  
                SectionListBox.Items.Refresh();
                RunAutoSticker();
            }
        }

        private void Win_AddPageBut_Click(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            if (m_curEditItem >= 0) return;
            // The new page is the last item of m_Pages. Selecting it fires
            // PageListBox_SelectionChanged, which loads its sections.
            m_book.AddPage();
            PageListBox.Items.Refresh();
            PageListBox.ScrollIntoView(m_Pages[m_Pages.Count-1]);
            PageListBox.SelectedIndex = m_Pages.Count - 1; 
            UpdateButtonOnSection();
        }

        private void Win_DelPageBut_Click(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            if (m_curEditItem >= 0) return;

            if (m_Pages.Count() == 0) return;
            // The question is formatted with the page count, which is the number of the last page,
            // the one that is removed.
            if (MessageBox.Show(string.Format(Properties.Resources.MSG_DEL_PAGE_QUE, m_Pages.Count()), Properties.Resources.TXT_WARNING, MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes) return;

            m_book.RemoveLastPage();
                            
            PageListBox.Items.Refresh();
            // When pages remain, the new last page is selected. The section buttons are hidden
            // once no pages remain.
            if (m_Pages.Count() > 0)
            {
                PageListBox.ScrollIntoView(m_Pages[m_Pages.Count-1]);
                PageListBox.SelectedIndex = m_Pages.Count - 1;
            }
            UpdateButtonOnSection();
            RunAutoSticker();
        }

        /// <summary>
        /// Starts sticker edit on the selected row. m_orgSticker is kept for Cancel and Confirm.
        /// </summary>
        private void StickerEditorBut_Click(object sender, RoutedEventArgs e)
        {
            e.Handled = true;            
            if (m_curEditItem >= 0) return;

            // Editing starts on the selected row. With no selection the index is -1 and nothing
            // happens.
            m_curEditItem = SectionListBox.SelectedIndex;
            if (m_curEditItem >= 0)
            {
                m_orgSticker = m_Sections[m_curEditItem].StickerNumber;

                try
                {
                    // An empty or non-numeric sticker gives m_oldSticker 0.
                    m_oldSticker = System.Convert.ToUInt32(m_orgSticker);
                }
                catch (Exception )
                {
                    m_oldSticker = 0;
                }

                // SetEditMode(2) is used for sticker editing and SetEditMode(1) for voice
                // recording; 0 ends either one.
                m_Sections[m_curEditItem].SetEditMode(2);
            }
        }

        private void VoiceRecordBut_Click(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            if (m_curEditItem >= 0) return;

            m_curEditItem = SectionListBox.SelectedIndex;
            // Voice recording mode lets the playback and record buttons act on this row.
            if (m_curEditItem >= 0)
                m_Sections[m_curEditItem].SetEditMode(1);
        }

        private void Win_ImportWavBut_Click(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            if (m_curEditItem >=0 || m_selPage == null) return;

            var dlg = new Microsoft.Win32.OpenFileDialog {Filter = Properties.Resources.MSG_WAV_FILE_FILTER, Title = Properties.Resources.MSG_SELECT_FILE };


            if (dlg.ShowDialog() == true)
            {
                // A file that A16Convertor rejects is refused before any section is added.
                if (!A16Convertor.IsSupportedWavformat(dlg.FileName))
                {
                    MessageBox.Show(Properties.Resources.MSG_NOT_SUPPORT, Properties.Resources.TXT_ERROR, MessageBoxButton.OK, MessageBoxImage.Hand);                    
                    return;
                }

                // The WAV file goes into a new section appended to the selected page.
                m_selPage.Add();
                int n = m_selPage.Sections.Count() - 1;
                m_selPage.NumSection = m_selPage.Sections.Count().ToString();                  
                m_selPage.Sections[n].SetWavFile(dlg.FileName, true);
                m_selPage.Sections[n].SetVoiceLength = -1;              // update voice length
                m_selPage.Sections[n].SetLastUpdate = DateTime.Now;
                SectionListBox.Items.Refresh();
                SectionListBox.ScrollIntoView(m_Sections[m_Sections.Count - 1]);
                SectionListBox.SelectedIndex = m_Sections.Count - 1;
                RunAutoSticker();
            }
        }

        private void Win_ImportPenBut_Click(object sender, RoutedEventArgs e)
        {
            // A null A18Records is taken to mean that no device is connected.
            if (A18Records == null)
            {
                MessageBox.Show(this, Properties.Resources.MSG_CONNECT_DEVICE, Properties.Resources.TP_MSG_IMPORT_FROM_DEVICE_HEADER, MessageBoxButton.OK, MessageBoxImage.Information);
            }
            else
            {
                if (m_selPage == null) return;

                var impDlg = new ImportDlg {A18Records = A18Records};
                // The window is dimmed while the import dialog is open and restored afterwards,
                // whatever the dialog returns.
                Opacity = 0.7; 
                impDlg.Owner = this;
                bool? res = impDlg.ShowDialog();
                if (res == true)
                {
                    foreach (A16Record rec in impDlg.SelectedItems)
                    {
                        // Records are added until the page holds Page.MAXSECTION sections. After
                        // one error message the remaining selected records are skipped.
                        if (m_selPage.Sections.Count() >= Page.MAXSECTION)
                        {
                            MessageBox.Show(Properties.Resources.ERR_REACH_MAX_PAGE, Properties.Resources.TXT_ERROR, MessageBoxButton.OK, MessageBoxImage.Hand);
                            break;
                        }
                        // The section is added before the file check, so a record whose file is
                        // missing leaves an empty section.
                        m_selPage.Add();
                        int n = m_selPage.Sections.Count() - 1;
                        m_selPage.NumSection = m_selPage.Sections.Count().ToString();                     
                        string fp = rec.FilePath;
                        if (File.Exists(fp))
                        {
                            m_selPage.Sections[n].SetWavFile(fp, true);
                            m_selPage.Sections[n].SetVoiceLength = -1;              // update voice length
                            m_selPage.Sections[n].SetLastUpdate = DateTime.Now;
                            string st = Path.GetFileNameWithoutExtension(fp);
                            // The sticker number is the file name without its extension and
                            // without its last character. For example, 1234A.wav gives 1234.
                            m_selPage.Sections[n].StickerNumber = st.Substring(0, st.Length - 1);
                        }
                    }
                    SectionListBox.Items.Refresh();
                    // The list is scrolled only when the page has sections.
                    if (m_Sections.Count > 0)
                    {
                        SectionListBox.ScrollIntoView(m_Sections[m_Sections.Count - 1]);
                        SectionListBox.SelectedIndex = m_Sections.Count - 1;
                    }
                    RunAutoSticker();
                }
                Opacity = 1.0;
            }
        }

        private void edSticker_Error(object sender, ValidationErrorEventArgs e)
        {
        }

        private void edSticker_TextInput(object sender, TextCompositionEventArgs e)
        {
        }

        private void edSticker_KeyDown(object sender, KeyEventArgs e)
        {
            // Enter confirms the sticker in the same way as the OK button.
            if (e.Key == Key.Return)
                StickerHandler();
            
        }

        /// <summary>
        /// Checks that an entry stays inside the extraction folder. The entry is resolved against
        /// baseDir with a trailing separator, and the result must still start with that root,
        /// ignoring case. The separator stops C:\Temp2\x from matching a root of C:\Temp. With root
        /// C:\Temp\, the entry ../x.wav resolves to C:\x.wav and is rejected. A path that cannot be
        /// resolved also returns false.
        /// </summary>
        private static bool IsInsideFolder(string baseDir, string entryName)
        {
            try
            {
                string root = Path.GetFullPath(baseDir);
                if (!root.EndsWith(Path.DirectorySeparatorChar.ToString()))
                    root += Path.DirectorySeparatorChar;
                string full = Path.GetFullPath(Path.Combine(root, entryName));
                return full.StartsWith(root, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Checks whether the archive follows the numbered-folder layout. A directory entry whose
        /// name, with slashes removed, parses as an integer sets the current page, and each file
        /// must then lie under a folder named exactly that number. The result is 1 when every entry
        /// fits and 0 otherwise; butImport_Click treats 0 as a flat list of files.
        /// </summary>
        private int ImportfileAnalysis(ICollection<ZipEntry> zfiles)
        {
            bool ret = true;
            bool pass = true;
            int book_page = -1;

            foreach (ZipEntry entry in zfiles)
            {
                if (entry.Attributes == FileAttributes.Directory)
                {
                    try
                    {
                        // For example, 3/ gives page 3. 03/ also gives 3, but its files then fail
                        // the check below, because "3" differs from "03".
                        book_page = int.Parse(entry.FileName.Replace("/", ""));
                        continue;
                    }
                    catch (Exception)
                    {
                        // A directory whose name is not a plain number breaks the layout. So does
                        // a nested folder such as 3/a/, whose name becomes 3a.
                        ret = false;
                        continue;
                    }
                }

                // A file seen before any numbered directory entry, such as a file in an archive
                // with no directory entries, also breaks the layout.
                if (book_page > 0)
                {
                    string[] pathParts = entry.FileName.Split('/');

                    if (pathParts.Length > 1)
                    {
                        if (book_page.ToString().CompareTo(pathParts[0])!=0)
                            ret = false;//필드내의 Page 번호가 폴더명과 동일하지 않으면, XXX 패턴이 없는 것이다.
                    }
                    else
                        ret = false;
                }
                else
                    ret = false; //폴더가 XXX 패턴이 없다.
            }


            if (!ret)
            {

                if (!pass) return -1;
                else return 0;
            }
            return 1;

        }

        private void butImport_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog dlg = new OpenFileDialog();
            dlg.Filter = Properties.Resources.TXT_BACKUPFILE + " (*.zip)|*.zip";
            dlg.Title = Properties.Resources.MSG_ABC_RESTORE;//파일 복구

            // Show open file dialog box
            bool? result = dlg.ShowDialog();

            if (result == true)
            {
                // A file that is not a zip archive is ignored without a message.
                if (ZipFile.IsZipFile(dlg.FileName))
                    using (ZipFile zip = ZipFile.Read(dlg.FileName))
                    {
                        // EntriesSorted orders the entries by name, so a folder such as 3/ comes
                        // before 3/a.wav. Both the analysis and the import loops carry the page
                        // number forward from the last directory entry.
                        ICollection<ZipEntry> zfiles = zip.EntriesSorted;
                        int ret = ImportfileAnalysis(zfiles);
                        if (ret < 0)
                        {
                            MessageBox.Show(this, Properties.Resources.MSG_IMPORT_NOTSUPPORT_ZIP, Properties.Resources.TXT_ERROR, MessageBoxButton.OK, MessageBoxImage.Hand);
                            return;
                        }

                        // Content (the book's files and its pages) is cleared only after the archive
                        // has been graded and the user agrees. This acts on the copy, so Close still
                        // discards it.
                        if (MessageBox.Show(this, Properties.Resources.MSG_IMPORT_REMOVE_ALLCONTENT, Properties.Resources.TXT_INFO, MessageBoxButton.YesNo, MessageBoxImage.Asterisk) == MessageBoxResult.Yes)
                            m_book.RemoveAllContent(false);
                        else return; 
                        // m_Pages is the book's own page list, so this empties the copy's pages
                        // before the archive is loaded.
                        m_Pages.Clear();

                        // Entries are extracted under the user's temp folder, keeping their
                        // archive paths and overwriting any files already there.
                        string tmpDir = Path.GetTempPath();

                        if (ret == 1)
                        {
                            // Layout 1: each file goes to the page named by its folder.
                            int book_page = 0;
                            foreach (ZipEntry entry in zfiles )
                            {
                                if (entry.Attributes == FileAttributes.Directory)
                                {
                                    try
                                    {
                                        book_page = int.Parse(entry.FileName.Replace("/", ""));
                                        continue;
                                    }
                                    catch (Exception)
                                    {
                                        continue;
                                    }
                                }

                                // Files in folders numbered 0 or below, or above MAXPAGES, are
                                // skipped.
                                if (book_page > 0 && m_book.MAXPAGES >= book_page)
                                {
                                    string[] pathParts = entry.FileName.Split('/');
                                    // A file is extracted only when its first path part matches
                                    // the folder's page number and its resolved path stays inside
                                    // the temp folder.
                                    if (pathParts.Length > 1 && book_page.ToString().CompareTo(pathParts[0]) == 0 && IsInsideFolder(tmpDir, entry.FileName))
                                    {
                                        entry.Extract(tmpDir, ExtractExistingFileAction.OverwriteSilently);
                                        // GetTempPath ends with a separator, so appending the
                                        // entry name gives the extracted file's path.
                                        string curPATH = tmpDir + entry.FileName;
                                        
                                        // Missing pages are created up to the folder number. The
                                        // first file in folder 5 of an empty book creates pages 1
                                        // to 5, and pages that have no folder stay empty.
                                        while (book_page > m_Pages.Count)
                                        {
                                            m_book.AddPage();
                                        }
                                        
                                        // Page numbers start at 1, list indexes at 0.
                                        Page tmpPage = m_Pages[book_page-1];
                                        tmpPage.Add();
                                        
                                        Section tmpSection = tmpPage.GetLastSection();
                                        if (tmpSection!=null)
                                        {
                                            tmpSection.SetWavFile(curPATH, true);
                                            tmpSection.SetVoiceLength = -1;              // update voice length
                                            tmpSection.SetLastUpdate = System.DateTime.Now;
                                            tmpSection.Desc = pathParts[1]; //Device  Desc에 파일명을 넣어둠 
                                        
                                            SectionListBox.Items.Refresh();
                                            SectionListBox.ScrollIntoView(tmpSection);
                                            SectionListBox.SelectedIndex = tmpPage.Sections.IndexOf(tmpSection);      
                                            RunAutoSticker();
                                        }
                                    }
                                }
                            }
                        }
                        else if (ret == 0)
                        {
                            // Layout 0: each file that resolves inside the temp folder becomes a
                            // new page of its own, holding one section.
                            foreach (ZipEntry entry in zfiles)
                            {
                                if (entry.Attributes == FileAttributes.Directory)
                                {
                                    try
                                    {
                                        // Directory entries are skipped whether or not their names
                                        // are numbers.
                                        int.Parse(entry.FileName.Replace("/", ""));
                                        continue;
                                    }
                                    catch (Exception)
                                    {
                                        continue;
                                    }
                                }

                                if (!IsInsideFolder(tmpDir, entry.FileName))
                                    continue;

                                {
                                    entry.Extract(tmpDir, ExtractExistingFileAction.OverwriteSilently);
                                    string curPATH = tmpDir + entry.FileName;

                                    m_book.AddPage();

                                    Page tmpPage = m_book.GetLastPage();
                                    tmpPage.Add();

                                    tmpPage.Sections[0].SetWavFile(curPATH, true);
                                    tmpPage.Sections[0].SetVoiceLength = -1;              // update voice length
                                    tmpPage.Sections[0].SetLastUpdate = System.DateTime.Now;
                                    tmpPage.Sections[0].Desc = entry.FileName;//Device Error로 Desc에 파일명을 넣어둠 

                                    SectionListBox.Items.Refresh();
                                    SectionListBox.ScrollIntoView(tmpPage.Sections[0]);
                                    SectionListBox.SelectedIndex = 0;
                                    RunAutoSticker();


                                }
                            }
                        }
                        else return;

                        // Selecting the last page loads its sections into the section list, and
                        // the section buttons are recomputed for the new page count.
                        if (m_Pages.Count > 0)
                        {
                            PageListBox.Items.Refresh();
                            PageListBox.ScrollIntoView(m_Pages[m_Pages.Count - 1]);
                            PageListBox.SelectedIndex = m_Pages.Count - 1;
                            UpdateButtonOnSection();
                        }
                    }
            }
        }

        #region backgroundWorker
        private void bg_worker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {

        }

        private void bg_worker_DoWork(object sender, DoWorkEventArgs e)
        {
        }

        private void bg_worker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {

        }
        #endregion

        /// <summary>
        /// Shows the full exception text and sets Cancel, which stops the zip operation that raised
        /// the error.
        /// </summary>
        private void zip_ZipError(object sender, ZipErrorEventArgs e)
        {
            MessageBox.Show(this, e.Exception.ToString(), Properties.Resources.TXT_ERROR, MessageBoxButton.OK, MessageBoxImage.Hand);
            e.Cancel = true;
        }

        private void zip_SaveProgress(object sender, SaveProgressEventArgs e)
        {
        }


        private void zip_ExtractProgress(object sender, ExtractProgressEventArgs e)
        {
        }
    }
}
