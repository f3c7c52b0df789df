// Runs the outside-services stand-in (see OutsideServer.cs): OutsideServices.exe [data folder];
// the address and the default data folder are the settings Address and DataFolder.
using System;
using System.Configuration;
using System.Threading;

namespace OutsideServices
{
    static class Program
    {
        static void Main(string[] args)
        {
            var address = ConfigurationManager.AppSettings["Address"];
            var data = args.Length > 0 ? args[0] : ConfigurationManager.AppSettings["DataFolder"];
            new OutsideServer(address, data).Start();
            Console.WriteLine("Listening on " + address + ", data in " + data);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
