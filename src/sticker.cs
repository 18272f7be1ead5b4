/*
 * Keeps sticker numbers in static state. StickerNumber holds one list of UInt32 values, inclusive
 * ranges for normal and publisher stickers, and the last error code. Add and IsValid set that
 * code, and GetError turns it into a resource message. The list can be saved to or loaded from a
 * file of raw 4-byte values, or replaced from strings. abTooltips stores a name, a description and
 * an optional URL. DoubleRangeRule is a WPF validation rule for numeric text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Controls;
using System.Windows;
using System.Windows.Documents;

namespace lanriNor
{
    public class abTooltips
    {
        public string Name { get; internal set; }
        public string Desc { get; internal set; }
        public string URL { get; internal set; }
        public abTooltips(string sName, string sDesc, string sUrl = null)
        {
            Name = sName;
            Desc = sDesc;
            URL = sUrl;
        }
    }

    public class StickerNumber
    {
        /// <summary>
        /// Min, Max and the publisher bounds start at 0, so until they are set only sticker 0
        /// passes the range checks.
        /// </summary>
        public static List<UInt32> list = new List<UInt32>();
        public static UInt32 Max { get; set; }
        public static UInt32 Min { get; set; }
        public static UInt32 Publisher_Max { get; set; }
        public static UInt32 Publisher_Min { get; set; }

        static int LastError = (int)Caller.STICKER_ERR_NUM.ERR_NO_ERROR; // no error
        public static int GetErrorNum()
        {
            return LastError;
        }

        /// <summary>
        /// A negative argument, which is the default, only reads the stored code; a non-negative
        /// one replaces it first. Publisher errors reuse the ERR_OUTOFRANGE text with the publisher
        /// bounds, and an unknown code gives an empty string.
        /// </summary>
        public static String GetError(int iErr = -1)
        {
            if (iErr >= 0)
            {
                LastError = iErr;
            }

            switch ((Caller.STICKER_ERR_NUM)LastError)
            {
                case Caller.STICKER_ERR_NUM.ERR_NO_ERROR:
                    return Properties.Resources.ERR_NO_ERROR; // no error

                case Caller.STICKER_ERR_NUM.ERR_OUTOFRANGE:
                    return String.Format(Properties.Resources.ERR_OUTOFRANGE, Min, Max);

                case Caller.STICKER_ERR_NUM.ERR_DUP_STICKER:
                    return Properties.Resources.ERR_DUP_STICKER;

                case Caller.STICKER_ERR_NUM.ERR_PUBLISHER_OUTOFRANGE:
                    return String.Format(Properties.Resources.ERR_OUTOFRANGE, Publisher_Min, Publisher_Max);
                default:
                    return "";
            }

        }

        /// <summary>
        /// Overwrites the file, writing each value as 4 little-endian bytes in list order, the
        /// format OpenFile reads back.
        /// </summary>
        public static void Save2File(String sFilePath)
        {
            using (BinaryWriter writer =
                new BinaryWriter(new FileStream(sFilePath, FileMode.Create, FileAccess.Write)))
            {
                foreach (var itm in list)
                {
                    writer.Write(itm);
                }
                writer.Flush();
            }
        }

        /// <summary>
        /// Replaces the list without any range or duplicate check. A string that Convert.ToUInt32
        /// rejects throws and leaves the list holding only the values before it.
        /// </summary>
        public static void Import(String[] stickerList)
        {
            list.Clear();
            foreach(var s in stickerList)
            {
                list.Add(Convert.ToUInt32(s));
            }
        }

        /// <summary>
        /// A missing file gives an empty list. Values are read until ReadUInt32 throws at the end
        /// of the stream, and leftover bytes are dropped, so a 10-byte file yields 2 values. A new
        /// list object is assigned, so other references to the old list keep its old contents.
        /// </summary>
        public static void OpenFile(String sFilePath)
        {
            if (!File.Exists(sFilePath)) {
                list = new List<UInt32>();
                return;
            }

            using (BinaryReader reader =
                new BinaryReader(new FileStream(sFilePath, FileMode.Open, FileAccess.Read)))
            {
                list = new List<UInt32>();
                try
                {
                    while (true)
                    {
                        UInt32 val = reader.ReadUInt32();
                        list.Add(val);
                    }
                }
                catch
                {
                    return;
                }
            }
        }

        /// <summary>
        /// Checks the inclusive range for the sticker kind, then duplicates, and only then adds;
        /// every outcome sets LastError. With Min 100 and Max 199, Add(150, false) succeeds, a
        /// second Add(150, false) sets ERR_DUP_STICKER, and Add(200, false) sets ERR_OUTOFRANGE.
        /// </summary>
        public static bool Add(uint uiSticker, bool isPublisher)
        {
            if (isPublisher)
            {
                if (uiSticker > Publisher_Max || uiSticker < Publisher_Min)
                {
                    LastError = (int)Caller.STICKER_ERR_NUM.ERR_PUBLISHER_OUTOFRANGE;
                    return false;
                }
            }
            else if (uiSticker > Max || uiSticker < Min)
            {
                LastError = (int)Caller.STICKER_ERR_NUM.ERR_OUTOFRANGE;
                return false;
            }

            //重複
            if (list.Exists(element => { return (element == uiSticker); }))
            {
                LastError = (int)Caller.STICKER_ERR_NUM.ERR_DUP_STICKER;
                return false;
            }

            list.Add(uiSticker);

            LastError = (int)Caller.STICKER_ERR_NUM.ERR_NO_ERROR;
            return true;
        }

        /// <summary>
        /// Runs the same range test as Add without the duplicate check, and leaves the list
        /// unchanged.
        /// </summary>
        public static bool IsValid(uint uiSticker, bool isPublisher = false)
        {
            if (isPublisher)
            {
                if (uiSticker > Publisher_Max || uiSticker < Publisher_Min)
                {
                    LastError = (int)Caller.STICKER_ERR_NUM.ERR_PUBLISHER_OUTOFRANGE;
                    return false;
                }
            }
            else if (uiSticker > Max || uiSticker < Min)
            {
                LastError = (int)Caller.STICKER_ERR_NUM.ERR_OUTOFRANGE;
                return false;
            }

            LastError = (int)Caller.STICKER_ERR_NUM.ERR_NO_ERROR;
            return true;
        }

        /// <summary>
        /// Removes the first equal value if there is one. LastError is not changed.
        /// </summary>
        public static void Remove(uint uiSticker)
        {
            list.Remove(uiSticker);
        }

    }

    public class DoubleRangeRule : System.Windows.Controls.ValidationRule
    {
        public double Min { get; set; }
        public double Max { get; set; }
        public override ValidationResult Validate(Object value, System.Globalization.CultureInfo cultureInfo)
        {

            double num = 0;
            try
            {
                // Empty text leaves num at 0, so it passes only when 0 lies between Min and Max. A
                // null or non-string value, or text that Double.Parse rejects in the current
                // culture, is caught and reported as an illegal-character error.
                if (((string)value).Length > 0)
                    num = Double.Parse((String)value);
            }
            catch (Exception e)
            {
                return new ValidationResult(false, String.Format(Properties.Resources.ERR_ILLEGAL_CHAR, e.Message));
            }

            if ((num < Min) || (num > Max))
            {
                return new ValidationResult(false,
                  String.Format(Properties.Resources.ERR_RANAGE, Min, Max));
            }

            return new ValidationResult(true, null);
        }
    }


}
