using System;
using System.Linq;
using System.Threading.Tasks;
using IXSALIA.Journal.TDO200.Communication;
using log4net.Config;

namespace TDO200Example
{
    /// <summary>
    /// Runs one command on a TDO200 connected at the given port and prints its result.
    /// </summary>
    public static class Program
    {
        private static readonly string[] Commands = { "version", "count", "read", "reset", "restore", "bootloader" };

        public static async Task<int> Main(string[] args)
        {
            if (args.Length < 2 || !Commands.Contains(args[1]))
            {
                Console.WriteLine("usage: TDO200Example <port> {0}", string.Join("|", Commands));
                return 1;
            }

            // shows the library's own log lines on the console
            BasicConfigurator.Configure();

            using (var device = new TDO200())
            {
                device.ConnectionStateChanged += (sender, e) => Console.WriteLine("connected: {0}", e.IsConnected);
                device.ReadDataTuples += (sender, e) => Console.WriteLine("read: {0:P0}", e.RelativeAmountOfReadDataTuplesInPercent);
                try
                {
                    device.Connect(args[0]);
                    await Run(device, args[1]);
                    return 0;
                }
                catch (Exception e)
                {
                    Console.WriteLine("error: {0}", e.Message);
                    return 1;
                }
                finally
                {
                    if (device.IsConnected) device.Disconnect();
                }
            }
        }

        private static async Task Run(TDO200 device, string command)
        {
            switch (command)
            {
                case "version":
                    Console.WriteLine("firmware version: {0}", await device.ReadFirmwareVersionAsync());
                    break;
                case "count":
                    Console.WriteLine("measured values: {0}", await device.GetAmountOfDataTuplesAsync());
                    break;
                case "read":
                    foreach (var dataSet in await device.ReadDataSetsAsync())
                    {
                        Console.WriteLine("data set {0}: start {1:yyyy-MM-dd HH:mm:ss}, interval {2} s, {3}",
                                          dataSet.Number, dataSet.Start, dataSet.MeasuringIntervalInSeconds, dataSet.SensorConfiguration);
                        foreach (var tuple in dataSet.DataTuples)
                        {
                            Console.WriteLine("  {0} {1:yyyy-MM-dd HH:mm:ss} {2}", tuple.Sensor, tuple.Timestamp,
                                              tuple.Temperature.HasValue ? tuple.Temperature.Value.ToString("0.0") : "-");
                        }
                    }
                    break;
                case "reset":
                    await device.PerformFactoryResetAsync();
                    Console.WriteLine("factory reset done");
                    break;
                case "restore":
                    await device.RestoreMeasureDataAsync();
                    Console.WriteLine("measure data restored");
                    break;
                case "bootloader":
                    await device.StartBootloaderAsync();
                    Console.WriteLine("bootloader started");
                    break;
            }
        }
    }
}
