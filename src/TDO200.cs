/*
 * Drives a TDO200 over a serial port using single-byte commands. Each command checks the port,
 * calls ReadAllBytes and ignores its result, writes its letter, sleeps, then reads the reply and
 * throws IOException when it does not fit. The public Async methods wrap these in cold tasks
 * started on one ConsecutivelyTaskScheduler, so commands from different callers run one after
 * another and never interleave on the port; ReadDataSets calls GetAmountOfDataTuples inside its
 * own task for the same reason. Events are raised synchronously on whichever thread changes the
 * state, which for commands is a thread-pool thread.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using IXSALIA.Journal.TDO200.Communication.Async;
using IXSALIA.Journal.TDO200.Communication.Data;
using IXSALIA.Journal.TDO200.Communication.Events;
using IXSALIA.Journal.TDO200.Communication.FirmwareUpdate;
using IXSALIA.Utils;
using log4net;

namespace IXSALIA.Journal.TDO200.Communication
{
    public class TDO200 : ITDO200
    {
        private const int ReadTimeoutInMs = 25;
        private const int WriteTimeoutInMs = 10;
        private const int DefaultBreakBetweenWriteAndReadInMs = 100;

        private static readonly ILog logger = LogUtils.GetLogger<TDO200>();

        private static readonly TimeSpan timeoutForReceivingAnswerForReadingDataSets = TimeSpan.FromSeconds(2.5);

        /// <summary>
        /// Shared by all Async methods so that only one device command uses the port at a time.
        /// </summary>
        private readonly TaskScheduler taskScheduler = new ConsecutivelyTaskScheduler();
        private SerialPort serialPort;
        private bool isConnected;

        public TDO200()
        {
        }

        public event ConnectionStateEventHandler ConnectionStateChanged;
        public event ReadDataTuplesEventHandler ReadDataTuples;

        /// <summary>
        /// Forwards to the open port; before Connect or after Disconnect serialPort is null, so
        /// both accessors throw NullReferenceException.
        /// </summary>
        public int ReadTimeout
        {
            get { return serialPort.ReadTimeout; }
            set { serialPort.ReadTimeout = value; }
        }

        public int WriteTimeout
        {
            get { return serialPort.WriteTimeout; }
            set { serialPort.WriteTimeout = value; }
        }

        public bool IsConnected
        {
            get { return isConnected; }
            // Every assignment raises ConnectionStateChanged, even if the value does not change,
            // as CheckForConnection does on each failed check.
            private set
            {
                isConnected = value;
                TriggerConnectionStateChangedEvent(value);
            }
        }

        public void Dispose()
        {
            if (serialPort != null)
            {
                serialPort.Dispose();
            }
        }

        public void Connect(string com)
        {
            if (isConnected) throw new InvalidOperationException("the device is already connected");

            // releases the port that a failed open or an unplugged device left behind
            Dispose();

            serialPort = new SerialPort(
                com,
                TDO200ConnectionConsts.BaudRate,
                TDO200ConnectionConsts.DeviceParity,
                TDO200ConnectionConsts.Databits,
                TDO200ConnectionConsts.DeviceStopBits
            ) {ReadTimeout = ReadTimeoutInMs, WriteTimeout = WriteTimeoutInMs};

            // If Open throws, IsConnected stays false and no event is raised.
            serialPort.Open();
            IsConnected = true;
        }

        public void Disconnect()
        {
            if (!isConnected) throw new InvalidOperationException("the device is already disconnected");

            try
            {
                serialPort.Close();
            }
            finally
            {
                // Cleared in finally so a Close that throws still leaves the object disconnected
                // and able to Connect again.
                serialPort = null;
                IsConnected = false;
            }
        }

        /// <summary>
        /// Puts the device in updater mode.
        /// </summary>
        public Task StartBootloaderAsync()
        {
            // Cold task started on the shared scheduler, so it waits behind any command already
            // queued.
            Task task = new Task(() => StartBootloader());
            task.Start(taskScheduler);

            return task;
        }

        /// <summary>
        /// Runs on the caller's thread when called directly; StartBootloaderAsync runs it through
        /// the scheduler instead.
        /// </summary>
        public void StartBootloader()
        {
            CheckForConnection();

            var howToGetIntoUpdaterModus = new byte[] { (byte)'!' };
            StreamUtils.ReadAllBytes(serialPort.BaseStream);
            StreamUtils.WriteBytes(serialPort.BaseStream, howToGetIntoUpdaterModus);

            // The device gets 100 ms to answer before the reply is read in one call.
            Thread.Sleep(DefaultBreakBetweenWriteAndReadInMs);

            var receivedBytes = StreamUtils.ReadAllBytes(serialPort.BaseStream);
            // Success needs a non-empty reply whose first byte is 0x21; any later bytes are
            // ignored.
            if (!receivedBytes.Any() || receivedBytes.First() != 0x21)
            {
                throw new IOException("the bootloader could not be started");
            }
        }

        /// <summary>
        /// Reads all remaining bytes from the serial port.
        /// </summary>
        public IEnumerable<byte> ReadRemaining()
        {
            return StreamUtils.ReadAllBytes(serialPort.BaseStream);
        }

        /// <summary>
        /// Sends a big frame to the TDO200.
        /// </summary>
        /// <param name="frame">The frame to send.</param>
        public void SendFrame(IEnumerable<byte> frame)
        {
            StreamUtils.WriteBytes(serialPort.BaseStream, frame);
        }

        /// <summary>
        /// Reads a single byte from the serial port.
        /// </summary>
        public byte Read()
        {
            // SerialPort.ReadByte throws TimeoutException when nothing arrives within ReadTimeout.
            int value = serialPort.ReadByte();
            if (value == -1) throw new IOException("the single byte could not be read");
            return (byte)value;
        }

        public Task PerformFactoryResetAsync()
        {
            Task task = new Task(() => PerformFactoryReset());
            task.Start(taskScheduler);

            return task;
        }

        private void PerformFactoryReset()
        {
            CheckForConnection();

            var commandForFactoryReset = new byte[] { (byte)'X' };
            StreamUtils.ReadAllBytes(serialPort.BaseStream);
            StreamUtils.WriteBytes(serialPort.BaseStream, commandForFactoryReset);

            Thread.Sleep(1000);
            
            var receivedBytes = StreamUtils.ReadAllBytes(serialPort.BaseStream);
            // Only the first byte must be 'X'; extra bytes are accepted.
            if (receivedBytes.Count() < 1 || receivedBytes.First() != 'X')
            {
                throw new IOException("the factory reset could not be performed");
            }
        }

        /// <summary>
        /// Reads all measured data sets from the TDO200.
        /// </summary>
        public Task<IEnumerable<DataSet>> ReadDataSetsAsync()
        {
            Task<IEnumerable<DataSet>> task = new Task<IEnumerable<DataSet>>(() => ReadDataSets());
            task.Start(taskScheduler);

            return task;
        }

        private IEnumerable<DataSet> ReadDataSets()
        {
            CheckForConnection();

            // Asked first so the loop below knows when it has everything; a device reporting "No
            // Data" yields 0 here.
            var amountOfDataTuples = GetAmountOfDataTuples();
            var commandForReadingDataSets = new byte[] { (byte)'R' };
            StreamUtils.ReadAllBytes(serialPort.BaseStream);
            StreamUtils.WriteBytes(serialPort.BaseStream, commandForReadingDataSets);

            Thread.Sleep(DefaultBreakBetweenWriteAndReadInMs);
            
            IList<byte> receivedBytes = new List<byte>();
 
            // reading process for data sets from the device
            var lastDate = DateTime.Now;
            int alreadyReceivedDataTuples;
            do
            {
                // A fresh 5000-byte buffer per pass; only the amountRead bytes are kept.
                var bytes = new byte[5000];
                int amountRead;

                try
                {
                    // With the port's ReadTimeout, 25 ms unless changed, an idle port throws
                    // TimeoutException, which counts as zero bytes so the loop keeps polling.
                    amountRead = serialPort.BaseStream.Read(bytes, 0, bytes.Length);
                }
                catch (TimeoutException)
                {
                    amountRead = 0;
                }

                var receivedBytesInThisLoopStep = bytes.Take(amountRead).ToList();

                if (receivedBytesInThisLoopStep.Any())
                {
                    // Only a pass that received bytes moves the deadline, so the 2.5 s limit
                    // counts silence, not total time.
                    lastDate = DateTime.Now;
                }

                ListUtils.AddRange(receivedBytes, receivedBytesInThisLoopStep);

                // Every pass reparses all bytes received so far, so a data set that is still
                // arriving counts with whatever tuples it already yields.
                var dataSetsSoFar = DataSet.GenerateFromReadDataSetsAnswerBytes(receivedBytes);
                alreadyReceivedDataTuples = dataSetsSoFar.SelectMany(dataSet => dataSet.DataTuples).Count();
                // Example: 50 of 200 expected tuples gives 0.25. If the device reported zero
                // tuples the ratio is NaN, and the check below returns on the first pass.
                var relativeAmountOfDataTuples = (double)alreadyReceivedDataTuples / amountOfDataTuples;
                TriggerReadDataTuplesEvent(relativeAmountOfDataTuples);

                // break the loop when we get all messages on receivedBytes
                if (amountOfDataTuples <= alreadyReceivedDataTuples)
                {
                    // A final 1 is sent so listeners see completion even when more tuples arrived
                    // than expected.
                    TriggerReadDataTuplesEvent(1);
                    return dataSetsSoFar;
                }

                Thread.Sleep(WriteTimeoutInMs);
            } while (lastDate + timeoutForReceivingAnswerForReadingDataSets > DateTime.Now);

            // Reached only after 2.5 s without any new byte while still short of the expected
            // count.
            throw new IOException(string.Format("the data sets could not be read (expected tuples: {0}, received tuples: {1})",
                                                amountOfDataTuples, alreadyReceivedDataTuples));
        }

        /// <summary>
        /// Reads the firmware version of the TDO200.
        /// </summary>
        public Task<string> ReadFirmwareVersionAsync()
        {
            Task<string> task = new Task<string>(() => ReadFirmwareVersion());
            task.Start(taskScheduler);

            return task;
        }

        private string ReadFirmwareVersion()
        {
            CheckForConnection();

            logger.Info("firmware version will be read");

            var commandForReadingVersionString = new byte[] { (byte)'V' };
            StreamUtils.ReadAllBytes(serialPort.BaseStream);
            StreamUtils.WriteBytes(serialPort.BaseStream, commandForReadingVersionString);

            Thread.Sleep(DefaultBreakBetweenWriteAndReadInMs);

            var receivedBytes = StreamUtils.ReadAllBytes(serialPort.BaseStream);
            logger.Debug(string.Format("raw firmware version string received: {0}", ByteUtils.ToHexString(receivedBytes)));
            var received = Encoding.UTF8.GetString(receivedBytes.ToArray());

            received = received.Trim(new[] { ' ', '\n' });
            if (received.Length < 12)
            {
                throw new IOException("the firmware version could not be read");
            }

            // The first 12 characters are dropped and the rest is the version, so a reply of
            // exactly 12 characters gives an empty string and 20 characters give the last 8.
            return received.Substring(12, received.Length - 12);
        }

        /// <summary>
        /// Reads the amount of data tuples which are available on the TDO200.
        /// </summary>
        /// <returns>The amount of available measured device tuples inside of the datasets.</returns>
        public Task<int> GetAmountOfDataTuplesAsync()
        {
            Task<int> task = new Task<int>(() => GetAmountOfDataTuples());
            task.Start(taskScheduler);

            return task;
        }

        private int GetAmountOfDataTuples()
        {
            CheckForConnection();

            var commandForReadingAmountOfDataTuples = new byte[] { (byte)'L' };
            StreamUtils.ReadAllBytes(serialPort.BaseStream);
            StreamUtils.WriteBytes(serialPort.BaseStream, commandForReadingAmountOfDataTuples);
            Thread.Sleep(DefaultBreakBetweenWriteAndReadInMs);

            var receivedBytes = StreamUtils.ReadAllBytes(serialPort.BaseStream);
            string received = Encoding.UTF8.GetString(receivedBytes.ToArray());

            // there is no data
            if (received.Contains("No Data"))
            {
                // Checked before the length test, so a "No Data" reply is not an error.
                return 0;
            }

            // received bytes should start with L .. 14 prefix bytes, at least one digit of the number and a trailing byte
            if (receivedBytes.Count() < 16 || receivedBytes.First() != 'L')
            {
                throw new IOException("the amount of data tuples could not be gotten");
            }

            // Example: a 20-byte reply starting with 'L' has 14 prefix bytes, 5 number bytes and 1
            // trailing byte, so count is 20 - 14 - 1 = 5 and those five bytes are parsed as the
            // number.
            var count = receivedBytes.Count() - 14 - 1;
            var correspondingValue = new byte[count];
            Array.Copy(receivedBytes.ToArray(), 14, correspondingValue, 0, count);
            // A non-numeric slice makes int.Parse throw FormatException rather than IOException.
            return int.Parse(Encoding.UTF8.GetString(correspondingValue));
        }

        public Task RestoreMeasureDataAsync()
        {
            Task task = new Task(() => RestoreMeasureData());
            task.Start(taskScheduler);

            return task;
        }

        private void RestoreMeasureData()
        {
            CheckForConnection();

            var commandForRestoreMeasureData = new byte[] { (byte)'D' };
            StreamUtils.ReadAllBytes(serialPort.BaseStream);
            StreamUtils.WriteBytes(serialPort.BaseStream, commandForRestoreMeasureData);

            // Waits two seconds, the longest pause of the commands, before reading the reply.
            Thread.Sleep(2000);

            var receivedBytes = StreamUtils.ReadAllBytes(serialPort.BaseStream);
            // Unlike the other checks, the reply must be exactly one byte, 'D'.
            if (receivedBytes.Count() != 1 || receivedBytes.Single() != 'D')
            {
                throw new IOException("the measure data could not be restored");
            }
        }

        private void CheckForConnection()
        {
            // A port that is missing or no longer open is reported by setting IsConnected to
            // false, which raises ConnectionStateChanged, before throwing.
            if (serialPort == null || !serialPort.IsOpen)
            {
                IsConnected = false;
                throw new IOException("only available if connected to the device");
            }
        }

        /// <summary>
        /// Handlers run synchronously on the thread that changed the state, and an exception from
        /// one escapes into that caller, such as Connect after the port is already open.
        /// </summary>
        private void TriggerConnectionStateChangedEvent(bool isConnected)
        {
            if (ConnectionStateChanged != null)
            {
                ConnectionStateChanged(this, new ConnectionStateEventArgs(isConnected));
            }
        }

        /// <summary>
        /// Called from ReadDataSets on the scheduler's pool thread, so handlers run there and the
        /// next poll waits until they return.
        /// </summary>
        private void TriggerReadDataTuplesEvent(double relativeAmountOfReadDataTuplesInPercent)
        {
            if (ReadDataTuples != null)
            {
                ReadDataTuples(this, new ReadDataTuplesEventArgs(relativeAmountOfReadDataTuplesInPercent));
            }
        }
    }
}
