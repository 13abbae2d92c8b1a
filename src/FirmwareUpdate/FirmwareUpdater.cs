/*
 * Sends a firmware image to a device in updater mode on a BackgroundWorker thread. Start runs
 * UpdateFirmware, which widens the port timeouts, turns the hex text file into bytes and sends it
 * frame by frame, requiring one acknowledge byte after each frame before reporting progress. Both
 * public events forward to the worker's own events, so an exception thrown during the update
 * reaches callers as the completed event's Error.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Threading;

namespace IXSALIA.Journal.TDO200.Communication.FirmwareUpdate
{
    public class FirmwareUpdater
    {
        public const int WaitForStartingBootloaderInMs = 1500;
        public const int WaitBetweenFrames = 100;
        public const byte Ack = 0x11;

        private const int ReadTimeoutForFirmwareUpdate = 2500;
        private const int WriteTimeoutForFirmwareUpdate = 250;

        public readonly FileInfo FirmwareFile;

        private readonly ITDO200 device;
        private BackgroundWorker updater;

        public FirmwareUpdater(ITDO200 device, FileInfo firmwareFile)
        {
            this.device = device;
            FirmwareFile = firmwareFile;

            updater = new BackgroundWorker();
            updater.WorkerReportsProgress = true;
            updater.DoWork += Updater_DoWork;
        }

        public event ProgressChangedEventHandler ProgressChanged
        {
            add { updater.ProgressChanged += value; }
            remove { updater.ProgressChanged -= value; }
        }

        public event RunWorkerCompletedEventHandler FirmwareUpdateCompleted
        {
            add { updater.RunWorkerCompleted += value; }
            remove { updater.RunWorkerCompleted -= value; }
        }

        public void Start()
        {
            // RunWorkerAsync throws InvalidOperationException while the worker is busy, so two
            // updates cannot overlap.
            updater.RunWorkerAsync();
        }

        private void Updater_DoWork(object sender, DoWorkEventArgs e)
        {
            UpdateFirmware();
        }

        private void UpdateFirmware()
        {
            device.ReadRemaining();
            var prevRead = device.ReadTimeout;
            var prevWrite = device.WriteTimeout;

            try
            {
                // Set inside try so the finally restores the previous timeouts even when a frame
                // fails.
                device.ReadTimeout = ReadTimeoutForFirmwareUpdate;
                device.WriteTimeout = WriteTimeoutForFirmwareUpdate;

                device.ReadRemaining();

                var bytes = ReadFirmwareFile();

                int frameLength = 0;
                // Each frame starts with a big-endian two-byte length of what follows, and
                // frameLength adds those two bytes: a prefix 00 10 sends 18 bytes and moves pos by
                // 18; for a 180-byte image that frame reports 18*100/180 = 10 percent.
                for (int pos = 0; pos < bytes.Length; pos += frameLength)
                {
                    // extract the 2-byte length value
                    frameLength = (bytes[pos]*256 + bytes[pos + 1]) + 2;

                    // report the progress
                    var percentFinished = (pos + frameLength)*100/bytes.Length;

                    byte[] frame = new byte[frameLength];
                    // A length reaching past the end of the image makes this copy throw, ending
                    // the update.
                    Array.Copy(bytes, pos, frame, 0, frameLength);

                    device.SendFrame(frame);

                    Thread.Sleep(WaitBetweenFrames);

                    var answer = device.Read();

                    Thread.Sleep(WaitBetweenFrames);

                    // Any reply other than Ack aborts the update with IOException.
                    if (answer != Ack)
                        throw new IOException("Das Firmware-Update konnte nicht durchgeführt werden.");

                    updater.ReportProgress(percentFinished);
                }

                Thread.Sleep(WaitForStartingBootloaderInMs);

                device.ReadRemaining();
            }
            finally
            {
                device.ReadTimeout = prevRead;
                device.WriteTimeout = prevWrite;
            }

            updater.ReportProgress(100);
        }

        private byte[] ReadFirmwareFile()
        {
            if (!File.Exists(FirmwareFile.FullName))
                throw new FileNotFoundException(FirmwareFile.FullName);

            string content;
            using (StreamReader reader = new StreamReader(FirmwareFile.FullName))
            {
                content = reader.ReadToEnd();
            }

            // create byte array for content
            var bytes = new byte[content.Length / 2];

            for (int pos = 0; pos < content.Length / 2; pos++)
            {
                // Each character pair is one hex byte, so "0010AB" gives 00, 10, AB; an odd last
                // character is ignored, and a non-hex character inside a pair, such as a line
                // break, throws FormatException.
                bytes[pos] = byte.Parse(content.Substring(pos * 2, 2), NumberStyles.AllowHexSpecifier);
            }

            return bytes;
        }
    }
}
