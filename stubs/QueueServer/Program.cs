// Stand-in for the queue server that the program talks to, written for running and testing the
// program here. Start: dotnet run --project stubs/QueueServer [address]
using System;
using System.Threading;

namespace QueueServer
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            string prefix = args.Length > 0 ? args[0].TrimEnd('/') + "/" : "http://127.0.0.1:8080/";
            new Server(AppContext.BaseDirectory).Start(prefix);
            Console.WriteLine("Server code (stand-in) in ascolto su " + prefix);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
