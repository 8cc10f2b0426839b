// The stand-in's own program: `GoogleStandIn.exe serve PORT` serves the token endpoint and
// Drive v3 on 127.0.0.1:PORT over the data folder of PELVETRA_STANDIN_DIR;
// `GoogleStandIn.exe seed` writes the example domains into that folder.
using System;
using System.Threading;

namespace GoogleStandIn
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            string verb = args.Length > 0 ? args[0] : "";
            if (verb == "seed")
            {
                SampleDomain.Seed();
                Console.WriteLine("Seeded " + StandInData.Root);
                return 0;
            }
            if (verb == "serve")
            {
                using (var server = new StandInServer(args.Length > 1 ? int.Parse(args[1]) : 8765))
                {
                    Console.WriteLine("Google stand-in on " + server.BaseUrl + " over " + StandInData.Root);
                    Thread.Sleep(Timeout.Infinite);
                }
            }
            Console.Error.WriteLine("usage: GoogleStandIn.exe seed | serve [PORT]");
            return 2;
        }
    }
}
