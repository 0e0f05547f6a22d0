using System;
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

        private int sbe41Requests = -1;

        /// <summary>
        /// Starts the SBE41 class on the bench's sensor (COM4 here), once; counts the fp requests.
        /// </summary>
        public int StartSBE41()
        {
            lock (this)
            {
                if (sbe41Requests < 0)
                {
                    sbe41Requests = 0;
                    Bench.Pty sensor = new Bench.Pty("COM4");
                    Bench.Program.Listen(sensor, '\r', command =>
                    {
                        if (command == "fp") Interlocked.Increment(ref sbe41Requests);
                        Bench.Program.SBE41(sensor, command);
                    });
                    SBE41.Init();
                }
            }
            return sbe41Requests;
        }

        public int SBE41Requests
        {
            get { return sbe41Requests; }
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
