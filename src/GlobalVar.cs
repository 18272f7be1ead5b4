using System;
using System.IO;

namespace lanriNor
{
    /// <summary>
    /// Program-wide addresses, file names and the stored login of "remember me".
    /// </summary>
    public static class GlobalVar
    {
        #region Server and web addresses
        public const string SERVER_URL = "https://lanrinor.example/service";
        /// <summary>
        /// A second server address; empty means unused.
        /// </summary>
        public const string SERVER_URL1 = "";
        public const string DEV_URL = "https://lanrinor.example/dev/service";
        public const string USERINFO_URL = "https://lanrinor.example/userinfo";
        public const string ADV_URL = "https://lanrinor.example/adv";
        public const bool ADV_ENABLE = false;
        public const string Twitter_URL = "https://lanrinor.example/twitter";
        public const string FaceBook_URL = "https://lanrinor.example/facebook";
        public const string Syvanix_URL = "https://lanrinor.example/";
        public const string GhostScript_URL = "https://www.ghostscript.com/releases/gsdnld.html";
        public const string IE_EXE = "iexplore.exe";
        #endregion

        #region Pen and program files
        /// <summary>
        /// Playlists at the pen's root, joined to a drive name such as "E:".
        /// </summary>
        public const string PLAYLIST = "\\playlist.xml";
        public const string CS_PLAYLIST = "\\cs_playlist.xml";
        /// <summary>
        /// FAT volume label, at most 11 characters.
        /// </summary>
        public const string DefaultVolumeName = "JALDETIA";
        /// <summary>
        /// Bytes a second copied from the pen, for the estimated time of an import.
        /// </summary>
        public const long DEVICE_BITRATEPERSEC = 1024 * 1024;
        public const string HASHPWD = "lanriNor.reg";
        /// <summary>
        /// A recording stays WAV until it is sent to the pen.
        /// </summary>
        public const bool IsRecordInA180 = false;

        public static string AppFolder
        {
            get { return AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\', '/'); }
        }
        public static string HelpZipFile
        {
            get { return AppFolder + "\\help.zip"; }
        }
        public const string HelpIndexFile = "index.html";
        #endregion

        #region Remember me
        private static string c_UserDataFile = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\LanriNor\\userdata.txt";

        public static string Username { get; private set; }
        public static string Password { get; private set; }

        /// <summary>
        /// Loads the stored login; without one both stay empty.
        /// </summary>
        public static void OpenUserData()
        {
            Username = "";
            Password = "";
            try
            {
                if (File.Exists(c_UserDataFile))
                {
                    string[] lines = File.ReadAllLines(c_UserDataFile);
                    if (lines.Length > 1)
                    {
                        Username = lines[0];
                        Password = lines[1];
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Stores the login when remember is true, otherwise clears the stored one.
        /// </summary>
        public static void SetUserData(string user, string password, bool remember)
        {
            try
            {
                if (remember)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(c_UserDataFile));
                    File.WriteAllLines(c_UserDataFile, new string[] { user, password });
                    Username = user;
                    Password = password;
                }
                else
                {
                    if (File.Exists(c_UserDataFile))
                    {
                        File.Delete(c_UserDataFile);
                    }
                    Username = "";
                    Password = "";
                }
            }
            catch
            {
            }
        }
        #endregion
    }
}
