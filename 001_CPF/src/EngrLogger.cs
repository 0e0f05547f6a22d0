/*
 * Writes the engineering log as tab-separated text rows to a file on the SD card named after the
 * time it was opened, and echoes each row to the debug output and the Bluetooth console. init
 * builds the header from ColumnNums, mounts the card, opens the first file through openFile, and
 * then logs the file name, the volume sizes and the PID constants. It must run before any write,
 * because writeToColumns and writeComment use logFile directly. writeToColumns takes either one
 * comment value or column/value pairs and lays them into the fixed column order, holding
 * loggerLock while it uses the shared static buffers. The getPrefix overloads build a date, time
 * and state prefix into one shared builder and write nothing themselves.
 */
using System;
using System.Text;
using Microsoft.SPOT;
using GHI.IO.Storage;
using Microsoft.SPOT.Hardware;
using System.Threading;
using System.IO;
using Microsoft.SPOT.IO;

namespace CPF
{
    class EngrLogger
    {
        /// <summary>
        /// Upper bound on how many entries getDirectory prints, taken from the end of the file
        /// list.
        /// </summary>
        private const Int32 numFilesToGet = 20;
        private static SDCard sdCard;
        public static VolumeInfo sdVol;
        private static FileStream logFile;
        private static DateTime timeNow;

        private static StringBuilder columnNames = new StringBuilder();
        /// <summary>
        /// Scratch builder shared by init, printVolInfo, writeComment and the byte-array columns of
        /// writeToColumns; each use clears it first.
        /// </summary>
        private static StringBuilder sbTemp = new StringBuilder(4096);
        /// <summary>
        /// Holds the row being built by writeToColumns; writeArray receives its UTF-8 bytes, so a
        /// row has to fit in 4096 bytes.
        /// </summary>
        private static StringBuilder sbWrite = new StringBuilder(4096);
        /// <summary>
        /// Shared result of every getPrefix overload; each call overwrites it, so a caller must use
        /// the returned builder before calling getPrefix again.
        /// </summary>
        private static StringBuilder sbPrefix = new StringBuilder(4096);
        /// <summary>
        /// Guards the log file and the static row buffers; the nested locks in init and
        /// printVolInfo do not block, because C# locks are reentrant on the same thread.
        /// </summary>
        private static Object loggerLock = new Object();
        private static Byte[] writeArray = new Byte[4096];
        /// <summary>
        /// Field separator between columns, used in both the header and the rows.
        /// </summary>
        private static char token = '\t';
        private static Boolean fileOpen = false;
        /// <summary>
        /// Header text for each column, indexed by ColumnNums and filled in init.
        /// </summary>
        private static StringBuilder[] columnName = new StringBuilder[(Int32)ColumnNums.lastColumn];

        /// <summary>
        /// writeToColumns keeps its loop state in these static fields, so they are only meaningful
        /// while loggerLock is held.
        /// </summary>
        private static Int32 lastValueIndex = 0;
        private static Int32 columnNum = 0;
        private static Int32 valueNum = 0;

        private static StringBuilder sbRecord = new StringBuilder(512);

        /// <summary>
        /// Full path of the current log file, rebuilt by each openFile call.
        /// </summary>
        public static StringBuilder fileName = new StringBuilder(128);

        private static Byte[] inArray = new Byte[512];

        /// <summary>
        /// This method mounts the SDCard and opens a file for writing, within the root
        /// of the sdCard, then logs the volume information and the PID constants.
        /// </summary>
        public static void init()
        {
            // Every slot is created before the Append calls below, so a column without a name
            // still joins the header as an empty field.
            for (Int32 i = 0; i < (Int32)ColumnNums.lastColumn; i++)
                columnName[i] = new StringBuilder(32);

            // The date/time column gets two header fields, because writeToColumns writes the date
            // and the time with a tab between them.
            columnName[(Int32)ColumnNums.dateTime].Append("Date\tTime");
            columnName[(Int32)ColumnNums.state].Append("State");
            columnName[(Int32)ColumnNums.comment].Append("Comment");

            columnName[(Int32)ColumnNums.pressure].Append("Pressure");
            columnName[(Int32)ColumnNums.bellowsPosition].Append("Bel Pos");
            columnName[(Int32)ColumnNums.batteryBusVolts].Append("Batt Volt");
            columnName[(Int32)ColumnNums.GPS].Append("GPS");
            columnName[(Int32)ColumnNums.IModem].Append("Irid Modem");
            columnName[(Int32)ColumnNums.LPS331Pressure].Append("LPS331 Press");
            columnName[(Int32)ColumnNums.LPS331Temperature].Append("LPS311 Temp");
            columnName[(Int32)ColumnNums.SHT21Humidity].Append("SHT21 Humid");
            columnName[(Int32)ColumnNums.SHT21Temperature].Append("SHT21 Temp");
            columnName[(Int32)ColumnNums.CTDTemp].Append("CTD Temp");
            columnName[(Int32)ColumnNums.CTDSalinity].Append("CTD Sal");
            columnName[(Int32)ColumnNums.TOpt].Append("Topt");
            columnName[(Int32)ColumnNums.TPhase].Append("Tphase");
            columnName[(Int32)ColumnNums.RPhase].Append("Rphase");
            columnName[(Int32)ColumnNums.NO3].Append("NO3");
            columnName[(Int32)ColumnNums.pH].Append("pH");
            columnName[(Int32)ColumnNums.FSig].Append("F Sig");
            columnName[(Int32)ColumnNums.BbSig].Append("BB Sig");
            columnName[(Int32)ColumnNums.TSig].Append("T Sig");
            columnName[(Int32)ColumnNums.platformLPFVel].Append("LPF PVel");
            columnName[(Int32)ColumnNums.platformDiffVel].Append("Diff PVel");
            columnName[(Int32)ColumnNums.platformLPFAcc].Append("LPF PAcc");
            columnName[(Int32)ColumnNums.pressureAverage].Append("Press Avg");
            columnName[(Int32)ColumnNums.pressureVariance].Append("Press Var");
            columnName[(Int32)ColumnNums.PID_setPoint].Append("PID SP");
            columnName[(Int32)ColumnNums.PID_PV].Append("PID PV");
            columnName[(Int32)ColumnNums.PID_y1].Append("PID Y1");
            columnName[(Int32)ColumnNums.PID_y2].Append("PID Y2");
            columnName[(Int32)ColumnNums.PID_I].Append("PID I");
            columnName[(Int32)ColumnNums.PID_v].Append("PID v");
            columnName[(Int32)ColumnNums.PID_u].Append("PID u");
            columnName[(Int32)ColumnNums.PID_uCPS].Append("PID uCPS");
            columnName[(Int32)ColumnNums.batteryBusAmps].Append("Batt Amps");
            columnName[(Int32)ColumnNums.Amps12V].Append("12V Amps");
            columnName[(Int32)ColumnNums.Amps33V].Append("3.3V Amps");

            // Each name is followed by a tab; counting the tab inside the date/time name, the
            // header holds 39 tabs, the same number as a pair-form row that includes a dateTime
            // value.
            columnNames.Clear();
            for (Int32 i = 0; i < (Int32)ColumnNums.lastColumn; i++)
            {
                columnNames.Append(columnName[i]);
                columnNames.Append("\t");
            }
            columnNames.Append("\r\n");


            // The card must be mounted and sdVol set before openFile, which builds the path from
            // sdVol.RootDirectory.
            sdCard = new SDCard();
            sdCard.Mount();
            sdVol = new VolumeInfo("SD");

            // Called only after columnNames is complete, because openFile writes it as the file's
            // first line.
            openFile();


            // Each line below goes through the single-value form of writeToColumns, so it is
            // logged as date, time, state and then this text.
            sbTemp.Clear();
            sbTemp.Append("File Name = ");
            sbTemp.Append(fileName.ToString());
            lock (loggerLock)
            {
                writeToColumns(sbTemp);
            }

            sbTemp.Clear();
            sbTemp.Append("Volume Total Size:     ");
            sbTemp.Append(sdVol.TotalSize.ToString());

            lock (loggerLock)
            {
                writeToColumns(sbTemp);
            }


            sbTemp.Clear();
            sbTemp.Append("Volume Free Space:     ");
            sbTemp.Append(sdVol.TotalFreeSpace.ToString());
            lock (loggerLock)
            {
                writeToColumns(sbTemp);
            }


            sbTemp.Clear();
            sbTemp.Append("PlatVel/Depth PID K = ");
            // Each PID line shows the forward constant followed by its _Reverse counterpart,
            // separated by two spaces.
            sbTemp.Append(MissionConfigFile.platVelDepthPIDConsts.K.ToString());
            sbTemp.Append("  ");
            sbTemp.Append(MissionConfigFile.platVelDepthPIDConsts.K_Reverse.ToString());
            lock (loggerLock)
            {
                writeToColumns(sbTemp);
            }

            sbTemp.Clear();
            sbTemp.Append("PlatVel/Depth PID Ti = ");
            sbTemp.Append(MissionConfigFile.platVelDepthPIDConsts.Ti.ToString());
            sbTemp.Append("  ");
            sbTemp.Append(MissionConfigFile.platVelDepthPIDConsts.Ti_Reverse.ToString());
            lock (loggerLock)
            {
                writeToColumns(sbTemp);
            }

            sbTemp.Clear();
            sbTemp.Append("PlatVel/Depth PID Td = ");
            sbTemp.Append(MissionConfigFile.platVelDepthPIDConsts.Td.ToString());
            sbTemp.Append("  ");
            sbTemp.Append(MissionConfigFile.platVelDepthPIDConsts.Td_Reverse.ToString());
            lock (loggerLock)
            {
                writeToColumns(sbTemp);
            }

            sbTemp.Clear();
            sbTemp.Append("PlatVel/Depth PID Tf = ");
            sbTemp.Append(MissionConfigFile.platVelDepthPIDConsts.Tf.ToString());
            sbTemp.Append("  ");
            sbTemp.Append(MissionConfigFile.platVelDepthPIDConsts.Tf_Reverse.ToString());
            lock (loggerLock)
            {
                writeToColumns(sbTemp);
            }

            sbTemp.Clear();
            sbTemp.Append("PlatVel/Depth PID Tt = ");
            sbTemp.Append(MissionConfigFile.platVelDepthPIDConsts.Tt.ToString());
            sbTemp.Append("  ");
            sbTemp.Append(MissionConfigFile.platVelDepthPIDConsts.Tt_Reverse.ToString());
            lock (loggerLock)
            {
                writeToColumns(sbTemp);
            }

            sbTemp.Clear();
            sbTemp.Append("PlatVel/Depth PID B = ");
            sbTemp.Append(MissionConfigFile.platVelDepthPIDConsts.B.ToString());
            sbTemp.Append("  ");
            sbTemp.Append(MissionConfigFile.platVelDepthPIDConsts.B_Reverse.ToString());
            lock (loggerLock)
            {
                writeToColumns(sbTemp);
            }

            sbTemp.Clear();
            sbTemp.Append("PlatVel/Depth PID uLow = ");
            sbTemp.Append(MissionConfigFile.platVelDepthPIDConsts.uLow.ToString());
            sbTemp.Append("  ");
            sbTemp.Append(MissionConfigFile.platVelDepthPIDConsts.uLow_Reverse.ToString());
            lock (loggerLock)
            {
                writeToColumns(sbTemp);
            }

            sbTemp.Clear();
            sbTemp.Append("PlatVel/Depth PID uHigh = ");
            sbTemp.Append(MissionConfigFile.platVelDepthPIDConsts.uHigh.ToString());
            sbTemp.Append("  ");
            sbTemp.Append(MissionConfigFile.platVelDepthPIDConsts.uHigh_Reverse.ToString());
            lock (loggerLock)
            {
                writeToColumns(sbTemp);
            }

            sbTemp.Clear();
            sbTemp.Append("PlatVel/Depth PID h = ");
            sbTemp.Append(MissionConfigFile.platVelDepthPIDConsts.h.ToString());
            sbTemp.Append("  ");
            sbTemp.Append(MissionConfigFile.platVelDepthPIDConsts.h_Reverse.ToString());
            lock (loggerLock)
            {
                writeToColumns(sbTemp);
            }
            
            sbTemp.Clear();
            sbTemp.Append("Target anchor depth = ");
            // Reads the depth of the last entry of descendTable, so the table must hold at least
            // one entry.
            sbTemp.Append(MissionConfigFile.descendTable[(MissionConfigFile.descendTable.Length - 1)].depth.ToString());
            sbTemp.Append("  ");
            lock (loggerLock)
            {
                writeToColumns(sbTemp);
            }

        }

        /// <summary>
        /// Builds one log row under loggerLock and writes it to logFile, the debug output and the
        /// Bluetooth console. With one value it writes a comment row: date, time, current state
        /// name, then the value's text. With more values they are read as pairs of column number
        /// and value. Columns are filled in order, so the pairs may come in any order, and the
        /// first pair naming a column wins.
        /// </summary>
        public static void writeToColumns(params Object[] values)
        {
            lock (loggerLock)
            {
                // Supplies the date and time of single-value rows; pair-form rows take theirs from
                // a dateTime pair instead.
                timeNow = DateTime.Now;

                sbWrite.Clear();
                if (values.Length == 1)
                {
                    sbWrite.Append(timeNow.ToString("dd-MMM-yyyy"));
                    sbWrite.Append(token);
                    sbWrite.Append(timeNow.ToString("HH:mm:ss.fff"));
                    sbWrite.Append(token);
                    // The state name comes from the current Program.CPFState, not from the caller.
                    sbWrite.Append(Program.sbStateNames[(Int32)Program.CPFState]);

                    sbWrite.Append(token);
                    sbWrite.Append(values[0]);
                }
                else
                {
                    // Pairs start at even indexes and need a value after them; with 5 values
                    // lastValueIndex is 4, so the pairs at 0 and 2 are read and index 4 is
                    // ignored.
                    lastValueIndex = values.Length - 1;
                    // Loop through all columns
                    for (columnNum = 0; columnNum < (Int32)ColumnNums.lastColumn; columnNum++)
                    {
                        // Loop through all values pairs
                        for (valueNum = 0; valueNum < lastValueIndex; valueNum += 2)
                        {
                            // The column entry is cast to Int32 and compared with the column being
                            // filled. Columns not handled specially below take a boxed Double
                            // written with six decimals, so 12.5 becomes 12.500000.
                            if ((Int32)values[valueNum] == columnNum)
                            {
                                // A dateTime value must be a DateTime; it fills two tab-separated
                                // fields, matching the two header names of this column.
                                if (columnNum == (Int32)ColumnNums.dateTime)
                                {
                                    timeNow = (DateTime)values[(valueNum + 1)];

                                    sbWrite.Append(timeNow.ToString("dd-MMM-yyyy"));
                                    sbWrite.Append(token);
                                    sbWrite.Append(timeNow.ToString("HH:mm:ss.fff"));
                                }
                                else if (columnNum == (Int32)ColumnNums.state)
                                    sbWrite.Append(Program.sbStateNames[(Int32)Program.CPFState]);

                                else if (columnNum == (Int32)ColumnNums.comment)
                                    sbWrite.Append(values[(valueNum + 1)]);
                                else if (columnNum == (Int32)ColumnNums.CTDSalinity || columnNum == (Int32)ColumnNums.TOpt ||
                                    columnNum == (Int32)ColumnNums.IModem || columnNum == (Int32)ColumnNums.GPS)
                                {
                                    // Byte-array columns take a Byte[] whose UTF-8 text has its
                                    // line breaks turned into spaces. A comment passed as sbTemp
                                    // has already been copied into sbWrite by this point, because
                                    // the comment column comes earlier in the order.
                                    sbTemp.Clear();
                                    sbTemp.Append(UTF8Encoding.UTF8.GetChars((Byte[])values[(valueNum + 1)]));
                                    sbTemp.Replace('\r', ' ');
                                    sbTemp.Replace('\n', ' ');
                                    sbWrite.Append(sbTemp);
                                }
                                else
                                    sbWrite.Append(((Double)values[(valueNum + 1)]).ToString("f6"));
                                // Only the first pair naming a column is used.
                                break;
                            }
                        }
                        // Every column gets a tab whether or not a pair filled it, so fields keep
                        // their positions; the pair {3, 12.5} alone gives three empty fields, then
                        // 12.500000, then empty fields to the end.
                        sbWrite.Append(token);
                    }
                }
                // Line breaks inside the record become spaces and zero bytes (such as the padding of
                // the byte array columns) are dropped, so the record stays one line and the first
                // zero marks its end.
                sbWrite.Replace('\r', ' ');
                sbWrite.Replace('\n', ' ');
                sbWrite.Replace("\0", String.Empty);


                // The debug copy is printed before the line ending is added.
                Debug.Print(sbWrite.ToString());

                // The line ending is added after the replacement so it survives into the file.
                sbWrite.AppendLine();

                // Clearing the array leaves zero bytes after the encoded row. Zeros were removed
                // from the text, so the first zero found below marks the row's end, and its index
                // is the byte count written.
                Array.Clear(writeArray, 0, writeArray.Length);
                UTF8Encoding.UTF8.GetBytes(sbWrite.ToString(), 0, sbWrite.Length, writeArray, 0);
                logFile.Write(writeArray, 0, Array.IndexOf(writeArray, (Byte)0));
                // The Bluetooth console receives the row with its line ending.
                BTConsole.SendLine(sbWrite);
            }
        }

        /// <summary>
        /// Logs the volume's total size and free space as two pair-form rows, each with only the
        /// comment column filled.
        /// </summary>
        private static void printVolInfo()
        {
            sbTemp.Clear();
            sbTemp.Append("Volume Total Size:     ");
            sbTemp.Append(sdVol.TotalSize.ToString());
            lock (loggerLock)
            {
                writeToColumns(ColumnNums.comment, sbTemp);
            }

            sbTemp.Clear();
            sbTemp.Append("Volume Free Space:     ");
            sbTemp.Append(sdVol.TotalFreeSpace.ToString());
            lock (loggerLock)
            {
                writeToColumns(ColumnNums.comment, sbTemp);
            }
        }

        public static void getDirectory()
        {
            // Directory.GetFiles returns full paths in the order the file system gives them; only
            // the last numFilesToGet entries are printed.
            String[] fileList = Directory.GetFiles(sdVol.RootDirectory);
            FileInfo fileInfo;

            // With 35 files, first is 15, so entries 15 to 34 are printed; with 20 files or fewer,
            // all of them are printed.
            Int32 first = fileList.Length - numFilesToGet;
            if (first < 0) first = 0;
            for (Int32 n = first; n < fileList.Length; n++)
            {
                fileInfo = new FileInfo(fileList[n]);

                Debug.Print(n.ToString() + "  File name: " + fileList[n] + "   Creation Date = " +
                  fileInfo.CreationTime.ToString() + "  Length = " + fileInfo.Length.ToString());

            }
        }

        /// <summary>
        /// Leaves fileOpen false even when no file was open, so a second call does not close again.
        /// </summary>
        public static void closeFile()
        {
            if (fileOpen)
                logFile.Close();
            fileOpen = false;
        }
        /// <summary>
        /// Starts a new log file named after the current time and writes the header to it; an open
        /// file is closed first.
        /// </summary>
        public static void openFile()
        {
            if (fileOpen) closeFile();
            timeNow = DateTime.Now;
            fileName.Clear();
            // The name has no zero padding, so 9:05:07 gives a time part of T9-5-7.
            fileName.Append(sdVol.RootDirectory);
            fileName.Append(@"\");
            fileName.Append(timeNow.Year.ToString());
            fileName.Append("-");
            fileName.Append(timeNow.Month.ToString());
            fileName.Append("-");
            fileName.Append(timeNow.Day.ToString());
            fileName.Append("T");
            fileName.Append(timeNow.Hour.ToString());
            fileName.Append("-");
            fileName.Append(timeNow.Minute.ToString());
            fileName.Append("-");
            fileName.Append(timeNow.Second.ToString());

            // With FileMode.Append, a second open in the same second adds to the existing file
            // instead of replacing it.
            logFile = new FileStream(fileName.ToString(), FileMode.Append, FileAccess.Write);
            fileOpen = true;
            // The pause means a later openFile on this thread reads a time at least one second
            // later.
            Thread.Sleep(1000);
            lock (loggerLock)
            {
                // The header is all ASCII, so its character count equals the byte count passed to
                // Write.
                logFile.Write(UTF8Encoding.UTF8.GetBytes(columnNames.ToString()), 0, columnNames.Length);
            }
            BTConsole.SendLine(columnNames);
            Debug.Print(columnNames.ToString());
        }


        public static void unMount()
        {
            // Unmount the file system are we are done using the SDCard
            sdCard.Unmount();
        }

        /// <summary>
        /// Returns the shared sbPrefix holding date, time, current state name and comment,
        /// separated by tabs. The date uses the MMM dd, yyyy form, unlike the dd-MMM-yyyy form of
        /// writeToColumns.
        /// </summary>
        public static StringBuilder getPrefix(StringBuilder comment)
        {
            timeNow = DateTime.Now;
            sbPrefix.Clear();
            sbPrefix.Append(timeNow.ToString("MMM dd, yyyy"));
            sbPrefix.Append(token);
            sbPrefix.Append(timeNow.ToString("HH:mm:ss.fff"));
            sbPrefix.Append(token);
            sbPrefix.Append(Program.sbStateNames[(Int32)Program.CPFState]);
            sbPrefix.Append(token);
            sbPrefix.Append(comment);
            return sbPrefix;
        }


        /// <summary>
        /// Same layout, but with a time and state supplied by the caller, such as those stored with
        /// a queued record.
        /// </summary>
        public static StringBuilder getPrefix(DateTime timeStamp, Program.CPFStates state, StringBuilder comment)
        {
            sbPrefix.Clear();
            sbPrefix.Append(timeStamp.ToString("MMM dd, yyyy"));
            sbPrefix.Append(token);
            sbPrefix.Append(timeStamp.ToString("HH:mm:ss.fff"));
            sbPrefix.Append(token);
            sbPrefix.Append(Program.sbStateNames[(Int32)state]);
            sbPrefix.Append(token);
            sbPrefix.Append(comment);
            return sbPrefix;
        }

        /// <summary>
        /// Byte-array form: the whole array is decoded, so trailing zero padding comes through as
        /// null characters.
        /// </summary>
        public static StringBuilder getPrefix(DateTime timeStamp, Program.CPFStates state, Byte[] byteArrayComment)
        {
            sbPrefix.Clear();
            sbPrefix.Append(timeStamp.ToString("MMM dd, yyyy"));
            sbPrefix.Append(token);
            sbPrefix.Append(timeStamp.ToString("HH:mm:ss.fff"));
            sbPrefix.Append(token);
            sbPrefix.Append(Program.sbStateNames[(Int32)state]);
            sbPrefix.Append(token);
            sbPrefix.Append(UTF8Encoding.UTF8.GetChars(byteArrayComment));
            return sbPrefix;
        }

        /// <summary>
        /// Writes the bytes of a ready-made line straight to the log file, then echoes the decoded
        /// text; the parameter hides the inArray field.
        /// </summary>
        public static void writeComment(Byte[] inArray)
        {
            // With a zero at index 3, four bytes are written, the zero included; with no zero, or
            // a zero at index 0, the whole array is written.
            if (Array.IndexOf(inArray, (Byte)0) > 0)
                logFile.Write(inArray, 0, Array.IndexOf(inArray, (Byte)0) + 1);
            else
                logFile.Write(inArray, 0, inArray.Length);

            sbTemp.Clear();
            // The whole array is decoded for the echo, not just the part written to the file.
            sbTemp.Append(UTF8Encoding.UTF8.GetChars(inArray));
            BTConsole.SendLine(sbTemp);
            Debug.Print(sbTemp.ToString());
        }

        /// <summary>
        /// Column positions in log order; each value is an index into columnName and the number
        /// used in writeToColumns pairs. lastColumn is the count, 38, and sizes the arrays and
        /// loops, so a new column goes before it and needs a name in init.
        /// </summary>
        public enum ColumnNums
        {
            dateTime,
            state,
            comment,
            pressure,
            bellowsPosition,
            batteryBusVolts,
            GPS,
            IModem,
            LPS331Pressure,
            LPS331Temperature,
            SHT21Humidity,
            SHT21Temperature,
            CTDTemp,
            CTDSalinity,
            TOpt,
            TPhase,
            RPhase,
            NO3,
            pH,
            FSig,
            BbSig,
            TSig,
            platformLPFVel,
            platformDiffVel,
            platformLPFAcc,
            pressureAverage,
            pressureVariance,
            PID_setPoint,
            PID_PV,
            PID_y1,
            PID_y2,
            PID_I,
            PID_v,
            PID_u,
            PID_uCPS,
            batteryBusAmps,
            Amps12V,
            Amps33V,
            lastColumn
        }

    }
}
