using System.IO.Ports;

namespace IXSALIA.Journal.TDO200.Communication
{
    /// <summary>
    /// Constant helper class for static TDO200 USB interface constants.
    /// </summary>
    public static class TDO200ConnectionConsts
    {
        /// <summary>
        /// USB vendor and product id of the logger's serial interface.
        /// </summary>
        public const ushort VID = 0x18f7;
        public const ushort PID = 0xe033;
        /// <summary>
        /// 115200 baud, 8 data bits, no parity, one stop bit.
        /// </summary>
        public const int BaudRate = 115200;
        public const Parity DeviceParity = Parity.None;
        public const int Databits = 8;
        public const StopBits DeviceStopBits = StopBits.One;
    }
}
