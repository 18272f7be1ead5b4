using System;
using System.Linq;
using System.Threading;
using System.Windows;
using System.IO;
using System.Diagnostics;
using System.Globalization;

namespace lanriNor
{ 
    public partial class App : System.Windows.Application
    {
        public static string FIXURL = null;
        public static bool ISDEVURL = false;

        public static string[] LangTable = new string[] { "it", "de", "nl", "es", "fr", "en", "th", "zh", "ja" };
        public static int PRODUCT_CODE = 5100;
        public static bool IsTeacherVersion
        {
            get { return lanriNor.Properties.Settings.Default.CORPVERSION; }
        }

        public static bool IsStandardVersion
        {
            get { return !lanriNor.Properties.Settings.Default.CORPVERSION && !lanriNor.Properties.Settings.Default.HOMEVERSION; }
        }

        static string config_folder = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\LanriNor";

        public static string SelLanguage_file;
        public static void SaveLanguage(string iLang)
        {
            if (!Directory.Exists(config_folder))
            {
                Directory.CreateDirectory(config_folder);
            }
            using (System.IO.StreamWriter file = new System.IO.StreamWriter(SelLanguage_file))
            {
                file.WriteLine(iLang);
                file.Close();
            }
        }

        private App()
        {
            // SaveLanguage depends on this path, so it only works once App has been constructed.
            SelLanguage_file = config_folder + "\\language.txt";
            string lang = System.Threading.Thread.CurrentThread.CurrentUICulture.TwoLetterISOLanguageName;
            // Any read error is ignored and the system language is kept.
            try
            {
                FileInfo langInfo = new FileInfo(SelLanguage_file);
                if (langInfo.Exists)
                {
                    using (System.IO.StreamReader langReader = new System.IO.StreamReader(langInfo.OpenRead()))
                    {
                        lang = langReader.ReadLine();
                    }
                }
            }
            catch
            {
            }

            // A saved culture name such as "fr-FR" is matched by its two-letter language code. An
            // unsupported language, or a null from an empty file, falls back to English.
            if (lang == null || LangTable.ToList().IndexOf(lang.Split('-')[0]) < 0)
            {
                lang = "en";
            }

            Thread.CurrentThread.CurrentCulture = new CultureInfo(lang);
            Thread.CurrentThread.CurrentUICulture = new CultureInfo(lang);
        }

        protected override void OnStartup(StartupEventArgs theArgs)
        {
            int iTimeout = 4;
            SplashScreen splashScreen;
            if (IsStandardVersion)
            {
                splashScreen = new SplashScreen("res/about_final_blank.png");
            }
            else
            {
                splashScreen = new SplashScreen("res/melreTor_about02.png");
            }
            // With true, the splash closes by itself once the main window has loaded.
            splashScreen.Show(true);

            // Checks at most four times, two seconds apart, so a previous copy has up to about
            // six seconds to exit; there is no wait after the last check. The count includes this
            // process, so a count of 1 means no other copy is running.
            do
            {
                if (Process.GetProcessesByName(Application.ResourceAssembly.GetName().Name).Length <= 1) break;
                iTimeout--;
                if (iTimeout > 0)
                    Thread.Sleep(2000);
            } while (iTimeout > 0);

            // Terminate when more instances than 1 are open
            if (iTimeout == 0)
            {
                Current.Shutdown();
            }

            if (theArgs.Args.Length > 0)
            {
                foreach (string lElement in theArgs.Args)
                {
                    if (lElement == "DEVURL")
                    {
                        ISDEVURL = true;
                    }
                    else if (lElement.Contains("FIXURL="))
                    {
                        // Keeps everything after the first '=', so "FIXURL=abc=1" gives "abc=1".
                        FIXURL = lElement.Substring(lElement.IndexOf('=') + 1);
                    }
                }
            }
        }


    }
}
