// Stand-in for the instrument: starts the simulated two-channel DC power supply from the command line.
using System;
using System.Threading;

namespace InstrumentSimulator
{
    public static class Program
    {
        /// <summary>
        /// Usage: InstrumentSimulator [port]. The port defaults to 9221, the default port of the
        /// program's EthernetPortInterface.
        /// </summary>
        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 9221;
            var simulator = new PsuSimulator();
            simulator.Start(port);
            Console.WriteLine($"Simulated power supply listening on 127.0.0.1:{simulator.Port}. Ctrl+C stops it.");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
