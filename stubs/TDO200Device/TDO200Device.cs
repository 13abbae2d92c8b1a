// A stand-in for the TDO200 device on its serial line. It serves a pseudo-terminal whose slave side is
// linked at a given path, the port name that TDO200.Connect takes, and answers the device's commands
// from a data file. It is not the device's firmware.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Microsoft.Win32.SafeHandles;

namespace Stubs
{
    /// <summary>
    /// Answers the TDO200 commands on a pseudo-terminal, from the data sets of a data file.
    /// </summary>
    public class TDO200Device : IDisposable
    {
        private const int O_RDWR = 2;
        private const int O_NOCTTY = 0x100;
        private const string DataSetMarker = "TDO200 Dataset ";
        private const int HeaderLines = 9;
        private const byte Ack = 0x11;

        private readonly string dataFile;
        private readonly string firmwareVersion;
        private readonly FileStream master;
        private readonly int slaveFd;
        private List<string> dataSets;

        /// <summary>
        /// Opens the pseudo-terminal, links its slave side at the port path and starts answering.
        /// </summary>
        public TDO200Device(string portPath, string dataFile, string firmwareVersion)
        {
            this.dataFile = dataFile;
            this.firmwareVersion = firmwareVersion;
            LoadDataSets();

            var masterFd = posix_openpt(O_RDWR | O_NOCTTY);
            var name = new byte[256];
            if (masterFd < 0 || grantpt(masterFd) != 0 || unlockpt(masterFd) != 0 || ptsname_r(masterFd, name, name.Length) != 0)
            {
                throw new IOException("the pseudo-terminal could not be opened");
            }
            SlavePath = Encoding.ASCII.GetString(name, 0, Array.IndexOf(name, (byte)0));
            master = new FileStream(new SafeFileHandle((IntPtr)masterFd, true), FileAccess.ReadWrite, 1);
            // Kept open so that the master side stays usable while a client closes and opens the port again.
            slaveFd = open(SlavePath, O_RDWR | O_NOCTTY);

            PortPath = portPath;
            File.Delete(portPath);
            File.CreateSymbolicLink(portPath, SlavePath);

            new Thread(Serve) { IsBackground = true }.Start();
        }

        public string PortPath { get; private set; }
        public string SlavePath { get; private set; }

        /// <summary>
        /// The frames received in updater mode, each with its two length bytes.
        /// </summary>
        public List<byte[]> Frames { get; } = new List<byte[]>();

        public void Dispose()
        {
            File.Delete(PortPath);
            close(slaveFd);
            master.Dispose();
        }

        private void LoadDataSets()
        {
            dataSets = File.ReadAllText(dataFile).Split(new[] { DataSetMarker }, StringSplitOptions.RemoveEmptyEntries).ToList();
        }

        private int CountValues()
        {
            return dataSets.Sum(dataSet => dataSet.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries).Length - HeaderLines);
        }

        private void Serve()
        {
            try
            {
                while (true)
                {
                    switch ((char)ReadByte())
                    {
                        case 'V':
                            Answer("V\nFirmware: " + firmwareVersion + "\n");
                            break;
                        case 'L':
                            Answer(dataSets.Any() ? "L\nDatatuples: " + CountValues() + "\n" : "No Data\n");
                            break;
                        case 'R':
                            Answer("R" + string.Concat(dataSets.Select(dataSet => DataSetMarker + dataSet)));
                            break;
                        case 'X':
                            dataSets.Clear();
                            Answer("X");
                            break;
                        case 'D':
                            LoadDataSets();
                            Answer("D");
                            break;
                        case '!':
                            Answer("!");
                            ReceiveFrames();
                            break;
                    }
                }
            }
            catch (IOException)
            {
                // the pseudo-terminal is closed
            }
        }

        /// <summary>
        /// Updater mode: acknowledges each frame, two bytes of length n and then n bytes, until one
        /// of length 0.
        /// </summary>
        private void ReceiveFrames()
        {
            int length;
            do
            {
                var frame = new[] { ReadByte(), ReadByte() };
                length = frame[0] * 256 + frame[1];
                Array.Resize(ref frame, length + 2);
                for (var pos = 2; pos < frame.Length; pos++)
                {
                    frame[pos] = ReadByte();
                }
                Frames.Add(frame);
                Console.WriteLine("frame of {0} bytes", length);
                master.WriteByte(Ack);
                master.Flush();
            } while (length > 0);
        }

        private byte ReadByte()
        {
            var value = master.ReadByte();
            if (value < 0) throw new EndOfStreamException();
            return (byte)value;
        }

        private void Answer(string answer)
        {
            var bytes = Encoding.ASCII.GetBytes(answer);
            master.Write(bytes, 0, bytes.Length);
            master.Flush();
        }

        [DllImport("libc", SetLastError = true)]
        private static extern int posix_openpt(int flags);

        [DllImport("libc", SetLastError = true)]
        private static extern int grantpt(int fd);

        [DllImport("libc", SetLastError = true)]
        private static extern int unlockpt(int fd);

        [DllImport("libc", SetLastError = true)]
        private static extern int ptsname_r(int fd, byte[] buffer, int length);

        [DllImport("libc", SetLastError = true)]
        private static extern int open(string path, int flags);

        [DllImport("libc", SetLastError = true)]
        private static extern int close(int fd);
    }
}
