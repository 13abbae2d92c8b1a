// A stand-in for the TDO200 device on its serial line: serves a pseudo-terminal until it is stopped.
using System;
using System.Threading;

namespace Stubs
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: TDO200Device <port-path> <data-file> [firmware-version]");
                return 1;
            }

            var device = new TDO200Device(args[0], args[1], args.Length > 2 ? args[2] : "1.0.0");
            Console.WriteLine("TDO200 stand-in serving {0} (pseudo-terminal {1})", device.PortPath, device.SlavePath);
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
