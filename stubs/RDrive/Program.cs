// Stand-in for the pen maker's eject tool RDrive.exe, which can't be had. The pen is a device and
// is not rebuilt: this only checks that the drive or folder it is given exists, and exits with 0
// when it does (the pen may then be unplugged), 1 when it does not.
using System;
using System.IO;

namespace RDrive
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length == 0 || !Directory.Exists(args[0] + Path.DirectorySeparatorChar))
            {
                Console.Error.WriteLine("RDrive: no such drive");
                return 1;
            }
            Console.WriteLine("RDrive: " + args[0] + " may be removed");
            return 0;
        }
    }
}
