// Runs the stand-in application service (AppServerService.cs) until it is stopped.
using System;
using System.Threading;

namespace AppServer
{
    static class Program
    {
        static void Main(string[] args)
        {
            string address = args.Length > 0 ? args[0] : "net.tcp://localhost:8523/AppServer";
            AppServerService.Open(address);
            Console.WriteLine("AppServer stand-in listening on " + address);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
