/*
 * Static helpers shared across the program. One sets the managed clock and the board's real-time
 * clock together. A tick/tock pair times a stretch of code and prints the result to debug output.
 * A third fills the state-name table. tock measures from the last start time stored by tick, so
 * tick must run first, and a second tick replaces the earlier start time.
 */
using System;
using System.Text;
using Microsoft.SPOT;
using Microsoft.SPOT.Hardware;
using GHI.Processor;
using CPF;

namespace CPF
{
    class CPFUtilities
    {
        #region destructive global variable declarations here

        // used to prevent two threads from accessing the log at the same time
        static object utilLock = new object();
        /// <summary>
        /// Reused by tock, which clears it before each report.
        /// </summary>
        static StringBuilder sb = new StringBuilder(256);

        #endregion

        static DateTime synchDateTime;
        static DateTime tickStartTime;
        static DateTime tockEndTime;
        static TimeSpan timeDiff;
        static long elapsedMilliseconds;

        /// <summary>
        /// Sets the managed clock and the hardware real-time clock to the same value, then sets
        /// Program.timeSynched. An invalid date throws in the DateTime constructor before either
        /// clock is changed.
        /// </summary>
        public static void synchTime(int year, int month, int day, int hour, int minute, int second)
        {
            synchDateTime = new DateTime(year, month, day, hour, minute, second);
            Microsoft.SPOT.Hardware.Utility.SetLocalTime(synchDateTime);
            GHI.Processor.RealTimeClock.SetDateTime(synchDateTime);
            Program.timeSynched = true;
        }

        public static void tick()
        {
            tickStartTime = DateTime.Now;
        }

        public static void tock()
        {
            tockEndTime = DateTime.Now;
            timeDiff = tockEndTime - tickStartTime;
            // Adds the span's parts together in milliseconds. For 1 minute 2.5 seconds: 60000 +
            // 2000 + 500 = 62500. The days, hours and minutes terms are cast to long first; the
            // seconds term is multiplied as an int, which is fine because Seconds stays below 60.
            elapsedMilliseconds = (long)timeDiff.Days * 24 * 3600 * 1000 + (long)timeDiff.Hours * 3600 * 1000 + (long)timeDiff.Minutes * 60 * 1000 + timeDiff.Seconds * 1000 + timeDiff.Milliseconds;

            sb.Clear();
            sb.Append("Elapsed time (mSec) = ");
            sb.Append(elapsedMilliseconds.ToString());
            Debug.Print(sb.ToString());
        }

        /// <summary>
        /// Each entry is stored at the index given by its CPFStates value cast to int, so the
        /// table's order follows the enum values, not the order of these lines.
        /// </summary>
        public static void setStateNames()
        {
            // Every label is exactly 16 characters. sbStateNames must be longer than the largest
            // CPFStates value used.
            Program.sbStateNames[(int)Program.CPFStates.NotRunning] = new StringBuilder("SM Not Running  ");
            Program.sbStateNames[(int)Program.CPFStates.RunEngrTest] = new StringBuilder("Run Engr Test   ");
            Program.sbStateNames[(int)Program.CPFStates.InitializeMission] = new StringBuilder("Init Mission    ");
            Program.sbStateNames[(int)Program.CPFStates.InitializeProfile] = new StringBuilder("Init Profile    ");
            Program.sbStateNames[(int)Program.CPFStates.SurfaceOpsSetBellows] = new StringBuilder("SOSetBellows    ");

            Program.sbStateNames[(int)Program.CPFStates.PreMissionDelay] = new StringBuilder("PreMissionDelay ");
            Program.sbStateNames[(int)Program.CPFStates.SurfaceOps] = new StringBuilder("SurfaceOps      ");
            Program.sbStateNames[(int)Program.CPFStates.AutoballastSetBellows] = new StringBuilder("AB Set Fast     ");
            Program.sbStateNames[(int)Program.CPFStates.AutoballastRetract] = new StringBuilder("AB Retract Slow ");
            Program.sbStateNames[(int)Program.CPFStates.Descend] = new StringBuilder("Descend         ");
            Program.sbStateNames[(int)Program.CPFStates.Anchor] = new StringBuilder("Anchor          ");
            Program.sbStateNames[(int)Program.CPFStates.DeAnchor] = new StringBuilder("DeAnchor        ");
            Program.sbStateNames[(int)Program.CPFStates.Ascend] = new StringBuilder("Ascend          ");
            Program.sbStateNames[(int)Program.CPFStates.Surface] = new StringBuilder("Surface         ");
            Program.sbStateNames[(int)Program.CPFStates.EmergencyAscend] = new StringBuilder("EmergencyAscend ");
            Program.sbStateNames[(int)Program.CPFStates.ProcessErrors] = new StringBuilder("ProcessErrors   ");
            Program.sbStateNames[(int)Program.CPFStates.Exit] = new StringBuilder("Exit            ");
        }

        /// <summary>
        /// Prints a note, then divides 1 by zero in integer arithmetic, which throws
        /// DivideByZeroException; the result is never used.
        /// </summary>
        public static void divideByZero()
        {
            int ua = 0, denom = 0;
            Debug.Print("Dividing by Zero");
            ua = 1 / denom;
        }
    }
}
