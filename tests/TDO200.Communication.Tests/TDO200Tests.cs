/*
 * Drives a TDO200 end to end against a TDO200Device serving a pseudo-terminal. xUnit builds a new
 * instance for each test, so every test gets its own data file, its own GUID-named port path and a
 * connected device, and Dispose removes them. The tests cover connecting, each command, reading
 * with progress, firmware updates through FirmwareUpdater, and two commands started without
 * waiting for each other.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using IXSALIA.Journal.TDO200.Communication.Data;
using IXSALIA.Journal.TDO200.Communication.FirmwareUpdate;
using Stubs;
using Xunit;

namespace IXSALIA.Journal.TDO200.Communication.Tests
{
    /// <summary>
    /// Each job through a real TDO200 connected to the device's stand-in on a port path of its own.
    /// </summary>
    public class TDO200Tests : IDisposable
    {
        /// <summary>
        /// Block 1 uses a 300 s interval, both sensors and four values; block 2 uses 600 s,
        /// configuration 2 and three values, seven values in all.
        /// </summary>
        private const string DataSets = "TDO200 Dataset 1\n24\n5\n17\n8\n30\n0\n300\n0\n215\n198\n-4000\n199\n"
                                      + "TDO200 Dataset 2\n24\n5\n18\n14\n0\n0\n600\n2\n187\n190\n193\n";

        private readonly string dataFile = Path.GetTempFileName();
        private readonly TDO200Device standIn;
        private readonly TDO200 device = new TDO200();
        private readonly List<bool> connectionStates = new List<bool>();

        public TDO200Tests()
        {
            File.WriteAllText(dataFile, DataSets);
            standIn = new TDO200Device(Path.Combine(Path.GetTempPath(), "tdo200-" + Guid.NewGuid()), dataFile, "1.2.3");
            device.ConnectionStateChanged += (sender, e) => connectionStates.Add(e.IsConnected);
            device.Connect(standIn.PortPath);
        }

        public void Dispose()
        {
            device.Dispose();
            standIn.Dispose();
            File.Delete(dataFile);
        }

        [Fact]
        public async Task ConnectsAndDisconnects()
        {
            // The state events must come in order, true from the constructor's Connect and then
            // false.
            Assert.Throws<InvalidOperationException>(() => device.Connect(standIn.PortPath));

            device.Disconnect();

            Assert.Equal(new[] { true, false }, connectionStates);
            await Assert.ThrowsAsync<IOException>(() => device.ReadFirmwareVersionAsync());
        }

        [Fact]
        public async Task ReadsTheFirmwareVersion()
        {
            Assert.Equal("1.2.3", await device.ReadFirmwareVersionAsync());
        }

        [Fact]
        public async Task CountsTheMeasuredValuesAcrossFactoryResetAndRestore()
        {
            // PerformFactoryResetAsync makes standIn clear its data sets, so the count is 0;
            // RestoreMeasureDataAsync makes it reload them from the data file, bringing back all
            // 7.
            Assert.Equal(7, await device.GetAmountOfDataTuplesAsync());

            await device.PerformFactoryResetAsync();
            Assert.Equal(0, await device.GetAmountOfDataTuplesAsync());

            await device.RestoreMeasureDataAsync();
            Assert.Equal(7, await device.GetAmountOfDataTuplesAsync());
        }

        [Fact]
        public async Task ReadsTheDataSetsWithProgress()
        {
            var progress = new List<double>();
            device.ReadDataTuples += (sender, e) => progress.Add(e.RelativeAmountOfReadDataTuplesInPercent);

            var dataSets = (await device.ReadDataSetsAsync()).ToList();

            Assert.Equal(new[] { 1, 2 }, dataSets.Select(dataSet => dataSet.Number));
            Assert.Equal(new double?[] { 21.5, 19.8, null, 19.9 }, dataSets[0].DataTuples.Select(tuple => tuple.Temperature));
            Assert.Equal(SensorConfigurationType.OnlySecondSensorActive, dataSets[1].SensorConfiguration);
            // Block 2 starts at 14:00:00 with a 600 s interval and one sensor, so its third value
            // is two intervals later, at 14:20:00.
            Assert.Equal(new DateTime(2024, 5, 18, 14, 20, 0), dataSets[1].DataTuples.Last().Timestamp);
            // Progress is a fraction, so the last report is 1, not 100.
            Assert.Equal(1, progress.Last());
        }

        [Fact]
        public async Task StartsTheBootloader()
        {
            await device.StartBootloaderAsync();
        }

        [Fact]
        public async Task FlashesAFirmwareFileFrameByFrame()
        {
            // frames of 10, 18 and 6 bytes with their length bytes, then the last frame 0000
            var frames = new[] { "0008" + new string('A', 16), "0010" + new string('B', 32), "0004C0FFEE42", "0000" };
            var firmwareFile = Path.GetTempFileName();
            File.WriteAllText(firmwareFile, string.Concat(frames));
            var progress = new List<int>();

            await device.StartBootloaderAsync();
            var error = await Update(firmwareFile, progress);
            File.Delete(firmwareFile);
            // Waits at most five seconds for five progress reports, one more than the four frames.
            // A timeout does not fail here, so the asserts below still run.
            SpinWait.SpinUntil(() => progress.Count == frames.Length + 1, 5000);

            Assert.Null(error);
            // standIn keeps each frame with its two length bytes, and Convert.ToHexString writes
            // upper-case hex, so the frames match the file's text exactly.
            Assert.Equal(frames, standIn.Frames.Select(frame => Convert.ToHexString(frame)));
            Assert.True(progress.Max() == 100, string.Join(", ", progress));
        }

        [Fact]
        public async Task AFirmwareFileThatDoesNotExistEndsInFileNotFound()
        {
            // The missing file is not thrown but reported as the completion event's error.
            var error = await Update(Path.Combine(Path.GetTempPath(), "missing-" + Guid.NewGuid() + ".hex"), new List<int>());

            Assert.IsType<FileNotFoundException>(error);
        }

        private Task<Exception> Update(string firmwareFile, List<int> progress)
        {
            // Turns the completion event into a task whose result is the event's Error, null on
            // success; progress reports are added under a lock on the list.
            var completed = new TaskCompletionSource<Exception>();
            var updater = new FirmwareUpdater(device, new FileInfo(firmwareFile));
            updater.ProgressChanged += (sender, e) => { lock (progress) progress.Add(e.ProgressPercentage); };
            updater.FirmwareUpdateCompleted += (sender, e) => completed.SetResult(e.Error);
            updater.Start();
            return completed.Task;
        }

        [Fact]
        public async Task CommandsStartedTogetherEachGetTheirOwnAnswer()
        {
            // Both commands are started before either is awaited, so each answer must reach its
            // own command: the version must not come back as the count.
            var version = device.ReadFirmwareVersionAsync();
            var count = device.GetAmountOfDataTuplesAsync();

            Assert.Equal("1.2.3", await version);
            Assert.Equal(7, await count);
        }
    }
}
