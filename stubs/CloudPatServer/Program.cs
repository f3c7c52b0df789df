// Runs the web server stand-in (see CloudPatServer.cs): CloudPatServer.exe <data folder>.
using System;
using System.Configuration;

namespace CloudPatServer
{
    static class Program
    {
        static void Main(string[] args)
        {
            var address = ConfigurationManager.AppSettings["Address"];
            var server = new CloudPatServer(address, args[0]);
            server.Start();
            Console.WriteLine("Listening on " + address + ", data in " + args[0]);
            System.Threading.Thread.Sleep(System.Threading.Timeout.Infinite);
        }
    }
}
