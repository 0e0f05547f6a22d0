/*
 * Checks EngrLogger's tab-separated log on the card. A record written by column number must land
 * in the right cells, and a line break inside a value must become spaces so the record stays on
 * one line. A plain text write must add its own line. A second test fills Program.sQueue to its
 * limit and checks that one more enqueue keeps the count at 8192 and leaves an error record at the
 * tail.
 */
using System;
using System.Linq;
using System.Text;
using Xunit;

namespace CPF.Tests
{
    [Collection("Program statics")]
    public class LoggerTests
    {
        private readonly CardFolder card;

        public LoggerTests(CardFolder card)
        {
            this.card = card;
        }

        [Fact]
        public void ColumnRecordGoesToTheLogFile()
        {
            // A 512-byte zero-padded buffer, the shape of a sensor reply.
            byte[] reply = new byte[512];
            Encoding.ASCII.GetBytes("  123.45\r\n").CopyTo(reply, 0);
            EngrLogger.writeToColumns(
                EngrLogger.ColumnNums.dateTime, new DateTime(2026, 3, 5, 9, 7, 2),
                EngrLogger.ColumnNums.comment, new StringBuilder("Logger test"),
                EngrLogger.ColumnNums.pressure, 123.45,
                EngrLogger.ColumnNums.CTDSalinity, reply);
            // A line break in a comment stays inside its record.
            EngrLogger.writeToColumns(
                EngrLogger.ColumnNums.dateTime, new DateTime(2026, 3, 5, 9, 7, 3),
                EngrLogger.ColumnNums.comment, new StringBuilder("Two\r\nlines"),
                EngrLogger.ColumnNums.pressure, 1.5);
            EngrLogger.writeToColumns(new StringBuilder("After the record"));

            // Because the split is on '\n' alone, any raw line break would split a record and
            // change its cell count.
            string[] lines = card.ReadLog().Split('\n');
            string[] cells = lines.Single(l => l.Contains("Logger test")).Split('\t');
            Assert.Equal("05-Mar-2026", cells[0]);
            Assert.Equal("09:07:02.000", cells[1]);
            Assert.Equal("123.450000", cells[4]);
            // The reply's \r\n comes out as two spaces, and the padding zeros are dropped.
            Assert.Equal("  123.45  ", cells[14]);
            // One cell for each column up to lastColumn, plus one more, fixes the record width.
            Assert.Equal((int)EngrLogger.ColumnNums.lastColumn + 2, cells.Length);
            string[] twoLines = lines.Single(l => l.Contains("Two  lines")).Split('\t');
            Assert.Equal("1.500000", twoLines[4]);
            Assert.Equal(cells.Length, twoLines.Length);
            Assert.Contains(lines, l => l.EndsWith("After the record"));
        }

        [Fact]
        public void FullQueueMakesRoomForTheEnqueueError()
        {
            StructQueue.qStruct record = new StructQueue.qStruct { qRecordType = StructQueue.QRecordType.PTH, byteArray = new byte[1] };
            StructQueue.qStruct last = record;
            int dequeued = 0;
            // The lock is held while filling and draining, so no other writer can change the count
            // in between. The finally empties the queue even if the extra enqueue throws, so later
            // tests start with room.
            lock (Program.sQueue)
            {
                while (Program.sQueue.Count < 8192)
                    Program.sQueue.Enqueue(record);
                try
                {
                    Program.sQueue.Enqueue(record);
                }
                finally
                {
                    for (; Program.sQueue.Count > 0; dequeued++)
                        last = Program.sQueue.Dequeue();
                }
            }
            // Exactly 8192 came out, so the error record took a place instead of growing the
            // queue.
            Assert.Equal(8192, dequeued);
            Assert.Equal(StructQueue.QRecordType.StructQueue, last.qRecordType);
            Assert.StartsWith("Enqueue Error: Queue full\0", Encoding.ASCII.GetString(last.byteArray));
        }
    }
}
