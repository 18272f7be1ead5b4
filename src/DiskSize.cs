using System;

namespace lanriNor
{
    public class DiskSize
    {
        /// <summary>
        /// Units step by 1024 with two decimals: 1536 gives "1.50KB", 3145728 gives "3.00MB" and
        /// 1024 stays "1024B".
        /// </summary>
        public static String ToString(long bytes)
        {
            if (bytes > 1024)
            {
                double kbsz = bytes / 1024.0;
                if (kbsz > 1024)
                {
                    kbsz /= 1024;
                    return String.Format("{0}MB", kbsz.ToString("F02"));
                }
                return String.Format("{0}KB", kbsz.ToString("F02"));
            }
            return String.Format("{0}B", bytes);
        }
    }
}
