/*
 * Tests DataSet.GenerateFromReadDataSetsAnswerBytes on answers built in memory. Block writes a
 * nine-line header, followed by the raw values. The header holds the data set number, two-digit
 * year, month, day, hour, minute, second, interval in seconds and sensor configuration. Answer
 * joins the blocks into one answer. The tests cover how sensors and timestamps are assigned, which
 * blocks are dropped and the allowed range of the configuration.
 */
using System;
using System.Linq;
using System.Text;
using IXSALIA.Journal.TDO200.Communication.Data;
using Xunit;

namespace IXSALIA.Journal.TDO200.Communication.Tests
{
    /// <summary>
    /// Turning the device's answer to the read command into data sets.
    /// </summary>
    public class DataSetTests
    {
        private static readonly DateTime Start = new DateTime(2024, 3, 5, 10, 20, 30);

        /// <summary>
        /// Writes an answer in the device's format: "R", then each block as "TDO200 Dataset " and
        /// its lines, each ending in "\n".
        /// </summary>
        private static byte[] Answer(params string[][] blocks)
        {
            var text = "R" + string.Concat(blocks.Select(block => "TDO200 Dataset " + string.Concat(block.Select(line => line + "\n"))));
            return Encoding.UTF8.GetBytes(text);
        }

        private static string[] Block(int number, int sensorConfiguration, params int[] values)
        {
            var header = new[] { number, 24, 3, 5, 10, 20, 30, 60, sensorConfiguration };
            return header.Concat(values).Select(value => value.ToString()).ToArray();
        }

        [Fact]
        public void BothSensorsAlternateAndEachPairSharesOneStampFromTheStart()
        {
            // Values are tenths of a degree and -4000 gives no reading, so 235, -4000, 240 and -15
            // become 23.5, none, 24.0 and -1.5. With configuration 0 the values alternate between
            // first and second sensor, and each pair shares a timestamp, so the second pair is one
            // 60 s interval later.
            var dataSet = DataSet.GenerateFromReadDataSetsAnswerBytes(Answer(Block(7, 0, 235, -4000, 240, -15))).Single();

            Assert.Equal(7, dataSet.Number);
            Assert.Equal(Start, dataSet.Start);
            Assert.Equal(60, dataSet.MeasuringIntervalInSeconds);
            Assert.Equal(SensorConfigurationType.BothSensorsActive, dataSet.SensorConfiguration);
            var tuples = dataSet.DataTuples.ToList();
            Assert.Equal(new[] { SensorType.FirstSensor, SensorType.SecondSensor, SensorType.FirstSensor, SensorType.SecondSensor },
                         tuples.Select(tuple => tuple.Sensor));
            Assert.Equal(new[] { Start, Start, Start.AddMinutes(1), Start.AddMinutes(1) }, tuples.Select(tuple => tuple.Timestamp));
            Assert.Equal(new double?[] { 23.5, null, 24.0, -1.5 }, tuples.Select(tuple => tuple.Temperature));
        }

        [Theory]
        [InlineData(1, SensorType.FirstSensor)]
        [InlineData(2, SensorType.SecondSensor)]
        public void OneSensorStartsAtTheStartAndAdvancesOneIntervalEachValue(int sensorConfiguration, SensorType sensor)
        {
            // With one sensor active, every value takes its own interval: the three values of
            // block 2 lie 0, 60 and 120 s after the start. Block 1 only checks that the numbers of
            // both blocks are kept in order.
            var dataSets = DataSet.GenerateFromReadDataSetsAnswerBytes(Answer(Block(1, 0, 200), Block(2, sensorConfiguration, 100, 110, 120))).ToList();

            Assert.Equal(new[] { 1, 2 }, dataSets.Select(dataSet => dataSet.Number));
            var tuples = dataSets[1].DataTuples.ToList();
            Assert.All(tuples, tuple => Assert.Equal(sensor, tuple.Sensor));
            Assert.Equal(new[] { Start, Start.AddMinutes(1), Start.AddMinutes(2) }, tuples.Select(tuple => tuple.Timestamp));
        }

        [Fact]
        public void BlocksWithoutValuesOrWithALineThatIsNoNumberAreDropped()
        {
            var notANumber = Block(2, 0, 200, 210);
            // Index 10 is the second value, 210, after nine header lines and 200. Making it
            // unparseable drops the whole block, as does block 1 with no values, so only block 3
            // is left.
            notANumber[10] = "2x0";

            var dataSets = DataSet.GenerateFromReadDataSetsAnswerBytes(Answer(Block(1, 0), notANumber, Block(3, 1, 220)));

            Assert.Equal(3, dataSets.Single().Number);
        }

        [Fact]
        public void ASensorConfigurationOutsideZeroToTwoThrows()
        {
            // Only 0, 1 and 2 map to a configuration; 3 throws instead of dropping the block like
            // the parse failure above.
            Assert.Throws<ArgumentOutOfRangeException>(() => DataSet.GenerateFromReadDataSetsAnswerBytes(Answer(Block(1, 3, 200))));
        }
    }
}
