/*
 * Keeps a library of books in memory and on disk. BookShelf owns a list of Book objects. Each Book
 * lives in its own folder under a shared base path and holds a list of Page objects. Shelves and
 * books serialize to XML through nested calls: BookShelf writes the root, and each Book writes its
 * own element and then its pages. They load back in the same order through a streaming reader that
 * must consume elements exactly as written. A Book can also be packed into a password-protected
 * zip with its voice files, cover image and a one-book index XML, and it reports property changes
 * to listeners through INotifyPropertyChanged.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Xml;

namespace lanriNor
{
#region BookShelf
public class BookShelf
{
    /// <summary>
    /// Base path handed to every Book this shelf builds in Add(String, String) and OpenXML; each
    /// book's folder sits beneath it.
    /// </summary>
    public String m_Path;
    public List<Book> Books;
    /// <summary>
    /// Returns a new list of the books whose IsChecked flag is set, in shelf order; the shelf list
    /// itself is not changed.
    /// </summary>
    public List<Book> GetSelectedItems()
    {
        List<Book> Selbooks = new List<Book>();
        foreach (Book bk in Books)
        {
            if (bk.IsChecked)
            {
                Selbooks.Add(bk);
            }
        }
        return Selbooks;
    }
    /// <summary>
    /// A given list becomes the shelf's own list rather than a copy, so later adds and removes show
    /// in the caller's list too; null starts an empty shelf.
    /// </summary>
    public BookShelf(List<Book>inBooks = null)
    {
        if (inBooks == null)
            Books = new List<Book>();
        else
            Books = inBooks;

    }
    /// <summary>
    /// Returns the new count, which is the added book's index plus one.
    /// </summary>
    public int Add(Book newBook)
    {
        Books.Add(newBook);
        return Books.Count();
    }
    public int Add(String bookTitle, String bookImage)
    {
        // The Book constructor with default arguments picks a random unused folder name under
        // m_Path and creates that directory before the title and image are set. Setting BookImage
        // copies a resized cover into that folder. Example: on an empty shelf Add returns 1, the
        // book sits at index 0, and 0 is returned.
        int idx = this.Add(new Book(m_Path));
        Books[idx - 1].BookTitle = bookTitle;
        Books[idx - 1].BookImage = bookImage;

        return idx - 1;
    }

    public int Remove(int Book_Index)
    {
        // An index at or beyond Count removes nothing and returns the unchanged count.
        if (Book_Index < Books.Count)
        {
            return Remove(Books[Book_Index]);
        }
        return Books.Count;
    }

    public int Remove(Book book)
    {
        // Deletes the book's files and folder on disk before dropping it from the list, so removal
        // is not only in memory; returns the new count.
        book.RemoveAllContent();
        Books.Remove(book);
        return Books.Count;
    }
    //Because a title of book will be a folder name.
    // It does not meaningful to find BookTitle only.

    public Book Find(String bookTitle)
    {
        // Both titles are lowercased, so "My Book" finds "my book"; the first match wins and null
        // means no match.
        foreach (Book bk in Books)
        {
            if (bk.BookTitle.ToLower().CompareTo(bookTitle.ToLower()) == 0)
            {
                return bk;
            }
        }
        return null;
    }
    public int Save2XML(String destXML)
    {

        XmlWriterSettings settings = new XmlWriterSettings();
        settings.Indent = true;
        settings.OmitXmlDeclaration = false;

        // WriteStartDocument(true) marks the document standalone. The root carries a vers
        // attribute, and each book writes its own Book element inside it. Write errors surface as
        // exceptions; otherwise the result is 0.
        using (XmlWriter xtw = XmlWriter.Create(destXML, settings))
        {
            xtw.WriteStartDocument(true);
            xtw.WriteStartElement("BookShelf");
            xtw.WriteAttributeString("vers", "1.0");

            foreach (Book bk in Books)
            {
                bk.toXML(xtw);
            }
            xtw.WriteEndElement();
            xtw.WriteEndDocument();
            xtw.Close();
        }
        return 0;
    }
    public int OpenXML(String srcXML, bool bAppend = false)
    {
        // Without bAppend the list is cleared before reading, so a file that fails to load leaves
        // the shelf empty or holding only the books read before the failure.
        if (!bAppend)
            Books.Clear();
        try
        {
            using (XmlTextReader xtr = new XmlTextReader(srcXML))
            {
                xtr.ReadStartElement("BookShelf");
                // Books are built without creating a folder because ImportBookXML fills in the
                // folder name from the file. ImportBookXML returns 0 when it cannot read another
                // Book element, for example at the closing BookShelf tag, and that ends the loop.
                while (true)
                {
                    Book newBk = new Book(m_Path, null, false);
                    if (newBk.ImportBookXML(xtr) <= 0)
                        break;
                    Books.Add(newBk);
                }
                xtr.ReadEndElement();
            }
        }
        catch
        {
            // Any exception returns 0, and books added before it stay on the shelf; success
            // returns 1.
            return 0;
        }
        return 1;
    }

    public String[] GetAllSticker()
    {
        List<String> all = new List<string>();
        foreach (Book bk in Books)
        {
            all.AddRange(bk.GetAllSticker());
        }
        return all.ToArray();
    }
}
#endregion

#region Book
/// <summary>
/// One book. Its files live in FullPath(null), the folder m_BookFolder under c_BasePath, while
/// m_BookImage keeps just the cover's file name inside that folder.
/// </summary>
public class Book : INotifyPropertyChanged
{
    #region datafields
    public string ServerBookID;
    /// <summary>
    /// Resource path that BookImage returns when the book has no cover file.
    /// </summary>
    private const string m_dummyBook = "/res/dummy_book-01.png";
    private String m_BookTitle;
    private String m_BookImage;
    private String m_BookFolder;
    private bool m_CanMorphic = false;
	private String m_AutoStickerFrom;

    public List<Page> Pages = new List<Page>();

    public event PropertyChangedEventHandler PropertyChanged;

    public bool IsChecked { get; set; }

    /// <summary>
    /// Upper bound on pages; AddPage stops adding once the book holds 200.
    /// </summary>
    public int MAXPAGES
    {
        get { return 200; }
    }

    /// <summary>
    /// Reads the entry named by the ZIP_BOOK_IDX setting from a packed book zip into a memory
    /// stream, decrypting it with the ZIP_KEY setting. Any failure shows its message in a message
    /// box and still returns the stream, which may then be empty.
    /// </summary>
    public static System.IO.Stream GetIndexFile(string zipfile)
    {
        System.IO.MemoryStream ms = new System.IO.MemoryStream();
        try
        {
            using (Ionic.Zip.ZipFile zip = Ionic.Zip.ZipFile.Read(zipfile))
            {
                Ionic.Zip.ZipEntry ze = zip[lanriNor.Properties.Settings.Default.ZIP_BOOK_IDX];
                ze.ExtractWithPassword(ms, lanriNor.Properties.Settings.Default.ZIP_KEY);
            }
        }
        catch (Exception ex)
        {
            System.Windows.Forms.MessageBox.Show(ex.Message);
        }
        return ms;
    }
    /// <summary>
    /// Packs the book into zipfile with WinZip AES-256 encryption, the ZIP_KEY password and the
    /// title as archive comment. Entries are stored flat at the archive root. Returns zipfile on
    /// success or the ZipException message on failure; other exceptions are not caught here.
    /// </summary>
    public String Pack2Zip(String zipfile)
    {

        using (Ionic.Zip.ZipFile zip = new Ionic.Zip.ZipFile())
        {
            try
            {
                zip.Encryption = Ionic.Zip.EncryptionAlgorithm.WinZipAes256;
                zip.Password = lanriNor.Properties.Settings.Default.ZIP_KEY;
                zip.Comment = BookTitle;

                foreach (Page p in Pages)
                {
                    foreach (Section s in p.Sections)
                    {
                        String voiceFile = s.GetWavFullPath();
                        // Only sections with a voice path and a file size above zero are packed,
                        // so unrecorded sections add no entry.
                        if (!String.IsNullOrEmpty(voiceFile) && s.GetFileSize() > 0)
                        {
                            zip.AddFile(voiceFile, "");
                        }
                    }
                }
                // A book without a cover has only the dummy resource path, so no image is added.
                if (!IsEmptyImage)
                    zip.AddFile(this.BookImage, "");

                // The index XML is written into the book folder under the ZIP_BOOK_IDX name, which
                // is the name GetIndexFile looks up, and holds this book's single Book element.
                // The writer is closed before the archive is saved, so the file is complete by
                // then.
                String xmlPath = FullPath(lanriNor.Properties.Settings.Default.ZIP_BOOK_IDX);
                XmlWriterSettings settings = new XmlWriterSettings();
                settings.Indent = true;
                settings.OmitXmlDeclaration = false;
                using (XmlWriter xtw = XmlWriter.Create(xmlPath, settings))
                {
                    xtw.WriteStartDocument(true);
                    this.toXML(xtw);
                    xtw.WriteEndDocument();
                    xtw.Close();
                    zip.AddFile(xmlPath, "");
                }

                zip.Save(zipfile);
            }
            catch (Ionic.Zip.ZipException ex)
            {
                return ex.Message;
            }

        }
		
        return zipfile;
    }
    public bool IsPublisher
    {
        get
        {
            return c_IsPublisher;
        }
        set
        {
            // Cus_Logo depends on this flag, so its change is raised too.
            c_IsPublisher = value;
            OnPropertyChanged("IsPublisher");
            OnPropertyChanged("Cus_Logo");
        }
    }
	
	/// <summary>
	/// When set, toXML writes AutoStickerFrom as the AutoStickerNum element; ImportBookXML sets
	/// this flag from that element's presence.
	/// </summary>
	public bool IsAutoStickerNum
    {
        get
        {
            return c_IsAutoSticker;
        }
        set
        {
            c_IsAutoSticker = value;
            OnPropertyChanged("IsAutoStickerNum");
        }
    }

    /// <summary>
    /// Starting sticker number kept as text; its setter raises no change notification.
    /// </summary>
    public String AutoStickerFrom
    {
        get
        {
            return m_AutoStickerFrom;
        }
        set
        {
            m_AutoStickerFrom = value;
        }
    }
    public bool needAutoStickerNumber()
    {
        return false;
    }
    /// <summary>
    /// With no pageNumber, numbers every section of the book in order, starting from
    /// AutoStickerFrom and ignoring startStickerNum, then returns the section count.
    /// AutoStickerFrom must hold a number, because Convert.ToUInt32 throws on empty text. Example:
    /// AutoStickerFrom "100" with pages of 2 and 3 sections gives 100 to 104 and returns 5.
    /// </summary>
    public int AutoStickerNumber(String pageNumber = null, String sectionNumber= null
        , uint startStickerNum=0, bool isPublisher = false)
    {
        
        int totalSticker = 0;
        if (pageNumber == null)
        {
            startStickerNum=Convert.ToUInt32(this.m_AutoStickerFrom);
            foreach (Page p in Pages)
            {
                foreach (Section s in p.Sections)
                {
                    s.StickerNumber = startStickerNum.ToString();
                    startStickerNum++;
                    totalSticker++;
                }
            }
        }
        else
        {
            // pageNumber is 1-based: "3" starts at Pages[2], and every page to the end goes to
            // AutoAssignSticker, whose counts are summed. After the first page, sectionNumber
            // becomes "a", the first letter of SECTION_NAME.SNAME, so each later page gets "a"
            // instead of the caller's section.
            int idx = Convert.ToInt16(pageNumber);
            idx--;
            while (idx < Pages.Count)
            {
                totalSticker += Pages[idx].AutoAssignSticker(startStickerNum, sectionNumber,isPublisher);
                idx++;
                sectionNumber = "a";
            }
        }
		return totalSticker;
    }

    /// <summary>
    /// Counts sections whose sticker equals Stickernum exactly; 0 means the number is unused and
    /// more than 1 means it is assigned more than once.
    /// </summary>
    public int FindSticker(String Stickernum)
	{
		int assigned = 0;
		foreach (Page p in Pages)
		{
			foreach (Section s in p.Sections)
			{
				if (s.StickerNumber == Stickernum)
					assigned++;
			}
		}
		return assigned;
	}
    //--------------Check Book is valid----------
    public int Compare(Book Otherb)
    {
        // Returns 0 when both books match. It checks title, stored cover file name and page count
        // in that order, returning 1 at the first difference. Otherwise it compares pages pairwise
        // and stops at the first page whose Compare is non-zero, returning that value.
        int diff = 0;
        if (Otherb.m_BookTitle != this.m_BookTitle)
            diff++;
        else if (Otherb.m_BookImage != this.m_BookImage)
            diff++;
        else if (Otherb.Pages.Count != Pages.Count)
            diff++;
        else
        {
            for (int k = 0; k < Otherb.Pages.Count && diff == 0; k++)
                diff += (Otherb.Pages[k].Compare(Pages[k]));
        }
        return diff;
    }
    public String[] GetAllSticker()
    {
        List<String> all = new List<string>();
        foreach (Page p in Pages)
        {
            all.AddRange(p.GetAllSticker());
        }
        return all.ToArray();
    }
    public int GetNumberOfWavFile()
    {
        int wavNum = 0;
        foreach (Page p in this.Pages)
        {
            wavNum += p.GetNumberOfWavFile();
        }
        return wavNum;
    }

    /// <summary>
    /// Creation time, set at construction and replaced by ImportBookXML; toXML stores it as ticks,
    /// and LastEditDate falls back to it when there are no pages.
    /// </summary>
    private DateTime m_dtBookCreated = DateTime.Now;
    /// <summary>
    /// Joins c_BasePath, m_BookFolder and filename with backslashes; a null or empty filename gives
    /// the folder itself. Example: base "lib", folder "123" and "cover.png" give
    /// "lib\123\cover.png".
    /// </summary>
    public String FullPath(String filename)
    {
        if (String.IsNullOrEmpty(filename))
            return (c_BasePath + "\\" + m_BookFolder);
        return (c_BasePath + "\\" + m_BookFolder + "\\" + filename);
    }

    public String BookTitle
    {
        get
        {
            return m_BookTitle;
        }
        set
        {
            // Raises BookTitle only when the value actually changes.
            if (value != m_BookTitle)
            {
                m_BookTitle = value;
                OnPropertyChanged("BookTitle");
            }
        }
    }

    public bool CanMorphing
    {
        get
        {
            return this.m_CanMorphic;
        }
        set
        {
            // BookInfo shows the morphing state, so it is refreshed along with CanMorphing.
            if (value != this.m_CanMorphic)
            {
                m_CanMorphic = value;
                OnPropertyChanged("CanMorphing");
                OnPropertyChanged("BookInfo");
            }
        }
    }
    public bool IsEmptyImage
    {
        get
        {
            // Checks the stored file name rather than BookImage, whose getter never returns empty.
            return String.IsNullOrEmpty(m_BookImage);
        }
    }
    public String Cus_Logo
    {
        get
        {
            // Pack URI of a logo in the application's resources, used only for publisher books.
            if (c_IsPublisher)
            {
                return "/lanriNor;component/customer/cs_short_logo.png";
            }
            return null;
        }
    }
    public String BookImage
    {
        get
        {
            // Returns the dummy resource path when there is no cover, otherwise the cover's full
            // path in the book folder.
            if (String.IsNullOrEmpty(m_BookImage))
                return m_dummyBook;
            return FullPath(m_BookImage);
        }
        set
        {
            // The old cover file is deleted first, so assigning null, empty text or a path that
            // does not exist removes the current cover and leaves m_BookImage empty.
            if (!String.IsNullOrEmpty(m_BookImage))
                System.IO.File.Delete(FullPath(m_BookImage));
            if (!String.IsNullOrEmpty(value) && System.IO.File.Exists(value))
            {
                // The source is resized to 182 by 268 and saved into the book folder under its own
                // file name, and only that name is kept. If resizing or saving throws, the name is
                // cleared; BookImage is raised in every case.
                m_BookImage = System.IO.Path.GetFileName(value);
                try
                {
                    using (System.Drawing.Image im = ImageResize.getResizedImage(value, 182, 268))
                        im.Save(FullPath(m_BookImage));
                }
                catch (Exception)
                {
                    m_BookImage = "";
                }
            }
            else
                m_BookImage = "";
            OnPropertyChanged("BookImage");
        }
    }

    public String BookInfo
    {
        get
        {
            // The resource text stores line breaks and tabs as literal \n and \t, which become
            // real characters before formatting. Arguments 0 to 3 are the page count, total voice
            // length, last edit date and the enabled or disabled text for morphing.
            return String.Format(lanriNor.Properties.Resources.MSG_BOOK_INFO.Replace("\\n","\n").Replace("\\t","\t")
            ,TotalPage, TotalFileLengthToString, LastEditDate, 
            m_CanMorphic ?
            lanriNor.Properties.Resources.TXT_ENABLED : 
            lanriNor.Properties.Resources.TXT_DISABLED);
        }
    }
    public String IsCompletedString
    {
        get
        {
            if (IsCompleted)
                return lanriNor.Properties.Resources.TXT_COMPLETED ;
            return lanriNor.Properties.Resources.TXT_INCOMPLETE;  
        }
        
    }
    public bool IsCompleted
    {
        get
        {
            // Complete only when every page reports complete and there is content. Zero pages
            // fails, and a single page with no sections fails even if that page reports complete;
            // with two or more pages, only each page's own IsCompleted counts.
            foreach(Page p in Pages)
            {
                if(!p.IsCompleted)
                    return false;
            }
            if (Pages.Count == 1)
            {
                if(Pages[0].Sections.Count == 0)
                    return false;
            }
            else if (Pages.Count == 0)
                return false;
            return true;
        }
    }
    /// <summary>
    /// V_Black and V_White are opposites: exactly one of them is Visible, chosen by IsCompleted.
    /// </summary>
    public System.Windows.Visibility V_Black
    {
        get
        {
            if(IsCompleted)
                return System.Windows.Visibility.Visible;
            else
                return System.Windows.Visibility.Collapsed;
        }
    }
    public System.Windows.Visibility V_White
    {
        get
        {
            if (IsCompleted)
                return System.Windows.Visibility.Collapsed;
            else
                return System.Windows.Visibility.Visible;
        }
    }
    private String c_StatusImage;
    /// <summary>
    /// Recomputed from IsCompleted on every read; c_StatusImage only holds the last value returned.
    /// </summary>
    public String StatusImage
    {
        get
        {
            if (!IsCompleted)
                c_StatusImage = "res/mycomputer/status_incomplete.png";
            else
                c_StatusImage = "res/mycomputer/status_complete.png";

            return c_StatusImage;
        }
    }
    #endregion


    #region method
    public int TotalPage
    {
        get
        {
            return Pages.Count();
        }
    }

    public long TotalFileSize
    {
        get
        {
            long size = 0;
            foreach (Page p in Pages)
            {
                size += p.GetAllFileSize();
            }

            return size;
        }
    }
    public long TotalVoiceLength
    {
        get
        {
            long lng = 0;
            foreach (Page p in Pages)
            {
                lng += p.GetAllVoiceLength();
            }
            return lng;
        }
    }
    /// <summary>
    /// Formats TotalVoiceLength, not a file size, through A16Convertor.Time2String.
    /// </summary>
    public String TotalFileLengthToString
    {
        get
        {
            return A16Convertor.Time2String(TotalVoiceLength);
        }
    }

    public String TotalFileSizeToString
    {
        get
        {
            return DiskSize.ToString(TotalFileSize);
        }
    }
    public String LastEditDate
    {
        get
        {
            // Takes the latest GetLatestEditDate over all pages, or the creation time when there
            // are no pages, and formats it as a short date in the current culture.
            DateTime lastdt = DateTime.MinValue;

            if (Pages.Count == 0)
            {
                lastdt = m_dtBookCreated;
            }
            else
            {
                foreach (Page p in Pages)
                {
                    if (p.GetLatestEditDate() > lastdt)
                    {
                        lastdt = p.GetLatestEditDate();
                    }
                }
            }
            return lastdt.ToShortDateString();
        }
    }

    public long GetA180FileSize()
    {
        long sz = 0;
        foreach (Page p in Pages)
        {
            sz += p.GetAllA180FileSize();
        }
        return sz;
    }

    /// <summary>
    /// Writes Title, BookImage as the bare file name, BookFolder, Morphing yes or no, CreatedDate
    /// as ticks, AutoStickerNum only when auto numbering is on, Publisher, and then each page.
    /// ImportBookXML reads these in exactly this order, so the two must stay in step.
    /// </summary>
    public int toXML(XmlWriter xtw)
    {
        xtw.WriteStartElement("Book");
        xtw.WriteElementString("Title", this.BookTitle);
        xtw.WriteElementString("BookImage", this.m_BookImage);
        xtw.WriteElementString("BookFolder", this.m_BookFolder);
        xtw.WriteElementString("Morphing", (m_CanMorphic) ? "yes" : "no");
        xtw.WriteElementString("CreatedDate", m_dtBookCreated.Ticks.ToString());
        if(c_IsAutoSticker)
            xtw.WriteElementString("AutoStickerNum",m_AutoStickerFrom);
        xtw.WriteElementString("Publisher", (c_IsPublisher) ? "yes" : "no"); 
        foreach (Page p in Pages)
        {
            p.toXML(xtw);
        }

        xtw.WriteEndElement();
        return 0;
    }
    //Book definition
    public int ImportBookXML(XmlTextReader xtr)
    {
        // Title, BookImage and BookFolder must come first and in order. The later fields are
        // optional and fall back to off, now or empty when missing, so files without them still
        // load. Fields are set directly, so no change notifications are raised.
        Pages.Clear();
        try
        {
            xtr.ReadStartElement("Book");
            m_BookTitle = xtr.ReadElementString("Title");
            m_BookImage = xtr.ReadElementString("BookImage");
            m_BookFolder = xtr.ReadElementString("BookFolder");
            if (xtr.IsStartElement("Morphing"))
            {
                m_CanMorphic = xtr.ReadElementString("Morphing") == "yes";
            }
            else
            {
                m_CanMorphic = false;
            }
            if (xtr.IsStartElement("CreatedDate"))
            {
                String dtTicks = xtr.ReadElementString("CreatedDate");
                m_dtBookCreated = new DateTime(Convert.ToInt64(dtTicks));
            }
            else
            {
                m_dtBookCreated = DateTime.Now;
            }

            // The presence of AutoStickerNum, not its value, turns auto numbering on.
            if (xtr.IsStartElement("AutoStickerNum"))
            {
                m_AutoStickerFrom = xtr.ReadElementString("AutoStickerNum");
                c_IsAutoSticker = true;
            }
            else
            {
                m_AutoStickerFrom = String.Empty;
                c_IsAutoSticker = false;
            }
            if (xtr.IsStartElement("Publisher"))
            {
                c_IsPublisher = xtr.ReadElementString("Publisher") == "yes";
            }
            else
            {
                c_IsPublisher = false;
            }

            //create Pages
            if (!String.IsNullOrEmpty(m_BookFolder) &&
                System.IO.Directory.Exists(FullPath(null)))
            {
                // Pages are read only when the book folder exists. A cover name whose file is gone
                // is cleared, so BookImage falls back to the dummy image. Each Page gets the
                // folder path, and the loop stops when ImportPageXML returns 0 or less.
                if (!System.IO.File.Exists(FullPath(m_BookImage)))
                    m_BookImage = "";
                while (true)
                {
                    Page pg = new Page(FullPath(null));
                    if (pg.ImportPageXML(xtr) <= 0)
                        break; //no more page
                    Pages.Add(pg);
                }
            }
            xtr.ReadEndElement();
        }
        catch (Exception ex)
        {
            Console.WriteLine(ex.Message);
            // Any exception, such as a next element that is not Book, is logged to the console and
            // returns 0; fields already read keep their new values. Success returns 1.
            return 0;
        }
        return 1;
    }
    #endregion

    #region PAGE_ADD_REMOVE

    /// <summary>
    /// Needs at least one page; on an empty book the index is -1 and the list throws.
    /// </summary>
    public Page GetLastPage() { return Pages[Pages.Count - 1]; }
    public void AddPage()
    {
        // At MAXPAGES nothing is added, but BookInfo is still raised. The new page is numbered
        // with the new count as text, so a book with 3 pages gets page "4".
        if (Pages.Count() < MAXPAGES)
        {
            Pages.Add(new Page(FullPath(null)));
            Pages[Pages.Count - 1].PageNumber = Pages.Count.ToString();
        }
        OnPropertyChanged("BookInfo");
    }
    public void RemoveAllContent(bool folder = true)
    {
        // Deletes every file directly in the book folder, then the folder itself when folder is
        // true. Directory.Delete here is not recursive, so any subfolder left inside makes it
        // fail.
        foreach (String fn in System.IO.Directory.GetFiles(FullPath(null)))
        {
            System.IO.File.Delete(fn);
        }
        if (folder)
            if (System.IO.Directory.Exists(FullPath(null)))
                System.IO.Directory.Delete(FullPath(null));
    }
    public void RemoveLastPage()
    {
        // Drops only the list entry and leaves the page's files on disk; an empty book is left
        // unchanged.
        if (Pages.Count > 0)
        {
            Pages.RemoveAt(Pages.Count - 1);
        }
        OnPropertyChanged("BookInfo");

    }

    #endregion
    /// <summary>
    /// Leaves c_BasePath and m_BookFolder null.
    /// </summary>
    public Book()
    {

    }
    public Book(String basePath, String BookFolder = null, bool bRandom = true)
    {
        this.c_BasePath = basePath;
        // A given folder name is used as is, and no directory is created. Without one, bRandom
        // tries random non-negative numbers as names until one does not exist yet and creates that
        // directory. With bRandom false the folder stays null until ImportBookXML reads it.
        if (String.IsNullOrEmpty(BookFolder))
        {
            if (bRandom)
            {
                Random rnd = new Random();
                do
                {
                    this.m_BookFolder = rnd.Next().ToString();
                }
                while (System.IO.Directory.Exists(FullPath(null)));
                System.IO.Directory.CreateDirectory(FullPath(null));
            }
        }
        else
        {
            this.m_BookFolder = BookFolder;
        }
    }
    protected void OnPropertyChanged(string name)
    {
        // Copies the handler to a local first, so a listener removed between the check and the
        // call cannot cause a call on null.
        PropertyChangedEventHandler handler = PropertyChanged;
        if (handler != null)
        {
            handler(this, new PropertyChangedEventArgs(name));
        }
    }
    private bool c_IsPublisher = false;
	private bool c_IsAutoSticker = false;
    private String c_BasePath;
    public Book Duplicate()
    {
        // MemberwiseClone copies every field, including folder name, base path and event
        // subscribers, so both books use the same folder on disk. Only Pages is replaced, with a
        // new list of duplicated pages.
        Book newBook = (Book)this.MemberwiseClone();
        newBook.Pages = new List<Page>();
        foreach (Page p in this.Pages)
        {
            newBook.Pages.Add(p.Duplicate());
        }
        return newBook;
    }
}
#endregion
}
