/*
 * Exercises sensor code against bench devices and fixed replies. It covers SBE41 pressure parsing,
 * filtering and polling, ErrorHandler's stuck-pressure check, the CN0254 ADC scan, line framing on
 * the optode and GPS ports after an overrun, and PTH conversion. Replies are built as 512-byte
 * zero-padded buffers, like the queue records the program handles. Bench values that a test
 * changes are set back at its end, since the collection shares the card and the program's statics.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using Xunit;

namespace CPF.Tests
{
    [Collection("Program statics")]
    public class SensorTests
    {
        private readonly CardFolder card;

        public SensorTests(CardFolder card)
        {
            this.card = card;
        }

        private static byte[] Reply(string text)
        {
            byte[] record = new byte[512];
            Encoding.ASCII.GetBytes(text).CopyTo(record, 0);
            return record;
        }

        [Fact]
        public void PressureReplyIsParsedOnlyWhenWholeLine()
        {
            // A reply needs its leading padding and its \r\n: both "12.3\r\n" and a reply cut
            // before the line end give NaN.
            Assert.Equal(12.34, SBE41.parsePOnly(Reply("   12.34\r\n")), 6);
            Assert.Equal(-0.01, SBE41.parsePOnly(Reply("   -0.01\r\n")), 6);
            Assert.True(double.IsNaN(SBE41.parsePOnly(Reply("12.3\r\n"))));
            Assert.True(double.IsNaN(SBE41.parsePOnly(Reply("   12.34"))));
        }

        [Fact]
        public void PressureFilterGivesVelocityAndVariance()
        {
            card.StartSBE41();
            // The filter starts from its first sample: a steady float has no velocity.
            SBE41.LPFResults r = SBE41.LPFPressure(10.0);
            Assert.Equal(0.0, r.LPFVel, 9);
            Assert.Equal(0.0, r.pressureVariance, 9);
            // Sinking 1 dbar a sample (dt = 3 s): the raw velocity is -1/3, negative downward.
            for (int i = 1; i <= 7; i++)
                r = SBE41.LPFPressure(10.0 + i);
            Assert.Equal(-1.0 / 3.0, r.diffVel, 9);
            Assert.True(r.LPFVel < 0);
            Assert.Equal(17.0, r.LPFPressure, 9);
            // The window holds the last seven samples, 11..17: average 14, variance 4.67.
            Assert.Equal(14.0, r.pressureAverage, 6);
            // The deviations from -3 to 3 square to 28, and dividing by n - 1 = 6 gives 4.667.
            Assert.Equal(28.0 / 6.0, r.pressureVariance, 6);
        }

        [Fact]
        public void PressureIsPolledEveryThreeSeconds()
        {
            card.StartSBE41();
            int queued = Program.sQueue.Count;
            SBE41.startCommandModeTimer();
            // 13 s at a 3 s period fits four or five requests, depending on when the first one
            // falls.
            Thread.Sleep(13000);
            SBE41.stopTimer();
            TimeSpan[] requests;
            lock (card.FastPressureRequests) requests = card.FastPressureRequests.ToArray();
            Assert.InRange(requests.Length, 4, 5);
            // Averaged over the gaps between the first and last request, so one late request
            // doesn't fail the test.
            double period = (requests[requests.Length - 1] - requests[0]).TotalSeconds / (requests.Length - 1);
            // The queue check after it allows one record fewer than requests, as the last reply
            // may come after the timer stops.
            Assert.InRange(period, 2.7, 3.3);
            // One SBE41 record a request.
            Assert.InRange(Program.sQueue.Count - queued, requests.Length - 1, requests.Length);
        }

        [Fact]
        public void StuckPressureIsReportedAfterAMinuteOfOneValue()
        {
            // 25 identical readings, taken in well under a minute, are not yet stuck. The 61 s
            // sleep then passes the minute.
            for (int i = 0; i < 25; i++)
                Assert.False(ErrorHandler.isPressureStuck(5.55));
            Thread.Sleep(61000);
            Assert.True(ErrorHandler.isPressureStuck(5.55));
            // A changed reading starts over.
            Assert.False(ErrorHandler.isPressureStuck(5.56));
            // Still false: the repeated 5.56 counts from the change, not from the earlier 5.55
            // readings.
            Assert.False(ErrorHandler.isPressureStuck(5.56));
        }

        [Fact]
        public void AdcScanGivesBellowsPositionAndBusVolts()
        {
            double[] volts = CN0254.scanAll();
            // With the configFile scale and offset, channel 0 gives the bellows position 62 and
            // channel 1 gives 30 bus volts.
            Assert.Equal(62.0, volts[0] * configFile.cn0254CH0Scale + configFile.cn0254CH0Offset, 1);
            Assert.Equal(30.0, volts[1] * configFile.cn0254CH1Scale + configFile.cn0254CH1Offset, 1);
            // Zero counts is the top of the range.
            card.SetBench("adc3", "0");
            Assert.Equal(6.245, CN0254.scanAll()[3], 3);
            // Restores the default count so later tests read the usual value.
            card.SetBench("adc3", "32768");
        }

        [Fact]
        public void LinesAfterAnOverrunAreStillQueued()
        {
            // The handlers ignore writes to these devices; only what the port readers queue
            // matters here.
            Bench.Pty optode = card.Device("COM6", '\r', (device, command) => { });
            Bench.Pty gps = card.Device("COM5", '\r', (device, command) => { });
            Optode.init();
            EVK7GPS.init();
            lock (Program.sQueue) while (Program.sQueue.Count > 0) Program.sQueue.Dequeue();

            // Line noise: more bytes without a line feed than a line buffer holds.
            optode.Write(new string('~', 2100));
            gps.Write(new string('~', 2100));
            Thread.Sleep(500);
            // The good lines follow. The optode record is expected without its line end, and the
            // GPS record with its \r\n kept.
            optode.Write("MEASUREMENT 4330 1\r\n");
            gps.Write("$PUBX,00,1*00\r\n");
            Thread.Sleep(500);
            List<string> records = new List<string>();
            while (Program.sQueue.Count > 0)
            {
                StructQueue.qStruct record = Program.sQueue.Dequeue();
                records.Add(record.qRecordType + " " + Encoding.ASCII.GetString(record.byteArray).TrimEnd('\0'));
            }
            Assert.Contains(records, r => r.StartsWith("Optode") && r.EndsWith("MEASUREMENT 4330 1"));
            Assert.Contains(records, r => r.StartsWith("EVK7") && r.EndsWith("$PUBX,00,1*00\r\n"));
        }

        [Fact]
        public void PthCountsBecomePressureTemperatureAndHumidity()
        {
            PTH.initPTH();
            // The count is set only for this read and put back to 0 right after.
            card.SetBench("lps331t", "-4800");
            PTH.PTHData pth = PTH.getPTH();
            card.SetBench("lps331t", "0");
            Assert.Equal(1014.0, pth.LPS331Pressure, 6);
            Assert.Equal(32.5, pth.LPS331Temperature, 6);
            Assert.Equal(56.5, pth.SHT21Humidity, 6);
            // 26000 counts give 175.72 * 26000 / 65536 - 46.85, about 22.86.
            Assert.Equal(175.72 * 26000 / 65536 - 46.85, pth.SHT21Temperature, 6);
        }
    }
}
