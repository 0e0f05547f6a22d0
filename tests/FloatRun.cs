using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using Xunit;

namespace CPF.Tests
{
    /// <summary>
    /// The built program run as the operators run it: with the bench, in a folder of its own that
    /// holds bench.txt (and the card's files), commands typed on the console.
    /// </summary>
    sealed class FloatRun : IDisposable
    {
        public readonly string Folder;
        private Process bench;
        private readonly StringBuilder console = new StringBuilder();

        public FloatRun(string missionFile = null)
        {
            Folder = Directory.CreateTempSubdirectory("cpf-run").FullName;
            File.Copy(Path.Combine(AppContext.BaseDirectory, "bench.txt"), Path.Combine(Folder, "bench.txt"));
            if (missionFile != null)
                File.WriteAllText(Path.Combine(Folder, @"\SD\mission.dat"), missionFile);
        }

        public FloatRun Run()
        {
            ProcessStartInfo start = new ProcessStartInfo("dotnet") { WorkingDirectory = Folder, RedirectStandardInput = true, RedirectStandardOutput = true };
            foreach (string arg in new[] { Path.Combine(AppContext.BaseDirectory, "Bench.dll"), "dotnet", Path.Combine(AppContext.BaseDirectory, "CPF.dll") })
                start.ArgumentList.Add(arg);
            Process process = Process.Start(start);
            process.OutputDataReceived += (s, e) => { if (e.Data != null) lock (console) console.Append(e.Data).Append('\n'); };
            process.BeginOutputReadLine();
            bench = process;
            return this;
        }

        public void Type(string line)
        {
            bench.StandardInput.WriteLine(line);
            bench.StandardInput.Flush();
        }

        public void SetBench(string key, string value)
        {
            Tools.SetBench(Folder, key, value);
        }

        /// <summary>
        /// What the console showed: the bench prints the console port and the motor commands.
        /// </summary>
        public string Console
        {
            get { lock (console) return console.ToString(); }
        }

        /// <summary>
        /// The program's own output, where every log record is printed as it is written.
        /// </summary>
        public string Output
        {
            get
            {
                string path = Path.Combine(Folder, "cpf.out");
                if (!File.Exists(path)) return "";
                using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (StreamReader reader = new StreamReader(stream))
                    return reader.ReadToEnd();
            }
        }

        /// <summary>
        /// The engineering log files on the card.
        /// </summary>
        public string[] LogFiles
        {
            get { return Directory.GetFiles(Folder, @"\SD\2*"); }
        }

        /// <summary>
        /// Waits until the text stands in the program's output after the given position; returns
        /// the position after it.
        /// </summary>
        public int WaitFor(string text, int seconds, int from = 0)
        {
            Stopwatch waited = Stopwatch.StartNew();
            while (waited.Elapsed.TotalSeconds < seconds)
            {
                int at = Output.IndexOf(text, from, StringComparison.Ordinal);
                if (at >= 0) return at + text.Length;
                Assert.False(bench.HasExited, "the program ended before: " + text);
                Thread.Sleep(500);
            }
            throw new TimeoutException("not seen in " + seconds + " s: " + text + "\n" + Tail(Output));
        }

        /// <summary>
        /// Waits until the text stands on the console; what the bench prints comes later than the
        /// program's own log record of it.
        /// </summary>
        public void WaitForConsole(string text, int seconds)
        {
            Stopwatch waited = Stopwatch.StartNew();
            while (!Console.Contains(text, StringComparison.Ordinal))
            {
                if (waited.Elapsed.TotalSeconds >= seconds)
                    throw new TimeoutException("not seen on the console in " + seconds + " s: " + text + "\n" + Tail(Console));
                Thread.Sleep(500);
            }
        }

        /// <summary>
        /// From start-up through the surface and autoballast into Descend, as the operators take
        /// the float: GO at PreMissionDelay and in SurfaceOps, the bellows brought to 50, the
        /// pressure rising past 0.2. Returns the position after the Descend state entry.
        /// </summary>
        public int DescendFromSurface()
        {
            int at = WaitFor("PreMissionDelay \tState Entry", 240);
            Type("$GO");
            at = WaitFor("SurfaceOps      \tState Entry", 20, at);
            Type("$GO");
            at = WaitFor("AB Set Fast     \tState Entry", 90, at);
            SetBench("adc0", "20770");
            at = WaitFor("AB Retract Slow \tState Entry", 20, at);
            SetBench("pressure", "0.5");
            return WaitFor("Descend         \tState Entry", 30, at);
        }

        public int Exit()
        {
            Type("$EXIT");
            Assert.True(bench.WaitForExit(30000), "the program did not end on $EXIT");
            bench.WaitForExit();
            return bench.ExitCode;
        }

        private static string Tail(string text)
        {
            return text.Length > 3000 ? text.Substring(text.Length - 3000) : text;
        }

        public void Dispose()
        {
            if (bench != null && !bench.HasExited)
                bench.Kill(true);
            try { Directory.Delete(Folder, true); } catch (IOException) { }
        }
    }
}
