/*
 * Holds the active mission profile as static state that the rest of the program reads: the descend
 * and ascend depth tables, the park sample period and the recovery mode. The static constructor
 * fills it with the built-in mission60mHold8 profile. init then replaces that profile from
 * mission.dat on the SD volume when the file exists, hands the recovery mode to configFile and
 * logs every setting and table row through EngrLogger.writeToColumns. The PID constants for
 * platform velocity and depth are copied from configFile once, when the type is initialized.
 */
using System;
using System.IO;
using System.Text;
using GHI.Hardware;
using Microsoft.SPOT;

namespace CPF
{
    public class MissionConfigFile
    {
        /// <summary>
        /// Each value here has its own case in createMission; a value with no case there would
        /// leave the tables unchanged.
        /// </summary>
        public enum Missions { mission60mHold8, mission60mNoHold }; //Edit this list when defining a new mission 
        /// <summary>
        /// Rows are taken in order while descending, and each row gives a target depth, PV, park
        /// time and sample list.
        /// </summary>
        public static MissionClass.DepthTable[] descendTable;
        public static MissionClass.DepthTable[] ascendTable;
        /// <summary>
        /// init and loadMissionFromSD overwrite this value from the mission file; the built-in
        /// missions set it to one minute.
        /// </summary>
        public static TimeSpan parkSamplePeriod;
        public static bool recoveryMode = true; //Engage recovery mode by default.
        /// <summary>
        /// Open only while loadMissionFromSD reads it, and closed in that method's finally block.
        /// </summary>
        private static FileStream missionFile;
        static StringBuilder fileName = new StringBuilder(128);
        public static StringBuilder missionFileName = new StringBuilder(128);
        static StringBuilder sbTemp = new StringBuilder(256);
        static MissionClass.FullMission mission60mHoldAt6 = new MissionClass.FullMission();

        /// <summary>
        /// PlatVel constants in the plain fields, Depth constants in the _Reverse fields.
        /// </summary>
        public struct PIDConsts
        {
            public double K, Ti, Td, Tf, Tt, B, uLow, uHigh, h;
            public double K_Reverse, Ti_Reverse, Td_Reverse, Tf_Reverse, Tt_Reverse, B_Reverse, uLow_Reverse, uHigh_Reverse, h_Reverse;
        }
        /// <summary>
        /// Field initializers run before the static constructor body, so these values are read from
        /// configFile when the type is first used; later changes to configFile are not reflected
        /// here.
        /// </summary>
        public static PIDConsts platVelDepthPIDConsts = new PIDConsts
        {
            K = configFile.KPlatVel, Ti = configFile.TiPlatVel, Td = configFile.TdPlatVel, Tf = configFile.TfPlatVel, Tt = configFile.TtPlatVel,
            B = configFile.BPlatVel, uLow = configFile.uLowPlatVel, uHigh = configFile.uHighPlatVel, h = configFile.hPlatVel,
            K_Reverse = configFile.KDepth, Ti_Reverse = configFile.TiDepth, Td_Reverse = configFile.TdDepth, Tf_Reverse = configFile.TfDepth, Tt_Reverse = configFile.TtDepth,
            B_Reverse = configFile.BDepth, uLow_Reverse = configFile.uLowDepth, uHigh_Reverse = configFile.uHighDepth, h_Reverse = configFile.hDepth
        };

        // EngrLogger.init logs the tables before Main calls init, so the built-in mission is set here.
        static MissionConfigFile()
        {
            createMission(Missions.mission60mHold8);
        }

        /// <summary>
        /// Loads mission.dat from the card when it is there, hands the recovery mode to configFile
        /// and logs the mission.
        /// </summary>
        public static void init()
        {
            missionFileName.Clear();
            missionFileName.Append("mission.dat");
            // The path is the volume root, a backslash, then the file name; when the file is
            // absent, the built-in mission set by the static constructor stays in effect.
            if (File.Exists(EngrLogger.sdVol.RootDirectory + @"\" + missionFileName.ToString()))
                loadMissionFromSD();
            configFile.RecoveryMode = recoveryMode;
            upMission();
        }

        /// <summary>
        /// Each case assigns new arrays instead of editing the old ones, so code still holding the
        /// old tables keeps seeing them unchanged.
        /// </summary>
        public static void createMission(Missions missionNum)
        {
            //descending and ascending use the same "Table" struct, but descend and ascend have their own instances of arrays of this struct.
            float tempDepth = 0; //used to track depth
            switch (missionNum)
            {
                case Missions.mission60mHold8:
                    {
                        descendTable = new MissionClass.DepthTable[1]; ascendTable = new MissionClass.DepthTable[19];
                        recoveryMode = true;
                        parkSamplePeriod = new TimeSpan(0, 1, 0);

                        //Hard coding the first descendTable entry.
                        descendTable = new MissionClass.DepthTable[1];
                        // A single descend row: go to 60 m at PV 0.1, park for 2 minutes and use
                        // sample list 7.
                        descendTable[0].depth = 60; descendTable[0].PV = 0.1f; descendTable[0].parkTime = new TimeSpan(0, 2, 0); descendTable[0].sampleList = 7;

                        //Generate 60 to 25 in 5 m inc, then generate 20 to 0 in 2 m inc.
                        tempDepth = 60;
                        // Tracing the loop for 19 rows: the values 60 through 25 in steps of 5
                        // give 8 rows, then 20 through 0 in steps of 2 give 11 rows, so the last
                        // row is exactly 0 m.
                        for (int i = 0; i < ascendTable.Length; i++)
                        {
                            if (tempDepth > 20)
                            { ascendTable[i].depth = tempDepth; ascendTable[i].parkTime = new TimeSpan(0, 0, 0); tempDepth = tempDepth - 5f; }
                            else
                            {
                                ascendTable[i].depth = tempDepth;
                                // Exact float comparison works here because 20 minus repeated
                                // steps of 2 stays a whole number, so 8 is reached exactly.
                                if (tempDepth == 8)//Park at 8 m for 2 minutes.
                                { ascendTable[i].parkTime = new TimeSpan(0, 2, 0); }
                                else
                                { ascendTable[i].parkTime = new TimeSpan(0, 0, 0); }
                                tempDepth = tempDepth - 2f;
                            }
                            ascendTable[i].PV = 0.1f; ascendTable[i].sampleList = 7;
                        }
                        break;
                    }
                case Missions.mission60mNoHold:
                    {
                        descendTable = new MissionClass.DepthTable[1]; ascendTable = new MissionClass.DepthTable[19];
                        // Unlike mission60mHold8, recovery mode is off and the 60 m park lasts 5
                        // minutes, and no ascend row parks.
                        recoveryMode = false;
                        parkSamplePeriod = new TimeSpan(0, 1, 0);

                        //Hard coding the first descendTable entry.
                        descendTable = new MissionClass.DepthTable[1];
                        descendTable[0].depth = 60; descendTable[0].PV = 0.1f; descendTable[0].parkTime = new TimeSpan(0, 5, 0); descendTable[0].sampleList = 7;

                        //Generate 60 to 25 in 5 m inc, then generate 20 to 0 in 2 m inc.
                        tempDepth = 60;
                        for (int i = 0; i < ascendTable.Length; i++)
                        {
                            if (tempDepth > 20)
                            { ascendTable[i].depth = tempDepth; tempDepth = tempDepth - 5f; }
                            else
                            { ascendTable[i].depth = tempDepth; tempDepth = tempDepth - 2f; }
                            ascendTable[i].PV = 0.1f; ascendTable[i].sampleList = 7; ascendTable[i].parkTime = new TimeSpan(0, 0, 0);
                        }
                        break;
                    }
            }
        }
        /// <summary>
        /// Rows are written in this order: recovery mode, park sample period, each descend row
        /// (labelled "Depth table"), then each ascend row. The shared sbTemp buffer is cleared
        /// before each line.
        /// </summary>
        public static void upMission()
        {
            sbTemp.Clear();
            sbTemp.Append("Recovery mode = ");
            sbTemp.Append(recoveryMode.ToString());
            EngrLogger.writeToColumns(sbTemp);
            sbTemp.Clear();
            sbTemp.Append("Park Sample Period = ");
            sbTemp.Append(parkSamplePeriod.ToString());
            EngrLogger.writeToColumns(sbTemp);
            for (int i = 0; i < descendTable.Length; i++)
            {
                sbTemp.Clear();
                sbTemp.Append("Depth table ");
                sbTemp.Append(i.ToString());
                sbTemp.Append(" Depth, PV, Park Time, sample list: ");
                sbTemp.Append(descendTable[i].depth.ToString());
                sbTemp.Append(", ");
                // "f3" gives three decimals, so a PV of 0.1 is logged as "0.100".
                sbTemp.Append(descendTable[i].PV.ToString("f3"));
                sbTemp.Append(", ");
                sbTemp.Append(descendTable[i].parkTime.ToString());
                sbTemp.Append(", ");
                sbTemp.Append(descendTable[i].sampleList.ToString());
                EngrLogger.writeToColumns(sbTemp);
            }
            for (int i = 0; i < ascendTable.Length; i++)
            {
                sbTemp.Clear();
                sbTemp.Append("Ascend table ");
                sbTemp.Append(i.ToString());
                sbTemp.Append(" Depth, PV, Park Time, sample list: ");
                sbTemp.Append(ascendTable[i].depth.ToString());
                sbTemp.Append(", ");
                sbTemp.Append(ascendTable[i].PV.ToString("f3"));
                sbTemp.Append(", ");
                sbTemp.Append(ascendTable[i].parkTime.ToString());
                sbTemp.Append(", ");
                sbTemp.Append(ascendTable[i].sampleList.ToString());
                EngrLogger.writeToColumns(sbTemp);
            }
        }
        /// <summary>
        /// Reads the whole of mission.dat and deserializes it as a MissionClass.FullMission, then
        /// copies its fields into the static tables.
        /// </summary>
        public static void loadMissionFromSD()
        {
            fileName.Clear();
            fileName.Append(EngrLogger.sdVol.RootDirectory);
            fileName.Append(@"\");
            fileName.Append(missionFileName);
            // The file is opened read-only, and a failure to open throws before the try block, so
            // nothing here closes the stream in that case.
            missionFile = new FileStream(fileName.ToString(), FileMode.Open, FileAccess.Read);
            MissionClass.FullMission newMission;
            try
            {
                // The length is cast to int and the whole file is read in a single call.
                int fileLength = (int)missionFile.Length;
                byte[] readBytes = new byte[fileLength];
                missionFile.Read(readBytes, 0, fileLength);
                // The bytes must be in the form Reflection.Deserialize expects for a FullMission.
                newMission = (MissionClass.FullMission)Reflection.Deserialize(readBytes, typeof(MissionClass.FullMission));
            }
            finally
            {
                missionFile.Close();
            }
            // The static fields are assigned only after a successful read, so an exception thrown
            // above leaves the previous mission intact and propagates out to init.
            recoveryMode = newMission.recoveryMode;
            // Only the minutes and seconds are kept: for example, a samplePeriod of 1 h 2 min 30 s
            // becomes 2 min 30 s.
            parkSamplePeriod = new TimeSpan(0, newMission.samplePeriod.Minutes, newMission.samplePeriod.Seconds);
            descendTable = new MissionClass.DepthTable[newMission.descendTable.Length];
            for (int i = 0; i < newMission.descendTable.Length; i++)
            {
                descendTable[i].depth = newMission.descendTable[i].depth;
                descendTable[i].PV = newMission.descendTable[i].PV;
                // The hours, minutes and seconds are copied; any days or milliseconds in the
                // file's park time are not carried over.
                descendTable[i].parkTime = new TimeSpan(newMission.descendTable[i].parkTime.Hours, newMission.descendTable[i].parkTime.Minutes, newMission.descendTable[i].parkTime.Seconds);
                descendTable[i].sampleList = newMission.descendTable[i].sampleList;
            }
            // The ascend table is sized from the file, so its row count can differ from the 19
            // rows of the built-in missions.
            ascendTable = new MissionClass.DepthTable[newMission.ascendTable.Length];
            for (int i = 0; i < newMission.ascendTable.Length; i++)
            {
                ascendTable[i].depth = newMission.ascendTable[i].depth;
                ascendTable[i].PV = newMission.ascendTable[i].PV;
                ascendTable[i].parkTime = new TimeSpan(newMission.ascendTable[i].parkTime.Hours, newMission.ascendTable[i].parkTime.Minutes, newMission.ascendTable[i].parkTime.Seconds);
                ascendTable[i].sampleList = newMission.ascendTable[i].sampleList;
            }
        }
    }
}
