/*
 * Contract for talking to one TDO200 over a serial port: connect and disconnect with a state
 * event, adjustable port timeouts, raw byte access used by FirmwareUpdater while the device is in
 * updater mode, and task-returning device commands.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using IXSALIA.Journal.TDO200.Communication.Data;
using IXSALIA.Journal.TDO200.Communication.Events;
using IXSALIA.Journal.TDO200.Communication.FirmwareUpdate;

namespace IXSALIA.Journal.TDO200.Communication
{
    public interface ITDO200 : IDisposable
    {
        event ConnectionStateEventHandler ConnectionStateChanged;
        event ReadDataTuplesEventHandler ReadDataTuples;

        int ReadTimeout { get; set; }
        int WriteTimeout { get; set; }

        bool IsConnected { get; }

        void Connect(string com);
        void Disconnect();

        // updater mode related methods
        Task StartBootloaderAsync();
        /// <summary>
        /// FirmwareUpdater calls this to drop pending input before and after sending frames.
        /// </summary>
        IEnumerable<byte> ReadRemaining();
        void SendFrame(IEnumerable<byte> frame);
        byte Read();

        Task PerformFactoryResetAsync();

        Task<IEnumerable<DataSet>> ReadDataSetsAsync();
        Task<string> ReadFirmwareVersionAsync();
        Task<int> GetAmountOfDataTuplesAsync();
        Task RestoreMeasureDataAsync();
    }
}
