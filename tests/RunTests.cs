/*
 * Runs the built program as a separate process through FloatRun and watches its log and console.
 * WaitFor takes the text and a number of seconds to wait. Passing the position from an earlier
 * match makes later waits look only after it, which checks the order of events. Bench values set
 * before Run are in place from start-up, while values set later change readings during the run.
 * Each test expects the program to exit with code 0.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace CPF.Tests
{
    /// <summary>
    /// The state machine, run through the built program and the bench. Each class runs beside
    /// the others; the program's timeouts are real seconds.
    /// </summary>
    public class StartUpRunTests
    {
        [Fact]
        public void StartUpIsLoggedAndConsoleCommandsAreTaken()
        {
            using (FloatRun run = new FloatRun().Run())
            {
                int at = run.WaitFor("Init Mission    \tState Entry", 90);
                // An unknown command, which draws "Invalid command, try again" on the console
                // before $EXIT ends the program.
                run.Type("$FOO");
                run.WaitFor("Processing Console Command: FOO", 20, at);
                run.Type("$EXIT");
                run.WaitFor("Processing Console Command: EXIT", 20, at);
                Assert.Equal(0, run.Exit());
                Assert.Contains("Invalid command, try again", run.Console);

                string log = File.ReadAllText(run.LogFiles.Single());
                // The log opens with its column header row.
                Assert.StartsWith("Date\tTime\tState\tComment\tPressure\t", log);
                foreach (string record in new[] { "File Name = \\SD\\", "Volume Total Size:", "PlatVel/Depth PID K = 80  0.6",
                    "Target anchor depth = 60", "Intialize Elmo", "Recovery mode = True", "Ascend table 18 Depth",
                    "Intialize SBE41", "A3LA Message\t\t\t\t\tAT+SBDD2", "PTH Message\t\t\t\t\t\t1014.000000\t42.500000",
                    "CN0254 Message\t\t62.00", "Init Mission    \tState Entry", "Exit            \tState Entry" })
                    Assert.Contains(record, log);
                // The motor was stopped at start: JV=0 then ST.
                Assert.Contains("motor: JV=0;\nmotor: BG;\nmotor: ST;", run.Console);
            }
        }
    }

    public class EmergencyRunTests
    {
        [Fact]
        public void LowBusVoltsSendTheFloatUpUntilTheBellowsReachSurfacePosition()
        {
            using (FloatRun run = new FloatRun())
            {
                // Set before start, so the first bus voltage reading is already below the
                // threshold.
                run.SetBench("adc1", "17000");
                run.Run();
                int at = run.WaitFor("Battery Bus Voltage below threshold, beginning Emergency Ascend", 90);
                run.WaitFor("EmergencyAscend \tState Entry", 20, at);
                // Bellows at 62: extend towards 64..66.
                run.WaitFor("EmergencyAscend \tdepthNum = -1,,,Extending", 20, at);
                run.WaitForConsole("motor: JV=30000;", 20);
                // Both channels change while the motor is extending, and the state is then
                // expected to end and hand over to SurfaceOps.
                run.SetBench("adc1", "15043");
                run.SetBench("adc0", "17316");
                at = run.WaitFor("Exiting Emergency Ascend State", 30, at);
                run.WaitFor("SurfaceOps      \tState Entry", 20, at);
                Assert.Equal(0, run.Exit());
            }
        }
    }

    public class SurfaceOpsRunTests
    {
        [Fact]
        public void GoAtPreMissionDelaySendsTelemetryWithSignalQualityAndFix()
        {
            using (FloatRun run = new FloatRun())
            {
                // Signal quality and the fix are set before start so the first replies carry them.
                // The A3LA message below joins "SQ = 3" with the fix text.
                run.SetBench("csq", "3");
                run.SetBench("pubx", "$PUBX,00,081350.00,4717.1136,N,00833.9159,E,546.6,G3,2.1,2.0,0.0,77.5,0.0,,0.9,1.2,0.8,7,0,0*4F");
                run.Run();
                // The wait is longer than in the other runs because PreMissionDelay comes after
                // the whole start-up.
                int at = run.WaitFor("PreMissionDelay \tState Entry", 240);
                run.Type("$GO");
                at = run.WaitFor("SurfaceOps      \tState Entry", 20, at);
                // The expected order in SurfaceOps is: the optode reading, SBDD2 sent, the fix
                // requested and logged, signal quality read, the combined message logged, then
                // SBDDI sent.
                run.WaitFor("Optode Message\t\t\t\t\t\t\t\t\t\t\t\tMEASUREMENT 4330", 10, at);
                at = run.WaitFor("Sent SBDD2", 10, at);
                at = run.WaitFor("Sent getPUBX", 10, at);
                at = run.WaitFor("EVK7 GPS Message\t\t\t\t$PUBX,00,", 10, at);
                at = run.WaitFor("+CSQ:3", 20, at);
                at = run.WaitFor("A3LA Message\t\t\t\t\tSQ = 3,$PUBX,00,081350.00,4717.1136,N,00833.9159,E,546.6,G3,2.1,2.0,0.0,77.5,0.0,,0.9,1.2,0.8,7,0,0*4F", 40, at);
                run.WaitFor("Sent SBDDI", 20, at);
                Assert.Equal(0, run.Exit());
            }
        }
    }
}
