// Stand-in for the comms hub: starts HubServer on a loopback prefix and serves until stopped.
using System;
using System.Threading;

namespace HubStub
{
    static class Program
    {
        static int Main(string[] args)
        {
            var prefix = args.Length > 0 ? args[0] : "http://127.0.0.1:22224/";
            if (!new Uri(prefix).IsLoopback)
            {
                Console.WriteLine("The hub stand-in listens on loopback only: " + prefix);
                return 1;
            }

            new HubServer(prefix).Start();
            Console.WriteLine("Hub stand-in listening on " + prefix);
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
