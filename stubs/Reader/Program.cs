// Stand-in: starts the stand-in reader device (see StandInReader.cs).
using System;
using System.Net;

namespace StandIn
{
    class Program
    {
        // Options: --address A (127.0.0.1), --outcome O (CompletedSuccessfully), --delay MS (300).
        static int Main(string[] args)
        {
            IPAddress address = IPAddress.Loopback;
            string outcome = "CompletedSuccessfully";
            int delay = 300;
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                if (args[i] == "--address")
                    address = IPAddress.Parse(args[i + 1]);
                else if (args[i] == "--outcome")
                    outcome = args[i + 1];
                else if (args[i] == "--delay")
                    delay = int.Parse(args[i + 1]);
                else
                {
                    Console.Error.WriteLine("usage: Reader.exe [--address A] [--outcome O] [--delay MS]");
                    return 2;
                }
            }
            StandInReader reader = new StandInReader(address, outcome, delay);
            reader.Start();
            Console.WriteLine("stand-in reader listening on " + address + ":" + StandInReader.Port + ", outcome " + outcome + "; Ctrl+C stops it");
            System.Threading.Thread.Sleep(System.Threading.Timeout.Infinite);
            return 0;
        }
    }
}
