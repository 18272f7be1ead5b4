// Stand-in for the product's server. Starts the server on 127.0.0.1 and runs until Ctrl+C.
// Usage: StandInServer [--port 8090] [--data FOLDER] [--user name:password[:email]]...
using System;
using System.IO;
using System.Threading;

namespace StandInServer
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            int port = 8090;
            string data = Path.Combine(Path.GetTempPath(), "lanrinor-server");
            LanriNorServer server = null;
            try
            {
                for (int i = 0; i + 1 < args.Length; i += 2)
                {
                    if (args[i] == "--port")
                        port = Convert.ToInt32(args[i + 1]);
                    else if (args[i] == "--data")
                        data = args[i + 1];
                }
                server = new LanriNorServer(port, data);
                for (int i = 0; i + 1 < args.Length; i += 2)
                {
                    if (args[i] == "--user")
                    {
                        string[] u = args[i + 1].Split(':');
                        server.AddUser(u[0], u[1], u.Length > 2 ? u[2] : u[0] + "@lanrinor.example");
                    }
                }
                server.Start();
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("StandInServer: " + ex.Message);
                return 1;
            }
            Console.WriteLine("StandInServer listening on " + server.BaseUrl + " (data in " + data + "); Ctrl+C stops it.");
            ManualResetEvent stop = new ManualResetEvent(false);
            Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Set(); };
            stop.WaitOne();
            server.Stop();
            return 0;
        }
    }
}
