// Stand-in for the iTuner USB disk watcher. The pen is a device and is not rebuilt: the folder
// (or drive) named by the environment variable LANRINOR_PEN is reported as the pen, with the
// pen's model DRP5100, while it exists. Its volume is the folder's name, or a drive root's label.
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Threading;

namespace iTuner
{
    public enum UsbStateChange
    {
        Added,
        Removed
    }

    public class UsbDisk
    {
        public string Name { get; set; }
        public string Model { get; set; }
        public string Volume { get; set; }
    }

    public class UsbStateChangedEventArgs : EventArgs
    {
        public UsbStateChangedEventArgs(UsbStateChange state, UsbDisk disk)
        {
            State = state;
            Disk = disk;
        }

        public UsbStateChange State { get; private set; }
        public UsbDisk Disk { get; private set; }
    }

    public delegate void UsbStateChangedEventHandler(UsbStateChangedEventArgs e);

    public class UsbManager
    {
        public const string PEN_VARIABLE = "LANRINOR_PEN";
        private const string c_Model = "DRP5100";

        private readonly SynchronizationContext m_Context;
        private readonly Timer m_Poll;
        private UsbDisk m_Present;

        public event UsbStateChangedEventHandler StateChanged;

        /// <summary>
        /// Polls every two seconds; StateChanged is raised on the thread that created the manager.
        /// </summary>
        public UsbManager()
        {
            m_Context = SynchronizationContext.Current;
            m_Present = FindPen();
            m_Poll = new Timer(Poll, null, 2000, 2000);
        }

        public Collection<UsbDisk> GetAvailableDisks()
        {
            Collection<UsbDisk> disks = new Collection<UsbDisk>();
            UsbDisk pen = FindPen();
            if (pen != null)
            {
                disks.Add(pen);
            }
            return disks;
        }

        private static UsbDisk FindPen()
        {
            string folder = Environment.GetEnvironmentVariable(PEN_VARIABLE);
            if (String.IsNullOrEmpty(folder) || !Directory.Exists(folder))
            {
                return null;
            }
            string name = folder.TrimEnd('\\', '/');
            string volume = Path.GetFileName(name);
            if (volume.Length == 0)
            {
                // A drive root such as E: reports the drive's volume label, as the real pen does.
                volume = new DriveInfo(name).VolumeLabel;
            }
            return new UsbDisk() { Name = name, Model = c_Model, Volume = volume };
        }

        private void Poll(object state)
        {
            UsbDisk pen = FindPen();
            UsbStateChangedEventArgs change = null;
            if (pen != null && m_Present == null)
            {
                change = new UsbStateChangedEventArgs(UsbStateChange.Added, pen);
            }
            else if (pen == null && m_Present != null)
            {
                change = new UsbStateChangedEventArgs(UsbStateChange.Removed, m_Present);
            }
            m_Present = pen;
            if (change == null || StateChanged == null)
            {
                return;
            }
            if (m_Context != null)
            {
                m_Context.Post(delegate { StateChanged(change); }, null);
            }
            else
            {
                StateChanged(change);
            }
        }
    }
}
