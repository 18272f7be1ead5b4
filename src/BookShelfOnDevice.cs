/*
 * Models the books found on a device from its playlist XML. BookShelfOnDevice keeps BookOnDevice
 * entries, each listing A16Info records with name, size, page and section. ReadFromPlaylist parses
 * LANRINOR/BOOK/FILE elements and merges them into a new or given shelf, matching books by exact
 * title through CreateBook and files by name through AddA16File. WriteToPlaylist writes the same
 * layout back, for teacher books only or for the other books only. DeleteBook removes a book's
 * files from a drive and then its entry.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.XPath;
using System.Windows.Media.Animation;

namespace lanriNor
{
public class SECTION_NAME
{
    public const String SNAME = "abcdefghijklmnopqrstuvwxyz-";
}

public class BookShelfOnDevice
{
    public List<BookOnDevice> BooksOnDevice = new List<BookOnDevice>();
    /// <summary>
    /// BookSelected is nullable, so only true counts; null and false are both left out.
    /// </summary>
    public List<BookOnDevice> GetSelectedItems()
    {
        List<BookOnDevice> Selbooks = new List<BookOnDevice>();
        foreach (BookOnDevice bk in BooksOnDevice)
        {
            if (bk.BookSelected == true)
            {
                Selbooks.Add(bk);
            }
        }
        return Selbooks;
    }
    /// <summary>
    /// Returns false when the title is unknown. Each file is deleted at drive plus
    /// A16Convertor.FullPath of its name. If a deletion throws, the rest are skipped, files already
    /// deleted stay gone and the book stays in the list.
    /// </summary>
    public bool DeleteBook(string sBookTitle, string drive)
    {
        bool ret = false;
        BookOnDevice BkOd = FindBook(sBookTitle);
        if (BkOd == null)
        {
            return ret;
        }
        try
        {
            foreach (A16Info fi in BkOd.A16Files)
            {
                string FilePath = A16Convertor.FullPath(fi.Name);
                File.Delete(drive + FilePath);
            }
            BooksOnDevice.Remove(BkOd);
            ret = true;
        }
        catch
        {

        }
        return ret;
    }
    /// <summary>
    /// Returns the title of the first book flagged IsTeacher, or null.
    /// </summary>
    public string FindPublisherBook()
    {
        foreach (BookOnDevice bk in BooksOnDevice)
            if (bk.IsTeacher)
                return bk.BookTitle;
        return null;
    }
    public bool IsExistBook(string sBookTitle)
    {
        // Titles must match exactly, case included, unlike BookShelf.Find.
        foreach (BookOnDevice Bod in BooksOnDevice)
        {
            if (Bod.BookTitle.CompareTo(sBookTitle) == 0)
            {
                return true;
            }
        }
        return false;
    }
    /// <summary>
    /// Returns the first book that has a file whose name contains sticker as a substring, so "12"
    /// also matches a name containing "112".
    /// </summary>
    public string GetBookTitle(string sticker)
    {
        foreach (BookOnDevice bk in BooksOnDevice)
            if(bk.IsExisted(sticker))
                return bk.BookTitle;
        return null;
    }
    public string GetBookTitle(string[] stickers)
    {
        // Stickers are tried in array order, and the first that maps to a book decides; null when
        // none does.
        foreach (string s in stickers)
        {
            string t = GetBookTitle(s);
            if (!String.IsNullOrEmpty(t))
                return t;
        }
        return null;
    }
    public BookOnDevice FindBook(string sBookTitle)
    {
        foreach (BookOnDevice Bod in BooksOnDevice)
        {
            if (Bod.BookTitle.CompareTo(sBookTitle) == 0)
            {
                return Bod;
            }
        }
        return null;
    }
    /// <summary>
    /// Get-or-create: an existing book with the same title is returned unchanged, otherwise a new
    /// one is appended. ReadFromPlaylist relies on this to merge into an existing shelf.
    /// </summary>
    public BookOnDevice CreateBook(string sBookTitle)
    {
        foreach (BookOnDevice Bod in BooksOnDevice)
        {
            if (Bod.BookTitle.CompareTo(sBookTitle) == 0)
            {
                return Bod;
            }
        }
        BookOnDevice NewBod = new BookOnDevice();
        BooksOnDevice.Add(NewBod);
        NewBod.BookTitle = sBookTitle;
        return NewBod;
    }

    /// <summary>
    /// Writes only books whose IsTeacher equals bTeacher, so teacher and other books go to separate
    /// playlist files. Returns false on any exception.
    /// </summary>
    public bool WriteToPlaylist(string sfile, bool bTeacher = false)
    {
        bool ret = false;
        try
        {
            using (XmlTextWriter xw = new XmlTextWriter(sfile, Encoding.UTF8))
            {
                xw.WriteStartDocument(true);

                xw.WriteStartElement("LANRINOR");
                xw.WriteAttributeString("version", "1.1");
                foreach (BookOnDevice bk in BooksOnDevice)
                {
                    if (bk.IsTeacher != bTeacher)
                        continue;
                    xw.WriteStartElement("BOOK");
                    xw.WriteAttributeString("title", bk.BookTitle);
                    xw.WriteAttributeString("totalsize", bk.TotalFileSize.ToString());
                    xw.WriteAttributeString("image", bk.BookImage);
                    xw.WriteAttributeString("teacher", bk.IsTeacher ? "y" : "n");
                    foreach (A16Info fi in bk.A16Files)
                    {
                        xw.WriteStartElement("FILE");
                        xw.WriteAttributeString("name", fi.Name);
                        xw.WriteAttributeString("size", fi.Size.ToString());
                        xw.WriteAttributeString("section", fi.Section);
                        xw.WriteAttributeString("page", fi.Page);
                        xw.WriteEndElement();
                    }
                    xw.WriteEndElement();
                }
                xw.WriteEndElement();
                xw.WriteEndDocument();
                xw.Close();
                ret = true;
            }
        }
        catch (Exception)
        {
        }
        return ret;
    }

    /// <summary>
    /// Merges into bsOld when given, otherwise into a new shelf. A FILE missing any of its four
    /// attributes throws inside the loop; the exception is swallowed, reading stops there, and
    /// whatever was read so far is returned.
    /// </summary>
    static public BookShelfOnDevice ReadFromPlaylist(string sfile, BookShelfOnDevice bsOld = null)
    {
        BookShelfOnDevice bs = (bsOld != null? bsOld: new BookShelfOnDevice()) ;
        try
        {
            XPathDocument doc = new XPathDocument(sfile);
            XPathNavigator nav = doc.CreateNavigator();
            string sPath = "/LANRINOR/BOOK";
            foreach (XPathNavigator book in nav.Select(sPath))
            {

                BookOnDevice bk =bs.CreateBook(book.SelectSingleNode("@title").ToString());

                XPathNavigator xpn = book.SelectSingleNode("@image");
                if (xpn != null)
                    bk.BookImage = xpn.Value;

                xpn = book.SelectSingleNode("@teacher");
                // Any teacher value containing "y" counts as true; a missing attribute resets the
                // flag to false.
                if (xpn != null)
                    bk.IsTeacher = (xpn.ToString().Contains("y"));
                else
                    bk.IsTeacher = false;

                foreach (XPathNavigator file in book.Select("FILE"))
                {
                    XPathNavigator xpnFn = file.SelectSingleNode("@name");
                    XPathNavigator xpnSize = file.SelectSingleNode("@size");
                    XPathNavigator xpnPage = file.SelectSingleNode("@page");
                    XPathNavigator xpnSection = file.SelectSingleNode("@section");


                    bk.AddA16File(xpnFn.Value, xpnSize.ValueAsLong, xpnPage.Value, xpnSection.Value);
                }
            }
        }
        catch
        {

        }
        return bs;
    }
}
/// <summary>
/// One file of a device book; Size feeds both TotalFileSize and, through A16Convertor.Size2length,
/// the play length.
/// </summary>
public class A16Info
{
    public String Name;
    public long Size;
    public String Page;
    public String Section;
}

public class BookOnDevice : INotifyPropertyChanged
{
    private bool? m_BookSelected = false;
    public List<A16Info> A16Files = new List<A16Info>();
    public event PropertyChangedEventHandler PropertyChanged;

    public bool? BookSelected
    {
        get { return m_BookSelected; }
        set
        {
            m_BookSelected = value;
            OnPropertyChanged("BookSelected");
        }
    }

    public string BookTitle { get; set; }
    /// <summary>
    /// Teacher books are shown with a "(CS) " prefix.
    /// </summary>
    public string BookTitleOnDevice
    {
        get
        {
            if (this.IsTeacher)
                return "(CS) " + this.BookTitle;
            return this.BookTitle;
        }
    }
    public bool CanSee
    {
        get
        {
            // The teacher version of the app sees every book; others see only non-teacher books.
            if (App.IsTeacherVersion)
                return true;
            return !this.IsTeacher;
        }
    }
    protected void OnPropertyChanged(string name)
    {
        PropertyChangedEventHandler handler = PropertyChanged;
        if (handler != null)
        {
            handler(this, new PropertyChangedEventArgs(name));
        }
    }
    public String BookImage { get; set; }
    public bool IsTeacher { get; set; }

    public long TotalFileSize
    {
        get
        {
            long size = 0;
            foreach (A16Info fi in A16Files)
            {
                size += fi.Size;
            }

            return size;
        }
    }
    public String TotalFileSizeToString
    {
        get
        {
            return DiskSize.ToString(TotalFileSize);
        }
    }

    public String TotalFileLengthToString
    {
        get
        {
            long tms = 0;
            foreach (A16Info fi in A16Files)
            {
                tms +=  A16Convertor.Size2length(fi.Size);
            }
            return A16Convertor.Time2String(tms);
        }
    }
    //PlaylistFile function
    public bool IsExisted(string FilePath)
    {
        // Substring test on file names, the same test GetBookTitle relies on.
        foreach (A16Info Fi in A16Files)
        {
            if (Fi.Name.Contains(FilePath))
                return true;
        }
        return false;
    }
    public bool AddA16File(string FilePath, long FileSize, String strPage, String strSec)
    {
        // A record whose name contains FilePath is updated in place, keeping its own name, and
        // false is returned; otherwise a new record is appended and true is returned. Example:
        // with "ab12" stored, adding "b1" updates that record.
        foreach (A16Info Fi in A16Files)
        {
            if (Fi.Name.Contains(FilePath))
            {
                Fi.Size = FileSize;
                Fi.Page = strPage;
                Fi.Section = strSec;
                return false;
            }
        }
        A16Files.Add(new A16Info(){
            Name = FilePath,
            Size = FileSize,
            Page = strPage,
            Section = strSec,
        });
        return true;

    }
}
}
