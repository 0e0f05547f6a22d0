using System;
using System.IO;
using System.Threading;
using Xunit;

namespace CPF.Tests
{
    public class DiveRunTests
    {
        internal const string Mission = @"{
  ""recoveryMode"": true,
  ""samplePeriod"": ""00:00:10"",
  ""descendTable"": [ { ""depth"": 10, ""PV"": 0.1, ""sampleList"": 7, ""parkTime"": ""00:00:20"" } ],
  ""ascendTable"": [ { ""depth"": 8, ""PV"": 0.1, ""sampleList"": 7, ""parkTime"": ""00:00:00"" },
                     { ""depth"": 4, ""PV"": 0.1, ""sampleList"": 7, ""parkTime"": ""00:00:00"" },
                     { ""depth"": 0, ""PV"": 0.1, ""sampleList"": 7, ""parkTime"": ""00:00:00"" } ]
}";

        [Fact]
        public void OneDiveFromSurfaceToTheNextProfile()
        {
            using (FloatRun run = new FloatRun(Mission).Run())
            {
                int at = run.DescendFromSurface();

                // Down to the park depth, then bobbing a few tenths about it, so that the float
                // is not taken to lie on the seabed.
                foreach (string pressure in new[] { "2", "4", "6", "8" })
                {
                    run.SetBench("pressure", pressure);
                    Thread.Sleep(3000);
                }
                for (int i = 0; !run.Output.Contains("Exiting Park Period"); i++)
                {
                    Assert.True(i < 40, "no end of park");
                    run.SetBench("pressure", i % 2 == 0 ? "9.7" : "10.3");
                    Thread.Sleep(3000);
                }
                string descent = run.Output.Substring(at);
                Assert.Contains("Descend         \tVel PID Values", descent);
                Assert.Contains("Starting park period = 00:00:20", descent);
                Assert.DoesNotContain("Bottom detected", descent);
                Assert.Matches("motor: JV=-?[1-9][0-9]*;", run.Console);

                at = run.WaitFor("Ascend          \tState Entry", 20, at);
                at = run.WaitFor("CP Profile should be started", 60, at);
                run.SetBench("pressure", "7");
                at = run.WaitFor("Ascend          \tdepthNum = 1,", 20, at);
                run.SetBench("pressure", "3");
                at = run.WaitFor("Ascend          \tdepthNum = 2,", 20, at);
                run.SetBench("pressure", "1");
                at = run.WaitFor("Init Profile    \tState Entry", 30, at);
                run.SetBench("adc0", "18006");
                int closing = run.WaitFor("Closing old engr log file: ", 30, at);
                at = run.WaitFor("Opened new engr log file", 30, at);

                Assert.Equal(2, run.LogFiles.Length);
                string oldLogName = run.Output.Substring(closing).Split('\n')[0];
                string oldLog = File.ReadAllText(Path.Combine(run.Folder, oldLogName));
                Assert.Contains("Ascend          \tdepthNum = 2,", oldLog);
                Assert.EndsWith("Closing old engr log file: " + oldLogName + "\n", oldLog);

                run.Type("$UPENGR");
                at = run.WaitFor("Uploading Data File", 90, at);
                Thread.Sleep(2000);
                Assert.Contains(oldLog.Replace("\r", ""), run.Console.Replace("\r", ""));
                Assert.Equal(0, run.Exit());
            }
        }
    }

    public class SeabedRunTests
    {
        [Fact]
        public void SteadyPressureInDescendAnchorsThenTheFloatLiftsOff()
        {
            using (FloatRun run = new FloatRun(DiveRunTests.Mission).Run())
            {
                int at = run.DescendFromSurface();
                // On the seabed at 5 dbar, short of the park depth: the pressure holds still.
                run.SetBench("pressure", "5");
                at = run.WaitFor("Bottom detected based on pressure variance value", 60, at);
                at = run.WaitFor("Anchor          \tState Entry", 10, at);
                at = run.WaitFor("Starting anchor period = 00:00:20", 10, at);
                at = run.WaitFor("DeAnchor        \tState Entry", 40, at);
                Assert.Contains("motor: JV=10000;", run.Console);
                // Extending lifts the float: the pressure falls.
                foreach (string pressure in new[] { "4.8", "4.5", "4.2", "3.9" })
                {
                    run.SetBench("pressure", pressure);
                    Thread.Sleep(3000);
                }
                run.WaitFor("Ascend          \tState Entry", 20, at);
                Assert.Equal(0, run.Exit());
            }
        }
    }
}
