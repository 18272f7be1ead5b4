/*
 * Holds a book's file name, checksum, size, date, title and picture file; Export2Json returns null
 * and ImportFromJson returns false without using these fields.
 */
using System;

namespace lanriNor.dropbox
{
    internal class bookindex
    {
        private String m_Filename;
        private String m_Checksum;
        private long m_Filesize;
        private DateTime m_Filedate;
        private String m_Bookname;
        private String m_PictureFile;

        public bookindex()
        {
        }

        public String Export2Json()
        {
            return null;
        }

        public Boolean ImportFromJson(String jfile)
        {
            return false;
        }
    }
}
