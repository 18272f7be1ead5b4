/*
 * Defines two enums: folder-or-file object kinds, and three kinds of open dialog.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Dropbox.Api;

namespace DropboxExplorer
{
    public enum FileSystemObjectType
    {
        Folder,
        File
    }

    public enum OpenDialogType
    {
        File,
        TeamShare,
        PublicShare
    }
}
