using System;
using System.Globalization;
using System.IO;
using System.Windows.Data;
using System.Windows.Media.Imaging;

namespace lanriNor
{
    /// <summary>
    /// Turns an image path into an ImageSource: the program's own images ("res/flags/english.png",
    /// "/res/dummy_book-01.png", "WinBook\exit.png", "/lanriNor;component/...") come from the
    /// application resources, file paths and URLs are read at once. An empty path, or a file that
    /// does not exist, gives null.
    /// </summary>
    public class ImagePathConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            string path = value as string;
            if (String.IsNullOrEmpty(path))
            {
                return null;
            }
            Uri uri;
            if (path.StartsWith("/") || !Uri.TryCreate(path, UriKind.Absolute, out uri))
            {
                uri = new Uri("pack://application:,,," + (path.StartsWith("/") ? "" : "/") + path.Replace('\\', '/'));
            }
            else if (uri.IsFile && !File.Exists(uri.LocalPath))
            {
                return null;
            }
            BitmapImage img = new BitmapImage();
            img.BeginInit();
            img.CacheOption = BitmapCacheOption.OnLoad;
            img.UriSource = uri;
            img.EndInit();
            return img;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
