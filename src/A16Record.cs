/*
 * Wraps the path of one audio file as a row for a list. The selection flag is the only state that
 * changes and the only property that raises PropertyChanged. The title, display name, length and
 * size are worked out from the path or the file on each read. Length comes from
 * A18Player.GetFileLength, formatted by A16Convertor.Time2String, and size comes from FileInfo
 * through DiskSize.ToString.
 */
using System;
using System.Windows;
using System.IO;
using System.ComponentModel;

namespace lanriNor
{
    public class A16Record : INotifyPropertyChanged
    {
        private string m_a16file;

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// A nullable bool that starts as false; a null value is stored and reported like any other
        /// value.
        /// </summary>
        private bool? m_MyRecordSelected = false;

        public bool? MyRecordSelected
        {
            get { return m_MyRecordSelected; }
            set { m_MyRecordSelected = value; 
                OnPropertyChanged("MyRecordSelected"); 
            }
        }

        public A16Record(string a16file)
        {
            m_a16file = a16file;
        }

        // my record contents  Generated with real 'a16' file
        // A16File Path
        public string FilePath
        {
            get { return m_a16file; }
        }

        // title to be saved on XML
        public string MyRecordTitle
        {
            get {return Path.GetFileNameWithoutExtension(m_a16file); }
        }

        public string MyRecordView
        {
            get
            {
                string filename = Path.GetFileNameWithoutExtension(m_a16file);
                // Drops the last character of the name and adds 'm' back only when that character
                // was 'y'. For example, "song1y" gives "song1m" and "song1x" gives "song1".
                string newfilename = filename.Substring(0, filename.Length-1);

                if (filename[filename.Length - 1] == 'y')
                {
                    newfilename += 'm';
                }

                return newfilename;
            }
        }

        // total length in XX:XX:XX format
        public String MyRecordFileLengthToString
        {
            get
            {
                return A16Convertor.Time2String(A18Player.GetFileLength(m_a16file));
            }
        }

        // file size in meaningful
        public String MyRecordFileSizeToString
        {
            get
            {
                long fsize = 0;

                try
                {
                    FileInfo finfo = new FileInfo(m_a16file);
                    if (finfo.Exists)
                        fsize = finfo.Length;
                }
                catch
                {

                }

                // A missing or unreadable file shows as "0B".
                return DiskSize.ToString(fsize);
            }
        }

        //UI Function
        protected void OnPropertyChanged(string name)
        {
            // The handler is copied to a local first, so the null check and the call see the same
            // delegate even if subscribers change in between.
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(name));
            }
        }
    }

}
