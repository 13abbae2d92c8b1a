using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using IXSALIA.Journal.TDO200.Communication.Data;
using Stubs;
using Xunit;

namespace IXSALIA.Journal.TDO200.Communication.Tests
{
    /// <summary>
    /// Each job through a real TDO200 connected to the device's stand-in on a port path of its own.
    /// </summary>
    public class TDO200Tests : IDisposable
    {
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
            Assert.Equal(new DateTime(2024, 5, 18, 14, 20, 0), dataSets[1].DataTuples.Last().Timestamp);
            Assert.Equal(1, progress.Last());
        }

        [Fact]
        public async Task StartsTheBootloader()
        {
            await device.StartBootloaderAsync();
        }

        [Fact]
        public async Task CommandsStartedTogetherEachGetTheirOwnAnswer()
        {
            var version = device.ReadFirmwareVersionAsync();
            var count = device.GetAmountOfDataTuplesAsync();

            Assert.Equal("1.2.3", await version);
            Assert.Equal(7, await count);
        }
    }
}
