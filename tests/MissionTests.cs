/*
 * Checks how MissionConfigFile fills its static mission settings. createMission builds a named
 * built-in mission directly. init reads a JSON mission file from the card, sets recoveryMode in
 * both MissionConfigFile and configFile, trims the time values and writes each table row to the
 * log. The file test deletes mission.dat afterwards and sets configFile.RecoveryMode back to true,
 * so other tests in the collection start from the same state.
 */
using System;
using System.IO;
using Xunit;

namespace CPF.Tests
{
    [Collection("Program statics")]
    public class MissionTests
    {
        private readonly CardFolder card;

        public MissionTests(CardFolder card)
        {
            this.card = card;
        }

        [Fact]
        public void BuiltInMissionsHoldTheirTables()
        {
            MissionConfigFile.createMission(MissionConfigFile.Missions.mission60mHold8);
            Assert.True(MissionConfigFile.recoveryMode);
            Assert.Single(MissionConfigFile.descendTable);
            Assert.Equal(60f, MissionConfigFile.descendTable[0].depth);
            Assert.Equal(new TimeSpan(0, 2, 0), MissionConfigFile.descendTable[0].parkTime);
            float[] depths = Array.ConvertAll(MissionConfigFile.ascendTable, row => row.depth);
            Assert.Equal(new float[] { 60, 55, 50, 45, 40, 35, 30, 25, 20, 18, 16, 14, 12, 10, 8, 6, 4, 2, 0 }, depths);
            // Index 14 is the 8 m row: it holds for two minutes, while the 10 m row before it does
            // not.
            Assert.Equal(new TimeSpan(0, 2, 0), MissionConfigFile.ascendTable[14].parkTime);
            Assert.Equal(TimeSpan.Zero, MissionConfigFile.ascendTable[13].parkTime);

            MissionConfigFile.createMission(MissionConfigFile.Missions.mission60mNoHold);
            Assert.False(MissionConfigFile.recoveryMode);
            Assert.Equal(new TimeSpan(0, 5, 0), MissionConfigFile.descendTable[0].parkTime);
            Assert.All(MissionConfigFile.ascendTable, row => Assert.Equal(TimeSpan.Zero, row.parkTime));
        }

        [Fact]
        public void MissionFileOnTheCardIsLoadedAndLogged()
        {
            // samplePeriod carries a day and the second ascend park time carries two days, so the
            // trimming checked below can be seen.
            File.WriteAllText(@"\SD\mission.dat", @"{
  ""recoveryMode"": false,
  ""samplePeriod"": ""1.00:00:20"",
  ""descendTable"": [ { ""depth"": 10, ""PV"": 0.05, ""sampleList"": 3, ""parkTime"": ""00:00:40"" } ],
  ""ascendTable"": [ { ""depth"": 8, ""PV"": 0.1, ""sampleList"": 7, ""parkTime"": ""00:00:00"" },
                     { ""depth"": 4, ""PV"": 0.1, ""sampleList"": 7, ""parkTime"": ""2.01:00:00"" } ]
}");
            // Set to true first, so finding it false afterwards shows that the file's value was
            // applied.
            configFile.RecoveryMode = true;
            try
            {
                MissionConfigFile.init();
            }
            finally
            {
                // Removed even when init throws, so later tests don't load this mission.
                File.Delete(@"\SD\mission.dat");
            }
            Assert.False(MissionConfigFile.recoveryMode);
            Assert.False(configFile.RecoveryMode);
            // Only minutes and seconds of the sample period are kept, days of a park time dropped.
            Assert.Equal(new TimeSpan(0, 0, 20), MissionConfigFile.parkSamplePeriod);
            Assert.Single(MissionConfigFile.descendTable);
            Assert.Equal(10f, MissionConfigFile.descendTable[0].depth);
            Assert.Equal(0.05f, MissionConfigFile.descendTable[0].PV);
            Assert.Equal(3, MissionConfigFile.descendTable[0].sampleList);
            Assert.Equal(new TimeSpan(0, 0, 40), MissionConfigFile.descendTable[0].parkTime);
            Assert.Equal(2, MissionConfigFile.ascendTable.Length);
            Assert.Equal(new TimeSpan(1, 0, 0), MissionConfigFile.ascendTable[1].parkTime);
            // The log line shows the stored values: PV with three decimals and the park time with
            // its days gone.
            Assert.Contains("Ascend table 1 Depth, PV, Park Time, sample list: 4, 0.100, 01:00:00, 7", card.ReadLog());
            configFile.RecoveryMode = true;
        }
    }
}
