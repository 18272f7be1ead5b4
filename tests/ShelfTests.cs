/*
 * Builds books on a BookShelf rooted in a temporary folder and checks several operations on them.
 * Books are saved with Save2XML and read back with OpenXML into a second shelf that has the same
 * m_Path, and the tests also cover removal, zip packing, PDF path bytes, the section limit and the
 * static StickerNumber register. The sticker tests set the static bounds and Import a list first,
 * and they rely on the assembly-level setting that turns off parallel tests.
 */
using System;
using System.IO;
using Xunit;

namespace lanriNor.Tests
{
    /// <summary>
    /// The shelf job: books with pages and sections, saved and read back, removed, and the sticker
    /// rules they rest on.
    /// </summary>
    public class ShelfTests : IDisposable
    {
        private readonly TestFiles m_Files = new TestFiles();

        public void Dispose()
        {
            m_Files.Dispose();
        }

        /// <summary>
        /// A book as WinBook makes it: pages, sections with an imported WAV and a sticker number.
        /// </summary>
        private Book MakeBook(BookShelf bs, string title, string sticker)
        {
            // Add returns the new book's index in Books.
            Book book = bs.Books[bs.Add(title, null)];
            book.AddPage();
            book.AddPage();
            // The sections go on the second page, which is numbered "2" when read back.
            Page p = book.Pages[1];
            p.Add();
            p.Add();
            p.Sections[0].SetWavFile(m_Files.Wav(title + ".wav", 2), true);
            p.Sections[0].SetVoiceLength = -1;
            // Only section "a" gets a sticker and a voice, so section "b" stays empty.
            p.Sections[0].StickerNumber = sticker;
            return book;
        }

        [Fact]
        public void SavedShelfReadsBackWithSameBooks()
        {
            BookShelf bs = new BookShelf();
            // Book folders are made under m_Path, so it is set before any book is added; the
            // reading shelf gets the same path so it finds the voice files.
            bs.m_Path = m_Files.Path2("shelf");
            Book book = MakeBook(bs, "Animals", "100010");
            book.CanMorphing = true;
            string xml = m_Files.Path2("mybookself.xml");
            bs.Save2XML(xml);

            BookShelf read = new BookShelf();
            read.m_Path = bs.m_Path;
            // OpenXML returns the number of books it read.
            Assert.Equal(1, read.OpenXML(xml));

            // A lower-case title finds "Animals", so Find ignores case.
            Book again = read.Find("animals");
            Assert.NotNull(again);
            Assert.True(again.CanMorphing);
            Assert.Equal(2, again.TotalPage);
            Assert.Equal("2", again.Pages[1].PageNumber);
            Assert.Equal(new[] { "a", "b" }, new[] { again.Pages[1].Sections[0].SectionNumber, again.Pages[1].Sections[1].SectionNumber });
            // Section "b" has no sticker, so the shelf yields one sticker for two sections.
            Assert.Equal(new[] { "100010" }, read.GetAllSticker());
            Assert.Equal(2, again.Pages[1].Sections[0].GetVoiceLength);
            Assert.Equal("00:00:02", again.TotalFileLengthToString);
            // The stored voice is the 16 kHz 16-bit mono WAV: 2 s of 32000 bytes plus its header.
            Assert.InRange(again.TotalFileSize, 64000, 64100);
        }

        [Fact]
        public void ImportedSectionWhoseFileIsGoneIsLeftOut()
        {
            BookShelf bs = new BookShelf();
            bs.m_Path = m_Files.Path2("shelf");
            Book book = MakeBook(bs, "Birds", "100011");
            string xml = m_Files.Path2("mybookself.xml");
            bs.Save2XML(xml);
            // Deleting section "a"'s voice makes OpenXML leave that section out; the remaining
            // section keeps its letter "b" rather than being renumbered.
            File.Delete(book.Pages[1].Sections[0].GetWavFullPath());

            BookShelf read = new BookShelf();
            read.m_Path = bs.m_Path;
            read.OpenXML(xml);
            Assert.Single(read.Books[0].Pages[1].Sections);
            Assert.Equal("b", read.Books[0].Pages[1].Sections[0].SectionNumber);
        }

        [Fact]
        public void RemoveDeletesTheBookFolder()
        {
            BookShelf bs = new BookShelf();
            bs.m_Path = m_Files.Path2("shelf");
            Book book = MakeBook(bs, "Fish", "100012");
            // Passing null gives the book's own folder, which MakeBook has already created.
            string folder = book.FullPath(null);
            Assert.True(Directory.Exists(folder));

            Assert.Equal(0, bs.Remove(0));
            Assert.False(Directory.Exists(folder));
            Assert.Null(bs.Find("Fish"));
        }

        [Fact]
        public void BookWithoutCoverPacksWithItsIndex()
        {
            BookShelf bs = new BookShelf();
            bs.m_Path = m_Files.Path2("shelf");
            Book book = MakeBook(bs, "Cats", "100013");
            // No cover was set, so the image is empty and the zip below has only the voice and the
            // index.
            Assert.True(book.IsEmptyImage);
            string zipfile = m_Files.Path2("cats.zip");

            // Pack2Zip returns the path it wrote, and the index is the last entry.
            Assert.Equal(zipfile, book.Pack2Zip(zipfile));
            using (Ionic.Zip.ZipFile zip = Ionic.Zip.ZipFile.Read(zipfile))
            {
                // The voice and the index, and no cover.
                Assert.Equal("Cats", zip.Comment);
                Assert.Equal(2, zip.Count);
                Assert.EndsWith(Properties.Settings.Default.ZIP_BOOK_IDX, System.Linq.Enumerable.Last(zip.EntryFileNames));
            }
        }

        [Fact]
        public void PdfArgumentsKeepNonLatinPaths()
        {
            // The WinBook cover from a PDF hands its paths to Ghostscript through these bytes.
            string path = "C:\\絵本\\表紙.pdf";
            // The bytes end with a terminating zero, and all the bytes before it decode back to
            // the same path.
            byte[] bytes = PDF2Image.StringToUtf8(path);
            Assert.Equal(0, bytes[bytes.Length - 1]);
            Assert.Equal(path, System.Text.Encoding.UTF8.GetString(bytes, 0, bytes.Length - 1));
        }

        [Fact]
        public void PageStopsAtTwentySixSections()
        {
            Page p = new Page(m_Files.Folder);
            for (int i = 0; i < Page.MAXSECTION; i++)
            {
                p.Add();
            }
            Assert.Equal("z", p.GetLastSection().SectionNumber);
            // Sections are lettered "a" to "z", so the last of MAXSECTION adds is "z"; a further
            // Add makes nothing and returns MAXSECTION.
            Assert.Equal(Page.MAXSECTION, p.Add());
        }

        [Fact]
        public void StickerAddRefusesOutOfRangeAndDuplicates()
        {
            StickerNumber.Min = 100000;
            StickerNumber.Max = 799999;
            StickerNumber.Publisher_Min = 100000;
            StickerNumber.Publisher_Max = 999999;
            StickerNumber.Import(new string[] { "100001" });

            // Max is 799999, so 800000 is refused, and the message is formatted with Min and Max.
            Assert.False(StickerNumber.Add(800000, false));
            Assert.Equal((int)Caller.STICKER_ERR_NUM.ERR_OUTOFRANGE, StickerNumber.GetErrorNum());
            Assert.Equal(String.Format(Properties.Resources.ERR_OUTOFRANGE, 100000, 799999), StickerNumber.GetError());
            // With the flag the same number passes, because the publisher range reaches 999999.
            Assert.True(StickerNumber.Add(800000, true));
            // 100001 was imported above, so it is refused as a duplicate.
            Assert.False(StickerNumber.Add(100001, false));
            Assert.Equal(Properties.Resources.ERR_DUP_STICKER, StickerNumber.GetError());
            Assert.True(StickerNumber.Add(100002, false));
            Assert.Equal(Properties.Resources.ERR_NO_ERROR, StickerNumber.GetError());
        }

        [Fact]
        public void AutoStickerNumbersFollowTheStartAndSkipTakenOnes()
        {
            Book book = new Book(m_Files.Folder, "auto", false);
            book.AddPage();
            book.AddPage();
            book.Pages[0].Add();
            book.Pages[0].Add();
            book.Pages[1].Add();
            book.AutoStickerFrom = "100100";
            // Numbering walks the pages in order and then the sections in order: page 1 "a" and
            // "b", then page 2 "a", which gets 100100, 100101 and 100102; the result is the count
            // filled.
            Assert.Equal(3, book.AutoStickerNumber());
            Assert.Equal(new[] { "100100", "100101", "100102" }, book.GetAllSticker());

            // From a page and section, only empty sections are filled and taken numbers skipped.
            StickerNumber.Min = 100000;
            StickerNumber.Max = 799999;
            StickerNumber.Import(new string[] { "200001" });
            book.Pages[0].Sections[1].StickerNumber = null;
            book.Pages[1].Sections[0].StickerNumber = null;
            // Page 1 "a" keeps 100100, and 200001 is already in the register, so page 1 "b" gets
            // 200002 and page 2 "a" gets 200003, which makes 2.
            Assert.Equal(2, book.AutoStickerNumber("1", "a", 200001));
            Assert.Equal(new[] { "100100", "200002", "200003" }, book.GetAllSticker());

            // A start beyond the range stops at the first refusal.
            book.Pages[1].Sections[0].StickerNumber = null;
            // 800000 is above Max, so the first section is refused and nothing is filled.
            Assert.Equal(0, book.AutoStickerNumber("2", "a", 799999 + 1));
        }

        [Fact]
        public void StickerFileRoundTrip()
        {
            string file = m_Files.Path2("stickerfile.txt");
            StickerNumber.Import(new string[] { "100001", "100002", "700000" });
            StickerNumber.Save2File(file);
            // Twelve bytes for three numbers means four bytes per number.
            Assert.Equal(12, new FileInfo(file).Length);
            StickerNumber.Import(new string[0]);
            StickerNumber.OpenFile(file);
            Assert.Equal(new uint[] { 100001, 100002, 700000 }, StickerNumber.list.ToArray());
            StickerNumber.OpenFile(m_Files.Path2("missing.txt"));
            // Opening a missing file still leaves the list empty instead of keeping the three
            // numbers.
            Assert.Empty(StickerNumber.list);
        }
    }
}
