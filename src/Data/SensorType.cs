/*
 * Identifies which sensor a single data tuple was measured by.
 */
namespace IXSALIA.Journal.TDO200.Communication.Data
{
    public enum SensorType
    {
        FirstSensor = 1,
        SecondSensor = 2
    }
}
