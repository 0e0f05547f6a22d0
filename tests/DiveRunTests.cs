/*
 * Two end-to-end runs of the built program with the bench, each driven from the surface into
 * Descend and steered by rewriting the bench's pressure. Each expected log record is awaited in
 * order from the position after the last one, so a record from an earlier state cannot satisfy a
 * later wait. The dive run checks both park rows down and up, the rollover of the engineering log
 * at the next profile, and its upload on the console. The seabed run holds the pressure short of
 * the park depth and expects anchoring, then an ascent.
 */
using System;
using System.Globalization;
using System.IO;
using System.Threading;
using Xunit;

namespace CPF.Tests
{
    public class DiveRunTests
    {
        /// <summary>
        /// Descending parks 20 s at 10 dbar, then 10 s at 12. Rising, the rows at 8 and 6 park 10 s
        /// each and the last two do not park.
        /// </summary>
        internal const string Mission = @"{
  ""recoveryMode"": true,
  ""samplePeriod"": ""00:00:10"",
  ""descendTable"": [ { ""depth"": 10, ""PV"": 0.1, ""sampleList"": 7, ""parkTime"": ""00:00:20"" },
                      { ""depth"": 12, ""PV"": 0.1, ""sampleList"": 7, ""parkTime"": ""00:00:10"" } ],
  ""ascendTable"": [ { ""depth"": 8, ""PV"": 0.1, ""sampleList"": 7, ""parkTime"": ""00:00:10"" },
                     { ""depth"": 6, ""PV"": 0.1, ""sampleList"": 7, ""parkTime"": ""00:00:10"" },
                     { ""depth"": 4, ""PV"": 0.1, ""sampleList"": 7, ""parkTime"": ""00:00:00"" },
                     { ""depth"": 0, ""PV"": 0.1, ""sampleList"": 7, ""parkTime"": ""00:00:00"" } ]
}";

        /// <summary>
        /// The float bobs a few tenths about the depth, so that it is not taken to lie on the
        /// seabed, until the park period there has ended. Returns where its end stands in the
        /// program's output.
        /// </summary>
        private static int ParkAt(FloatRun run, double depth, int at)
        {
            // At 3 s a try, 40 tries give about two minutes before the test fails.
            for (int i = 0; ; i++)
            {
                int end = run.Output.IndexOf("Exiting Park Period", at, StringComparison.Ordinal);
                // The start of the match is returned, not its end, so a caller passing end + 1
                // skips this record and finds the next one.
                if (end >= 0) return end;
                Assert.True(i < 40, "no end of park at " + depth);
                // Depth 10 gives 9.7, 10.3, 9.7 and so on.
                run.SetBench("pressure", (depth + (i % 2 == 0 ? -0.3 : 0.3)).ToString(CultureInfo.InvariantCulture));
                Thread.Sleep(3000);
            }
        }

        [Fact]
        public void OneDiveFromSurfaceToTheNextProfile()
        {
            using (FloatRun run = new FloatRun(Mission).Run())
            {
                int at = run.DescendFromSurface();

                // Down to the park depth, park there, then the second park row, deeper.
                foreach (string pressure in new[] { "2", "4", "6", "8" })
                {
                    run.SetBench("pressure", pressure);
                    Thread.Sleep(3000);
                }
                int parked = ParkAt(run, 10, at);
                int secondParked = ParkAt(run, 12, parked + 1);
                // The second row's park must start between the first and second park ends.
                Assert.Contains("Descend         \tStarting park period = 00:00:10", run.Output.Substring(parked, secondParked - parked));
                string descent = run.Output.Substring(at);
                Assert.Contains("Descend         \tVel PID Values", descent);
                Assert.Contains("Starting park period = 00:00:20", descent);
                Assert.DoesNotContain("Bottom detected", descent);
                // Any non-zero jump value, of either sign, must have reached the motor.
                Assert.Matches("motor: JV=-?[1-9][0-9]*;", run.Console);

                // From here on each wait returns the position after its text, and that position
                // becomes the start of the next wait.
                at = run.WaitFor("Ascend          \tState Entry", 20, at);
                at = run.WaitFor("CP Profile should be started", 60, at);
                // Two park rows on the way up, each with its own park period.
                run.SetBench("pressure", "8");
                at = run.WaitFor("Ascend          \tdepthNum = 1,", 40, at);
                run.SetBench("pressure", "6");
                at = run.WaitFor("Ascend          \tStarting park period = 00:00:10", 20, at);
                at = run.WaitFor("Ascend          \tdepthNum = 2,", 30, at);
                run.SetBench("pressure", "3");
                at = run.WaitFor("Ascend          \tdepthNum = 3,", 20, at);
                run.SetBench("pressure", "1");
                at = run.WaitFor("Init Profile    \tState Entry", 30, at);
                run.SetBench("adc0", "18006");
                // The position just past the label is kept, so the first line from there on is the
                // old file's name.
                int closing = run.WaitFor("Closing old engr log file: ", 30, at);
                at = run.WaitFor("Opened new engr log file", 30, at);

                // The closed log and the newly opened one.
                Assert.Equal(2, run.LogFiles.Length);
                string oldLogName = run.Output.Substring(closing).Split('\n')[0];
                string oldLog = File.ReadAllText(Path.Combine(run.Folder, oldLogName));
                Assert.Contains("Ascend          \tdepthNum = 3,", oldLog);
                // The closing record is the last one written to the old file.
                Assert.EndsWith("Closing old engr log file: " + oldLogName + "\n", oldLog);

                run.Type("$UPENGR");
                at = run.WaitFor("Uploading Data File", 90, at);
                // Console lines are joined with '\n' alone, so carriage returns are dropped before
                // comparing.
                run.WaitForConsole(oldLog.Replace("\r", ""), 30);
                Assert.Equal(0, run.Exit());
            }
        }
    }

    public class SeabedRunTests
    {
        // The ascend table ends short of the surface, at 4 dbar.
        private const string Mission = @"{
  ""recoveryMode"": true,
  ""samplePeriod"": ""00:00:10"",
  ""descendTable"": [ { ""depth"": 10, ""PV"": 0.1, ""sampleList"": 7, ""parkTime"": ""00:00:20"" } ],
  ""ascendTable"": [ { ""depth"": 4, ""PV"": 0.1, ""sampleList"": 7, ""parkTime"": ""00:00:00"" } ]
}";

        [Fact]
        public void SteadyPressureInDescendAnchorsThenTheFloatLiftsOff()
        {
            using (FloatRun run = new FloatRun(Mission).Run())
            {
                // 5 dbar lies beyond the 4 dbar ascend row but short of the 10 dbar park depth.
                int at = run.DescendFromSurface();
                // On the seabed at 5 dbar, short of the park depth: the pressure holds still.
                run.SetBench("pressure", "5");
                at = run.WaitFor("Bottom detected based on pressure variance value", 60, at);
                at = run.WaitFor("Anchor          \tState Entry", 10, at);
                at = run.WaitFor("Starting anchor period = 00:00:20", 10, at);
                at = run.WaitFor("DeAnchor        \tState Entry", 40, at);
                // The full extend command should reach the bench's motor while in DeAnchor.
                run.WaitForConsole("motor: JV=10000;", 20);
                // Extending lifts the float: the pressure falls.
                foreach (string pressure in new[] { "4.8", "4.5", "4.2", "3.9" })
                {
                    // The pressure falls 0.3 every 3 s and ends at 3.9, above the 4 dbar row.
                    run.SetBench("pressure", pressure);
                    Thread.Sleep(3000);
                }
                at = run.WaitFor("Ascend          \tState Entry", 20, at);
                // Risen past the table's last row, at 4 dbar, the ascent ends: on to the next
                // profile.
                run.WaitFor("Init Profile    \tState Entry", 60, at);
                // $EXIT must end the program with exit code 0.
                Assert.Equal(0, run.Exit());
            }
        }
    }
}
