// The bench: stands in for the float's serial devices on pseudo-terminals linked as COM1..COM6 in
// the working folder, then runs the program given on its command line there (its own output to
// cpf.out). COM1 is the console: standard input goes to it a line at a time, and what the program
// sends there is printed. COM2 modem, COM3 motor, COM4 SBE41, COM5 GPS, COM6 optode answer from
// the values in bench.txt.
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;

namespace Bench
{
    public static class Program
    {
        static readonly object printLock = new object();
        static bool pressureUp = true;
        static Timer profileTimer;

        static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.Error.WriteLine("usage: Bench <program> [arguments]   (run in the folder that holds bench.txt)");
                return 2;
            }
            Pty console = new Pty("COM1");
            Pty modem = new Pty("COM2");
            Pty motor = new Pty("COM3");
            Pty sbe41 = new Pty("COM4");
            Pty gps = new Pty("COM5");
            Pty optode = new Pty("COM6");

            Listen(console, null, text => Print(text));
            Listen(modem, '\r', command => Modem(modem, command));
            Listen(motor, ';', command => Print("motor: " + command + ";\n"));
            Listen(sbe41, '\r', command => SBE41(sbe41, command));
            Listen(gps, '\r', command => { if (command == "$PUBX,00*33") gps.Write(Values.Get("pubx") + "\r\n"); });
            Listen(optode, '\r', command => Optode(optode, command));

            ProcessStartInfo start = new ProcessStartInfo(args[0]) { RedirectStandardOutput = true, RedirectStandardError = true };
            for (int i = 1; i < args.Length; i++) start.ArgumentList.Add(args[i]);
            using (FileStream output = new FileStream("cpf.out", FileMode.Create, FileAccess.Write, FileShare.ReadWrite))
            using (Process program = Process.Start(start))
            {
                DataReceivedEventHandler toFile = (s, e) =>
                {
                    if (e.Data == null) return;
                    byte[] line = Encoding.UTF8.GetBytes(e.Data + "\n");
                    lock (output) { output.Write(line, 0, line.Length); output.Flush(); }
                };
                program.OutputDataReceived += toFile;
                program.ErrorDataReceived += toFile;
                program.BeginOutputReadLine();
                program.BeginErrorReadLine();

                Thread input = new Thread(() =>
                {
                    string line;
                    while ((line = Console.In.ReadLine()) != null)
                        console.Write(line + "\r\n");
                }) { IsBackground = true };
                input.Start();

                program.WaitForExit();
                Thread.Sleep(500);
                return program.ExitCode;
            }
        }

        static void Print(string text)
        {
            lock (printLock) Console.Out.Write(text);
        }

        /// <summary>
        /// Reads what the program writes to a port; with a terminator each command, trimmed, goes
        /// to the handler, without one each read as it came.
        /// </summary>
        public static void Listen(Pty port, char? terminator, Action<string> handle)
        {
            Thread reader = new Thread(() =>
            {
                byte[] buffer = new byte[4096];
                StringBuilder pending = new StringBuilder();
                while (true)
                {
                    int n = port.Read(buffer);
                    string text = Encoding.ASCII.GetString(buffer, 0, n);
                    if (terminator == null)
                    {
                        handle(text);
                        continue;
                    }
                    foreach (char c in text)
                    {
                        if (c != terminator.Value)
                        {
                            pending.Append(c);
                            continue;
                        }
                        string command = pending.ToString().Trim();
                        pending.Clear();
                        if (command.Length > 0) handle(command);
                    }
                }
            }) { IsBackground = true };
            reader.Start();
        }

        static void Modem(Pty modem, string command)
        {
            modem.Write(command + "\r\n");
            if (command == "AT+CSQ")
                modem.Write("+CSQ:" + Values.Get("csq") + "\r\n");
            modem.Write("OK\r\n");
        }

        /// <summary>
        /// The pressure as the SBE41 gives it, 8 characters with two decimals, moved by 0.01 up
        /// and down on successive replies as a live sensor's reading moves.
        /// </summary>
        static string PressureLine()
        {
            double pressure = Values.GetDouble("pressure") + (pressureUp ? 0.01 : -0.01);
            pressureUp = !pressureUp;
            return string.Format(CultureInfo.InvariantCulture, "{0,8:F2}", pressure);
        }

        public static void SBE41(Pty sbe41, string command)
        {
            switch (command)
            {
                case "fp":
                    sbe41.Write(PressureLine() + "\r\n");
                    break;
                case "pts":
                    sbe41.Write(PressureLine() + string.Format(CultureInfo.InvariantCulture, ", {0,8:F4}, {1,8:F4}\r\n",
                        Values.GetDouble("temperature"), Values.GetDouble("salinity")));
                    break;
                case "startprofile5":
                    profileTimer = new Timer(o => sbe41.Write(PressureLine() + "\r\n"), null, 2000, 2000);
                    break;
                case "stopprofile":
                    if (profileTimer != null) profileTimer.Dispose();
                    profileTimer = null;
                    sbe41.Write("profile stopped\r\n");
                    break;
                default:
                    sbe41.Write(command + "\r\n");
                    break;
            }
        }

        static void Optode(Pty optode, string command)
        {
            if (command == "Do Sample")
                optode.Write(Values.Get("optode") + "\r\n");
            else if (command == "get all")
                optode.Write(Values.Get("optode") + "\r\n#\r\n");
        }
    }
}
