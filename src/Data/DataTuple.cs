using System;
using System.Collections.Generic;
using System.Linq;

namespace IXSALIA.Journal.TDO200.Communication.Data
{
    /// <summary>
    /// Represents a data tuple with a temperature and a timestamp.
    /// </summary>
    public class DataTuple
    {
        /// <summary>
        /// Raw value the device writes when a slot has no reading; it becomes a null temperature.
        /// </summary>
        private const int MissingTemperatureForTimestamp = -4000;

        public DataTuple()
        {
        }

        public SensorType Sensor { get; set; }
        public DateTime Timestamp { get; set; }
        public double? Temperature { get; set;  }

        /// <summary>
        /// Generates multiple data tuples from the int array.
        /// </summary>
        /// <param name="rawTuples">The raw data.</param>
        /// <param name="start">The date and time on which the first tuple should start.</param>
        /// <param name="measuringIntervalInSeconds">The time span between one measurement to the next in seconds.</param>
        /// <param name="sensorConfiguration">The used sensor configuration for the given data tuples.</param>
        /// <returns></returns>
        public static IEnumerable<DataTuple> GenerateFromInts(int[] rawTuples, DateTime start, int measuringIntervalInSeconds, SensorConfigurationType sensorConfiguration)
        {
            if (rawTuples == null) throw new ArgumentNullException("rawTuples");

            IList<DataTuple> tuples = new List<DataTuple>();
            var timeSpan = TimeSpan.FromSeconds(measuringIntervalInSeconds);
            SensorType? currentSensor = null;
            var timestamp = start;
            var isFirstTuple = true;

            foreach (var rawTemperature in rawTuples)
            {
                currentSensor = GetNextSensorType(sensorConfiguration, currentSensor);

                // the first tuple keeps the start; then the time advances with every tuple of a single sensor or every pair of both
                if (!isFirstTuple && (sensorConfiguration != SensorConfigurationType.BothSensorsActive || currentSensor == SensorType.FirstSensor))
                {
                    timestamp += timeSpan;
                }

                isFirstTuple = false;

                tuples.Add(new DataTuple { Sensor = currentSensor.Value, Timestamp = timestamp, Temperature = ConvertRawTemperature(rawTemperature) });
            }

            return tuples; 
        }

        private static SensorType GetNextSensorType(SensorConfigurationType sensorConfiguration, SensorType? previousSensor)
        {
            switch (sensorConfiguration)
            {
                case SensorConfigurationType.OnlyFirstSensorActive:
                    return SensorType.FirstSensor;
                case SensorConfigurationType.OnlySecondSensorActive:
                    return SensorType.SecondSensor;
                case SensorConfigurationType.BothSensorsActive:
                    // Alternation starts with the first sensor because the previous sensor is null
                    // for the first value.
                    return previousSensor == SensorType.FirstSensor ? SensorType.SecondSensor : SensorType.FirstSensor;
                default:
                    throw new ArgumentOutOfRangeException("sensorConfiguration");
            }
        }

        private static double? ConvertRawTemperature(int rawTemperature)
        {
            if (rawTemperature == MissingTemperatureForTimestamp)
            {
                return null;
            }
            // Raw values are tenths of a degree; 235 becomes 23.5.
            return rawTemperature / 10.0;
        }
    }
}
