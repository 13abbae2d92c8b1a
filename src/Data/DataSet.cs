/*
 * Parses the text reply of the device's data-set read command. The bytes are decoded as UTF-8 and
 * split on the "TDO200 Dataset " header. Each chunk is a newline-separated list of integers whose
 * first nine values form a header and whose rest DataTuple.GenerateFromInts turns into timestamped
 * temperatures. A chunk that cannot be parsed keeps the constructor defaults, including no tuples,
 * and is filtered out.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace IXSALIA.Journal.TDO200.Communication.Data
{
    /// <summary>
    /// Represents a set of multiple data tuples with timestamps.
    /// </summary>
    public class DataSet
    {
        /// <summary>
        /// Positions in the integer list of one chunk.
        /// </summary>
        private const int DatasetNumberIndex = 0;
        private const int YearIndex = 1;
        private const int MonthIndex = 2;
        private const int DayIndex = 3;
        private const int HourIndex = 4;
        private const int MinuteIndex = 5;
        private const int SecondIndex = 6;
        private const int MeasuringIntervalIndex = 7;
        private const int SensorConfigurationIndex = 8;
        private const int MeasureDataIndex = 9;
        /// <summary>
        /// The year value is added to this, so 23 becomes 2023.
        /// </summary>
        private const int YearOffset = 2000;
        private const int RawBytesSkipOffset = 15;

        public DataSet()
        {
            Number = -1;
            Start = DateTime.MinValue;
            SensorConfiguration = SensorConfigurationType.BothSensorsActive;
            MeasuringIntervalInSeconds = 0;
            DataTuples = Enumerable.Empty<DataTuple>();
        }

        public DataSet(string dataSetAsString) : this()
        {
            ImportDataSetAsString(dataSetAsString);
        }

        public int Number { get; private set; }
        public DateTime Start { get; private set; }
        public SensorConfigurationType SensorConfiguration { get; private set; }
        public int MeasuringIntervalInSeconds { get; private set; }
        public IEnumerable<DataTuple> DataTuples { get; set; }

        /// <summary>
        /// Generates data sets from the answer of the TDO200's data sets reading command.
        /// </summary>
        /// <param name="bytes">The answer of the device.</param>
        /// <returns>The data sets which contain at least one data tuple.</returns>
        public static IEnumerable<DataSet> GenerateFromReadDataSetsAnswerBytes(IEnumerable<byte> bytes)
        {
            if (bytes == null) throw new ArgumentNullException("bytes");

            // convert all bytes to a string
            var asString = Encoding.UTF8.GetString(bytes.ToArray());

            // split the string to multiple data sets as string
            var rawDataSets = asString.Split(new[] {"TDO200 Dataset "}, StringSplitOptions.RemoveEmptyEntries);

            // Chunks equal to "R" in any case are skipped; ToList parses everything once, so
            // re-enumerating the result does not parse again.
            return rawDataSets.Where(rawDataSetAsString => rawDataSetAsString.ToUpper() != "R")
                              .Select(rawDataSetAsString => new DataSet(rawDataSetAsString))
                              .Where(dataSet => dataSet.DataTuples.Any()).ToList();
        }

        private void ImportDataSetAsString(string dataSetAsString)
        {
            if (dataSetAsString == null) throw new ArgumentNullException("bytes");

            var all = new int[] {};

            // parse the string to multiple numbers
            try
            {
                var splitted = dataSetAsString.Split(new[] {"\n"}, StringSplitOptions.RemoveEmptyEntries);
                // int.Parse tolerates surrounding whitespace such as a carriage return; one
                // non-numeric line leaves the whole chunk at its defaults.
                all = splitted.Select(x => int.Parse(x)).ToArray();
            } catch (FormatException)
            {
                return;
            }

            // Ten numbers are needed, nine header values plus one measurement.
            if (all.Length <= MeasureDataIndex) return;

            Number = all[DatasetNumberIndex];
            // The six values after the number are year, month, day, hour, minute and second; an
            // impossible combination such as month 13 makes the DateTime constructor throw out of
            // this method.
            Start = new DateTime(all[YearIndex] + YearOffset, all[MonthIndex], all[DayIndex], all[HourIndex], all[MinuteIndex], all[SecondIndex]);
            MeasuringIntervalInSeconds = all[MeasuringIntervalIndex];
            // The cast accepts any number; an unknown value makes GenerateFromInts throw
            // ArgumentOutOfRangeException.
            SensorConfiguration = (SensorConfigurationType) all[SensorConfigurationIndex];

            // the remaining elements are the data
            var countOfRemainingData = all.Length - MeasureDataIndex;
            var remainingData = new int[countOfRemainingData];
            Array.Copy(all, MeasureDataIndex, remainingData, 0, countOfRemainingData);

            DataTuples = DataTuple.GenerateFromInts(remainingData, Start, MeasuringIntervalInSeconds, SensorConfiguration); 
        }
    }
}
