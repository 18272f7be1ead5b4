/*
 * Scans a drive's folders for .a18 files and sorts each one into a record group or a book group by
 * its last-write date and the six-digit number that begins its name, keeping a file list and a
 * byte total per group. UsbPen also reads and sets the drive's volume label. FEPPlayList maps
 * sticker keys to book titles in a Hashtable, loaded from and saved to a text file of key|title
 * lines. Scanning resets all of UsbPen's lists and totals on each call, so the size properties
 * reflect only the most recent scan.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections;
using System.IO;
using System.Windows.Forms;
using iTuner;

namespace lanriNor
{
    public class UsbPen
    {
        private UsbDisk m_uDisk;
        /// <summary>
        /// Byte totals for the book and record groups, added to by Scanning.
        /// </summary>
        private ulong m_BookA16Size = 0, m_RecordA16Size = 0;
        public UInt64 AllRecordSize { get { return m_RecordA16Size; } }
        public UInt64 AllBookSize { get { return m_BookA16Size; } }
        /// <summary>
        /// The fixed date is rendered in the current culture's short date format, the same format
        /// used for file dates, so Scanning matches on the calendar day alone and ignores the time.
        /// </summary>
        private String fixRecordDate = new DateTime(2004, 8, 23, 16, 54, 0).ToShortDateString();
        private List<String> m_BookA16file = new List<string>();
        private List<String> m_RecordA16file = new List<string>();
        public UsbPen(UsbDisk uDisk)
        {
            m_uDisk = uDisk;
        }

        public void SetLabel(String sName)
        {
            DriveInfo di = new DriveInfo(m_uDisk.Name);
            di.VolumeLabel = sName;
        }

        public String GetLabel()
        {
            DriveInfo di = new DriveInfo(m_uDisk.Name);
            return di.VolumeLabel;
        }

        /// <summary>
        /// Clears the caller's list, then fills it with one A16Record per record file; returns 0 if
        /// the drive root is missing.
        /// </summary>
        public Int64 Scanning(List<A16Record> a16Rec)
        {
            a16Rec.Clear(); m_BookA16file.Clear(); m_RecordA16file.Clear();
            m_BookA16Size = 0; m_RecordA16Size = 0;
            Int64 ret = 0;
            String sPath = m_uDisk.Name + "\\";
            if (!Directory.Exists(sPath))
                return ret;

            String[] files = Directory.GetFiles(sPath, "*.a18", SearchOption.AllDirectories);
            foreach (String file in files)
            {
                try//錄音檔
                {
                    FileInfo fi = new FileInfo(file);
                    if (fi.LastWriteTime.ToShortDateString().CompareTo(fixRecordDate) == 0)
                    {
                        // For a name such as "000123.a18" this gives 123; a name shorter than six
                        // characters or not numeric throws, and the catch drops that file from
                        // every list and total.
                        Int64 stickerNum = Convert.ToInt32(fi.Name.Substring(0, 6));
                        // Bounds are inclusive: the teacher build keeps numbers from PC_5100_MIN
                        // to PC_5110_MAX as records, the other build from PC_5100_MIN to
                        // PC_5100_MAX; anything outside counts as a book.
                        if (App.IsTeacherVersion)
                        {
                            if (!(stickerNum <= Properties.Settings.Default.PC_5110_MAX && stickerNum >= Properties.Settings.Default.PC_5100_MIN))
                            {
                                m_BookA16file.Add(file);
                                m_BookA16Size += (UInt64)fi.Length;
                                continue;
                            }
                        }
                        else
                        {
                            if (stickerNum > Properties.Settings.Default.PC_5100_MAX || stickerNum < Properties.Settings.Default.PC_5100_MIN)
                            {
                                m_BookA16file.Add(file);
                                m_BookA16Size += (UInt64)fi.Length;
                                continue;
                            }
                        }
                        // A16Record is built before the lists are updated, so if its constructor
                        // throws, the file is counted nowhere.
                        a16Rec.Add(new A16Record(file));
                        m_RecordA16file.Add(file);
                        m_RecordA16Size += (UInt64)fi.Length;
                    }
                    else//A18或其他時間戳
                    {
                        m_BookA16file.Add(file);
                        m_BookA16Size += (UInt64)fi.Length;
                    }
                }
                catch (Exception)
                {
                }
            }

            // The count covers every .a18 file found, including those skipped by the catch.
            return files.Length;
        }
    }

    public class FEPPlayList
    {
        public Hashtable ht = new Hashtable();

        /// <summary>
        /// Returns null when the sticker is not a key.
        /// </summary>
        public string FindBook(String sticker)
        {
            if (ht.ContainsKey(sticker))
                return ht[sticker].ToString();

            return null;
        }

        /// <summary>
        /// Checks every entry with a culture-sensitive string compare; results come in Hashtable
        /// enumeration order.
        /// </summary>
        public String[] FindStickers(string bookTitle)
        {
            List<String> sticker = new List<string>();
            foreach (DictionaryEntry de in ht)
                if (bookTitle.CompareTo(de.Value.ToString()) == 0)
                    sticker.Add(de.Key.ToString());

            return sticker.ToArray();
        }

        ///<summary>
        ///search FEPPlayList.PKG
        ///<param name="file">ex:E:\\FEPPlayList.PKG </param>
        ///</summary>
        public static FEPPlayList ReadFrom(String sFile)
        {
            FEPPlayList fpl = new FEPPlayList();
            using (StreamReader sr = new StreamReader(sFile))
            {
                while (!sr.EndOfStream)
                {
                    string[] splitword = sr.ReadLine().Split(new char[] { '|' }, 2, StringSplitOptions.RemoveEmptyEntries);
                    // The split limit of 2 keeps any later '|' inside the title; a repeated
                    // sticker key makes Add throw. A blank line or one without a '|' is skipped.
                    if (splitword.Length == 2)
                        fpl.ht.Add(splitword[0], splitword[1]);
                }
            }
            return fpl;
        }

        /// <summary>
        /// Overwrites the file, writing lines in Hashtable enumeration order; a write error
        /// propagates instead of returning false.
        /// </summary>
        public Boolean SaveTo(String sFile)
        {
            Boolean bRet = false;
            using (StreamWriter sr = new StreamWriter(sFile))
            {
                foreach (DictionaryEntry de in ht)
                {
                    String s = String.Format("{0}|{1}", de.Key, de.Value);
                    sr.WriteLine(s);
                }

                sr.Flush();
                bRet = true;
            }

            return bRet;
        }
    }
}
