/*
 * Chooses how the collector process runs from its command line and drives a
 * PelnotecONECollectorService accordingly. A leading "-run" flag selects interactive console mode
 * with console logging. Without it, RunService either runs one named collector directly or hands
 * the service to the Windows service control manager. In every direct path the first remaining
 * argument, if present, names a single collector and later arguments are ignored.
 */
using System;
using System.Collections.Generic;
using System.ServiceProcess;

namespace Pelnotec.ONE.Collector.Service
{
    internal static class Program
    {

        private static void Main(string[] args)
        {
            // The flag is matched after trimming and ignoring case, so " -RUN" also selects
            // console mode, but only as the first argument.
            if (args?.Length > 0 && args[0].Trim().Equals("-run", StringComparison.InvariantCultureIgnoreCase))
            {
                Configuration.LogToConsole = true;
                var argList = new List<string>(args);
                // Dropping the flag lets RunConsole read the collector name from the same position
                // RunService does; for example "-run X" becomes {"X"}.
                argList.RemoveAt(0);
                RunConsole(argList.ToArray());
                return;
            }
            else
            {
                RunService(args);
                return;
            }
        }

        private static void RunService(string[] args)
        {
            if (args.Length > 0)
            {
                var service = new PelnotecONECollectorService();
                // Runs one collector without the service control manager; Main returns once
                // StartSingle returns, and Stop is not called on this path.
                service.StartSingle(args[0]);
            }
            else
            {
                // ServiceBase.Run blocks while the service control manager drives OnStart and
                // OnStop.
                ServiceBase.Run(new ServiceBase[] { new PelnotecONECollectorService() });
            }
        }

        private static void RunConsole(string[] args)
        {
            // The original colours are saved so the console can be restored before the program
            // waits for input.
            ConsoleColor ogFg = Console.ForegroundColor;
            ConsoleColor ogBg = Console.BackgroundColor;

            Console.BackgroundColor = ConsoleColor.Black;
            Console.ForegroundColor = ConsoleColor.Green;
            Console.WriteLine("**********************************");
            Console.WriteLine("* Pelnotec ONE Collector *");
            Console.WriteLine("**********************************");
            Console.WriteLine();
            Console.WriteLine();
            Console.ForegroundColor = ogFg;
            Console.WriteLine("Initializing Pelnotec Collector");
            Console.Write("Please don't force close the application or we can't clean up after you.");
            Console.WriteLine();

            Console.WriteLine("Initializing Collector service... please standby... ");
            Console.WriteLine();

            var service = new PelnotecONECollectorService();

            if (args.Length > 0)
            {
                service.StartSingle(args[0]);
            }
            else
            {
                service.StartService();
            }
            Console.WriteLine("Collector initialization complete. ");
            Console.WriteLine();

            Console.ForegroundColor = ConsoleColor.Yellow;
            Console.WriteLine("*** Press ENTER to exit ***");
            Console.WriteLine();
            Console.ForegroundColor = ogFg;
            Console.BackgroundColor = ogBg;
            Console.ReadLine();
            // ServiceBase.Stop runs OnStop, which stops the listener and logs the shutdown;
            // closing the window instead skips this step, which is what the banner warns about.
            service.Stop();
        }
    }
}
