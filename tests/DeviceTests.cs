/*
 * Drives the program's console and motor code against bench pseudo-terminals and checks what
 * crosses each port. Console bytes written to the bench must come back as framed records on
 * Program.sQueue, and console output must appear only while BTSend is set. The PID tests call
 * BuoyancyControl.PIDPlatformVelocity and use MotorCommandsAfter to capture the motor commands
 * each step produces. All of them touch static program state, so the class sits in the "Program
 * statics" collection and does not run alongside the other classes in it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using Xunit;

namespace CPF.Tests
{
    /// <summary>
    /// The console and the motor, through the program's own classes on the bench's ports.
    /// </summary>
    [Collection("Program statics")]
    public class DeviceTests
    {
        private readonly CardFolder card;
        /// <summary>
        /// Static because xUnit builds a new instance for each test, while the motor port is opened
        /// only once per run. The handler can add entries while a test reads them, hence the locks.
        /// </summary>
        private static readonly List<string> motorCommands = new List<string>();
        private static bool motorStarted;

        public DeviceTests(CardFolder card)
        {
            this.card = card;
        }

        /// <summary>
        /// Opens the motor port on first use only. It waits 300 ms so output from earlier steps
        /// lands before the list is cleared, runs the action, then waits again so the action's
        /// commands are captured. The bench splits motor traffic at ';' and the handler adds it
        /// back, so each entry reads like "BG;".
        /// </summary>
        private string[] MotorCommandsAfter(Action action)
        {
            if (!motorStarted)
            {
                card.Device("COM3", ';', (device, command) => { lock (motorCommands) motorCommands.Add(command + ";"); });
                Elmo.init();
                motorStarted = true;
            }
            Thread.Sleep(300);
            lock (motorCommands) motorCommands.Clear();
            action();
            Thread.Sleep(300);
            lock (motorCommands) return motorCommands.ToArray();
        }

        [Fact]
        public void ConsoleLinesAreFramedIntoCommands()
        {
            StringBuilder received = new StringBuilder();
            Bench.Pty console = card.Device("COM1", null, (device, text) => { lock (received) received.Append(text); });
            BTConsole.OpenConsolePort();
            // Empties records left by earlier tests so only this test's lines are counted.
            lock (Program.sQueue) while (Program.sQueue.Count > 0) Program.sQueue.Dequeue();

            // The first write has no line end. The expected "$GO\r\n" shows that the partial "$G"
            // is held and joined with the next write.
            console.Write("$G");
            Thread.Sleep(200);
            console.Write("O\r\n$UPENGR\r\n");
            Thread.Sleep(500);
            List<string> commands = new List<string>();
            while (Program.sQueue.Count > 0)
            {
                StructQueue.qStruct record = Program.sQueue.Dequeue();
                // Records are zero-padded byte arrays, hence the trim below.
                if (record.qRecordType == StructQueue.QRecordType.BTConsole)
                    commands.Add(Encoding.ASCII.GetString(record.byteArray).TrimEnd('\0'));
            }
            Assert.Equal(new[] { "$GO\r\n", "$UPENGR\r\n" }, commands);

            // Lines go out only while BTSend is set.
            BTConsole.SendLine(new StringBuilder("not sent\n"));
            BTConsole.BTSend = true;
            BTConsole.SendLine(new StringBuilder("sent\n"));
            BTConsole.BTSend = false;
            Thread.Sleep(300);
            lock (received) Assert.Equal("sent\n", received.ToString());
        }

        [Fact]
        public void PidStepDrivesTheBellowsMotor()
        {
            BuoyancyControl.PIDLogValues pid = new BuoyancyControl.PIDLogValues();
            string[] commands = MotorCommandsAfter(() =>
            {
                BuoyancyControl.resetPVPID();
                // Sinking too slowly: pull the bellows in. P = 80 * (-0.1 - 0) = -8.
                pid = BuoyancyControl.PIDPlatformVelocity(-0.1, 0.0);
            });
            Assert.Equal(-8.0, pid.u, 9);
            Assert.Equal(-16000.0, pid.uCPS, 9);
            Assert.Equal(-80.0 * 3.0 / 50000.0 * 0.1, pid.I, 12);
            // -8 becomes -16000, which is 2000 counts for each unit of u. The same factor turns
            // the next step's output into JV=4799.
            Assert.Equal(new[] { "MO=1;", "JV=-16000;", "BG;" }, commands);

            commands = MotorCommandsAfter(() => pid = BuoyancyControl.PIDPlatformVelocity(-0.1, -0.05));
            // y1 = 0.6 * -0.05; the derivative of the falling y1 outweighs P: u = -5.6 + 8 + I.
            Assert.Equal(-0.03, pid.y1, 12);
            Assert.Equal(0.0, pid.y2, 12);
            // The -0.00048 is the integral carried over from the first step. 2.39952 times 2000 is
            // 4799.04, sent as 4799.
            Assert.Equal(2.4 - 0.00048, pid.u, 9);
            Assert.Equal(new[] { "MO=1;", "JV=4799;", "BG;" }, commands);
        }

        [Fact]
        public void PidOutputIsLimitedAndZeroStopsTheMotor()
        {
            BuoyancyControl.PIDLogValues pid = new BuoyancyControl.PIDLogValues();
            string[] commands = MotorCommandsAfter(() =>
            {
                BuoyancyControl.resetPVPID();
                pid = BuoyancyControl.PIDPlatformVelocity(1.0, 0.0);
            });
            // v = 80 is cut to 50; the integral winds back by h/Tt * (u - v).
            Assert.Equal(80.0, pid.v, 9);
            // The integral becomes 0.0048 - 0.9 = -0.8952. JV then gets 50 * 2000 = 100000.
            Assert.Equal(50.0, pid.u, 9);
            Assert.Equal(80.0 * 3.0 / 50000.0 + 3.0 / 100.0 * -30.0, pid.I, 12);
            Assert.Equal("JV=100000;", commands[1]);

            commands = MotorCommandsAfter(() =>
            {
                BuoyancyControl.resetPVPID();
                pid = BuoyancyControl.PIDPlatformVelocity(0.0, 0.0);
            });
            Assert.Equal(0.0, pid.uCPS);
            // A zero output still sends JV=0 and BG, then follows them with ST; and MO=0;, and
            // Elmo.motorStopped is set.
            Assert.Equal(new[] { "MO=1;", "JV=0;", "BG;", "ST;", "MO=0;" }, commands);
            Assert.True(Elmo.motorStopped);
        }
    }
}
