// Starts the tester stand-in (Tester.cs) on a records file, one record a line, with an optional
// identification, and serves until Ctrl+C.
using System;
using System.IO;
using System.Threading;

namespace TesterStandIn
{
    class Program
    {
        static int Main(string[] args)
        {
            if (args.Length < 1 || args.Length > 2)
            {
                Console.WriteLine("usage: TesterStandIn.exe <records file> [identification]");
                return 1;
            }
            Tester tester = new Tester(File.ReadAllLines(args[0]), args.Length > 1 ? args[1] : Tester.DEFAULT_IDENTIFICATION);
            tester.Start();
            Console.WriteLine("The tester stand-in serves " + tester.Records.Count + " records on COM" + tester.Port + " (TCP port " + tester.Port + "). Ctrl+C stops it.");
            ManualResetEvent stopped = new ManualResetEvent(false);
            Console.CancelKeyPress += (sender, e) =>
            {
                e.Cancel = true;
                stopped.Set();
            };
            stopped.WaitOne();
            tester.Stop();
            return 0;
        }
    }
}
