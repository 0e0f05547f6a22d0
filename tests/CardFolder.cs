using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Xunit;

namespace CPF.Tests
{
    /// <summary>
    /// The in-process tests share the program's static classes: they run one at a time, in a
    /// temporary folder that stands for the SD card, with the engineering log started there.
    /// </summary>
    public class CardFolder
    {
        public readonly string Path;

        public CardFolder()
        {
            Path = Directory.CreateTempSubdirectory("cpf-card").FullName;
            Directory.SetCurrentDirectory(Path);
            File.Copy(System.IO.Path.Combine(AppContext.BaseDirectory, "bench.txt"), "bench.txt");
            CPFUtilities.setStateNames();
            BTConsole.BTSend = false;
            EngrLogger.init();
        }

        /// <summary>
        /// The log is read closed, as the card is read after a run; a new log file follows.
        /// </summary>
        public string ReadLog()
        {
            string fileName = EngrLogger.fileName.ToString();
            EngrLogger.closeFile();
            Thread.Sleep(1000);
            EngrLogger.openFile();
            using (FileStream log = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (StreamReader reader = new StreamReader(log))
                return reader.ReadToEnd();
        }

        private Bench.Pty sensor;

        /// <summary>
        /// When each fp request reached the bench's sensor, in machine time.
        /// </summary>
        public readonly List<TimeSpan> FastPressureRequests = new List<TimeSpan>();

        /// <summary>
        /// A bench device end linked as the port name here; each command it receives, split at
        /// the terminator, goes to the handler.
        /// </summary>
        public Bench.Pty Device(string portName, char? terminator, Action<Bench.Pty, string> handle)
        {
            Bench.Pty device = new Bench.Pty(portName);
            Bench.Program.Listen(device, terminator, command => handle(device, command));
            return device;
        }

        /// <summary>
        /// Starts the SBE41 class on the bench's sensor (COM4 here), once.
        /// </summary>
        public void StartSBE41()
        {
            lock (FastPressureRequests)
            {
                if (sensor != null) return;
                sensor = Device("COM4", '\r', (device, command) =>
                {
                    if (command == "fp")
                        lock (FastPressureRequests) FastPressureRequests.Add(Microsoft.SPOT.Hardware.Utility.GetMachineTime());
                    Bench.Program.SBE41(device, command);
                });
                SBE41.Init();
            }
        }

        public void SetBench(string key, string value)
        {
            Tools.SetBench(Path, key, value);
        }
    }

    [CollectionDefinition("Program statics")]
    public class ProgramStatics : ICollectionFixture<CardFolder>
    {
    }
}
