/*
 * Command-line tool that checks its arguments, connects a TDO200 on the port given first, runs the
 * one command named second and prints the result. Main owns the device: it wires console output to
 * the connection and read-progress events, connects, hands off to Run, and disconnects in finally
 * on every path out of the try. Run maps each command word to one device call. The update command
 * starts the bootloader first and then waits on a FirmwareUpdater through a TaskCompletionSource.
 * Exit code 1 means bad arguments or an exception, and 0 otherwise.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using IXSALIA.Journal.TDO200.Communication;
using IXSALIA.Journal.TDO200.Communication.FirmwareUpdate;
using log4net.Config;

namespace TDO200Example
{
    /// <summary>
    /// Runs one command on a TDO200 connected at the given port and prints its result.
    /// </summary>
    public static class Program
    {
        private static readonly string[] Commands = { "version", "count", "read", "reset", "restore", "bootloader", "update" };

        public static async Task<int> Main(string[] args)
        {
            // The firmware file is only checked for being given, not for existing; a missing file
            // is reported later as the updater's completion error.
            if (args.Length < 2 || !Commands.Contains(args[1]) || (args[1] == "update" && args.Length < 3))
            {
                Console.WriteLine("usage: TDO200Example <port> {0} <firmware-file>", string.Join("|", Commands));
                return 1;
            }

            // shows the library's own log lines on the console
            BasicConfigurator.Configure();

            using (var device = new TDO200())
            {
                device.ConnectionStateChanged += (sender, e) => Console.WriteLine("connected: {0}", e.IsConnected);
                // The value runs up to 1 (the tests expect 1 as the last report), so P0 shows it
                // multiplied by 100.
                device.ReadDataTuples += (sender, e) => Console.WriteLine("read: {0:P0}", e.RelativeAmountOfReadDataTuplesInPercent);
                try
                {
                    device.Connect(args[0]);
                    await Run(device, args);
                    // Returning here still runs the finally block, so the device is disconnected
                    // before the using block disposes it.
                    return 0;
                }
                catch (Exception e)
                {
                    Console.WriteLine("error: {0}", e.Message);
                    return 1;
                }
                finally
                {
                    // Connect may throw before connecting, so Disconnect runs only for an open
                    // connection.
                    if (device.IsConnected) device.Disconnect();
                }
            }
        }

        private static async Task Run(TDO200 device, string[] args)
        {
            switch (args[1])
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
                            // A tuple without a temperature prints as "-".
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
                case "update":
                    // As in the tests, the updater is started only after StartBootloaderAsync has
                    // finished.
                    await device.StartBootloaderAsync();
                    var completed = new TaskCompletionSource<Exception>();
                    var updater = new FirmwareUpdater(device, new FileInfo(args[2]));
                    updater.ProgressChanged += (sender, e) => Console.WriteLine("update: {0} %", e.ProgressPercentage);
                    // The completion event carries any failure as e.Error instead of throwing, so
                    // the await below never faults; an update error is printed, Run returns
                    // normally and Main still returns 0.
                    updater.FirmwareUpdateCompleted += (sender, e) => completed.SetResult(e.Error);
                    updater.Start();
                    var error = await completed.Task;
                    Console.WriteLine(error == null ? "done" : "error: " + error.Message);
                    break;
            }
        }
    }
}
