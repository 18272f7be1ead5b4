using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace lanriNor
{
    public class misc
    {
        /// <summary>
        /// The file's length in bytes, 0 when there is none.
        /// </summary>
        public static long GetFileLength(string path)
        {
            FileInfo fi = new FileInfo(path);
            return fi.Exists ? fi.Length : 0;
        }
    }

    public class hardware
    {
        /// <summary>
        /// An ID of this machine for the licence checksum.
        /// </summary>
        public String GetID()
        {
            byte[] hash = MD5.HashData(Encoding.UTF8.GetBytes(Environment.MachineName + "|" + Environment.ProcessorCount));
            return Convert.ToHexString(hash);
        }
    }
}
