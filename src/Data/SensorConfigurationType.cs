/*
 * Which sensors recorded a data set, read from its header.
 */
namespace IXSALIA.Journal.TDO200.Communication.Data
{
    public enum SensorConfigurationType
    {
        BothSensorsActive = 0,
        OnlyFirstSensorActive = 1,
        OnlySecondSensorActive = 2
    }
}
