// Stand-in for the phone, written for this app: the console program. It starts the app with its data
// under EAPP_DEVICE_DATA (else .device under the current folder), prints the first screen, then reads
// commands one a line from standard input until "quit" or the end of the input, echoing each command
// ("> …") before the screen that follows it, so that a piped file of commands reads as a transcript.
// Blank lines are skipped; lines starting with "#" are echoed as comments and not run.
using System;
using System.IO;
using Android.StandIn;

namespace Obbevan.eApp.Device
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            var dataDir = Environment.GetEnvironmentVariable("EAPP_DEVICE_DATA");
            if (string.IsNullOrEmpty(dataDir))
            {
                dataDir = Path.Combine(Directory.GetCurrentDirectory(), ".device");
            }

            Phone phone;
            try
            {
                phone = Phone.Start(dataDir);
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("The app did not start: " + e);
                return 1;
            }

            Console.Out.Write(phone.Screen());
            string line;
            while ((line = Console.In.ReadLine()) != null)
            {
                if (line.Trim().Length == 0)
                {
                    continue;
                }

                Console.Out.WriteLine();
                Console.Out.WriteLine("> " + line.Trim());
                if (line.TrimStart().StartsWith("#"))
                {
                    continue;
                }

                if (line.Trim().Equals("quit", StringComparison.OrdinalIgnoreCase))
                {
                    break;
                }

                Console.Out.Write(phone.Do(line));
                Console.Out.Flush();
            }

            Os.Shutdown();
            return 0;
        }
    }
}
