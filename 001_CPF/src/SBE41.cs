using System;
using System.Text;
using Microsoft.SPOT;
using Microsoft.SPOT.Hardware;
using System.IO.Ports;
using System.Threading;

namespace CPF //Controlled Profiling Float
{
    /// <summary>
    /// Drives the SBE41 CTD over COM4. It sends text commands, collects LF-terminated replies into
    /// the shared queue, parses pressure, and filters it into velocity, acceleration and depth
    /// variance.
    /// </summary>
    class SBE41
    {
        //SBE41 Variables
        #region variables

        // Configure serial port to interface with SBE41.
        private static SerialPort SBE41Port = new SerialPort("COM4", 9600, Parity.None, 8, StopBits.One);
        private static Timer SBE41Timer = null;
        public static bool stopSBE41Timer = false;

        /// <summary>
        /// DR and Mode are control lines to the sensor. setCommandMode and exitCommandMode toggle
        /// them in a fixed order.
        /// </summary>
        private static OutputPort DR = new OutputPort((Cpu.Pin)32, false);
        private static OutputPort Mode = new OutputPort((Cpu.Pin)37, true);
        private static OutputPort serialTX;

        private static byte[] pressureBytes = new byte[16];

        private static byte[] header = Encoding.UTF8.GetBytes("CTD ");
        private static byte[] message = new byte[256];
        private static byte space = 0x20;
        private static byte CR = 0x0D;
        private static byte LF = 0x0A;
        private static byte comma = 0x2C;

        private static byte STX = LF; //0x0A;
        private static byte token = space; //0x20;
        /// <summary>
        /// pressureBytesIndex is reset only at the end of parse, so every parse call starts writing
        /// at index 0.
        /// </summary>
        private static int pressureBytesIndex = 0;
        private static int timerState = 0;
        private static int parserI = 0;
        private static int inArrayLength = 0;

        private static object SBE41Lock = new object();
        private static StringBuilder sbTemp = new StringBuilder(256);
        private static StructQueue.qStruct qS = new StructQueue.qStruct();

        /* StartProfile command assumes that the profile functionality has been configured.
         * The profile has been named profile, see SB41 command set. All future profiles will
         * be named profile. To start profiling, I chose profile 5. If you profile module instructions 
         * are incorrect you are going to get an erroneous pump response online => Pressures and temperatures.*/
        private static readonly StringBuilder startProfileCommand = new StringBuilder("startprofile5\r");
        /// <summary>
        /// Sized from the command text, which is ASCII, so the UTF-8 byte count matches the
        /// character count. Init fills it.
        /// </summary>
        private static byte[] startProfileCommandBytes = new byte[startProfileCommand.Length];

        /// <summary>
        /// ASCII "fp" followed by CR.
        /// </summary>
        private static readonly byte[] fpCommand = { 0x66, 0x70, 0x0D };
        /// <summary>
        /// ASCII "ds" followed by CR.
        /// </summary>
        private static readonly byte[] dsCommand = { 0x64, 0x73, 0x0D };
        private static readonly StringBuilder pcutoff = new StringBuilder("pcutoff=");
        private static readonly StringBuilder outputptsYes = new StringBuilder("outputpts=y\r");
        private static readonly StringBuilder tsWait = new StringBuilder("tswait=2\r");
        private static readonly StringBuilder outputptsNo = new StringBuilder("outputpts=n\r");
        private static readonly StringBuilder stopProfileCommand = new StringBuilder("stopprofile\r");
        /// <summary>
        /// ASCII "dd" followed by CR.
        /// </summary>
        private static readonly byte[] ddCommand = { 0x64, 0x64, 0x0D };
        /// <summary>
        /// ASCII "pts" followed by CR.
        /// </summary>
        private static readonly byte[] ptsCommand = { 0x70, 0x74, 0x73, 0x0D };
        /// <summary>
        /// LF then CR.
        /// </summary>
        private static readonly byte[] crlfCommand = { 0x0A, 0x0D };
        private static readonly StringBuilder qsr = new StringBuilder("qsr\r");
        public static bool sbe41SamplePTS = false;
        private static bool onePTSSample = false;

        private static byte ETX = LF; //0x0A;
        /// <summary>
        /// The DataReceived handler reads into this buffer, at most 2048 bytes at a time.
        /// </summary>
        private static byte[] bytesRead = new byte[2048];
        /// <summary>
        /// Holds one partial line across DataReceived events until an LF arrives.
        /// </summary>
        private static byte[] messageBytes = new byte[2048];
        private static int messageIndex = 0;
        private static double parsedPressure = Double.NaN;
        public static double temperature = Double.NaN;   //SBE41 Temperature
        public static double salinity = Double.NaN;	 //SBE41 Salinity 

        private static int messageNum = 0;
        private static int bytesToRead = 0;
        /// <summary>
        /// Sample interval in seconds, set in Init. The velocity and acceleration outputs are
        /// per-sample sums divided by dt.
        /// </summary>
        private static double dt;

        private static StringBuilder sbInArray = new StringBuilder(64);
        private static StringBuilder inSB = new StringBuilder(4096);
        private static StringBuilder sbParsePOnlyErrorMsg = new StringBuilder("Error in SBE41 parsePOnly");

        // structure to return pressure, velocity and acceleration from low pass filters
        public struct LPFResults
        {
            public double LPFPressure;
            public double LPFVel;
            public double LPFAcc;
            public double diffVel;
            public double pressureAverage;
            public double pressureVariance;
        }

        private static LPFResults SBE41LPFResults;

        //New version of LPF software 2/28/2013UTC
        //Apply filter to Sensor(SBE41 in this case)Pressure
        private static bool initializeFilter = true;

        //FIR filter, 7 tap, window, Hamming.
        //fc =  0.25000000
        //fs =  1.00000000
        //N  =  7
        private static double[] filterCoef = new double[] { 0.0901710433185739, 0.1513300042257770, 0.0938238549388120, 0.0, -0.0938238549388120, -0.151330004225777, -0.0901710433185739 };
        private static int numCoef = filterCoef.Length;

        private static double accum = 0.0;
        // variables used to compute instantaneous variance.
        private static double x1 = 0.0;
        private static double x2 = 0.0;
        private static double y1 = 0.0;
        private static double y2 = 0.0;
        /// <summary>
        /// Running sums over the last numCoef samples of pressure (sx1) and pressure squared (sx2).
        /// y1 and y2 hold the samples about to leave the window.
        /// </summary>
        private static double sx1 = 0.0;
        private static double sx2 = 0.0;
        private static double pressureAverage = 0.0;
        private static double pressureVariance = 0.0;
        private static double[] velFilterDelayLine = new double[numCoef];
        private static double[] accFilterDelayLine = new double[numCoef];
        private static double[] x1DelayLine = new double[numCoef];
        private static double[] x2DelayLine = new double[numCoef];

        #endregion variables

        //SBE41 functions
        #region functions

        public static void Init()
        {
            #region initialize_convenient_globals
            // Init appends to pcutoff each time it runs, so calling it twice sends a malformed
            // command.
            Array.Clear(messageBytes, 0, messageBytes.Length);
            Array.Clear(bytesRead, 0, bytesRead.Length);
            Array.Clear(startProfileCommandBytes, 0, startProfileCommandBytes.Length);
            Array.Copy(Encoding.UTF8.GetBytes(startProfileCommand.ToString()), startProfileCommandBytes, startProfileCommand.Length);
            pcutoff.Append(configFile.cpPressureCutoff.ToString());
            pcutoff.Append("\r");
            #endregion initialize_convenient_globals

            // Configure QS
            qS.byteArray = new byte[StructQueue.qRecordWidth];

            // The control lines are set before the port opens, so the sensor is already in command
            // mode when the first CRLF is sent.
            setCommandMode();

            //Set up callback to handle data from SBE41
            SBE41Port.DataReceived += new SerialDataReceivedEventHandler(portDataReceivedHandler);

            //set filter time step dt to 3 seconds
            dt = 3.0;
            // Configure SerialPort
            SBE41Port.ReadTimeout = 5000;
            // The write timeout leaves room for the longest command at 9600 baud, about 1 ms per
            // byte; a timeout thrown on the timer thread would end the program.
            SBE41Port.WriteTimeout = 1000;

            // Open the SBE41Port so it may initialize with the SBE41.
            SBE41Port.Open();
            // Clears bytes picked up before initialization, so the first queued message starts
            // with a fresh reply.
            SBE41Port.DiscardInBuffer();
            SBE41Port.DiscardOutBuffer();

            sendCRLF();
            Thread.Sleep(1000);

            // Let SBE41 sample for awhile and then stop Profile
            Thread.Sleep(5000);

            // I found that if the battery went low that the SBE41 would autostart profiling and after as much
            // as a day, the pump in the SBE41 would run away until oil got pumped into the plASBE41 and into the sea.
            // Issuing stopprofile during surface par provides the rundown prevent
            // provides the rundown prevention.
            stopProfile();

            // Each setup command is followed by a 1 s pause so that the sensor finishes replying
            // before the next command is written.
            sendPressureCutoffCommand();
            Thread.Sleep(1000);

            sendOutputPTSNoCommand();
            Thread.Sleep(1000);

            // Sample PTS every 2 Seconds
            setTSWait();
            Thread.Sleep(1000);

        }

        /// <summary>
        /// Starts the three-state poll in commandModeTimerCallback: first call after 0.5 s. The
        /// callback itself sets every later period.
        /// </summary>
        public static void startCommandModeTimer()
        {
            // 0.5 second to start

                // command SBE41 every 3 sec

            SBE41Timer = new Timer(commandModeTimerCallback, null, 500, configFile.SBE41SamplePeriod);
        }

        /// <summary>
        /// Only sets a flag. The timer stops at the next state-2 or one-sample step of the
        /// callback.
        /// </summary>
        public static void stopTimer()
        {
            stopSBE41Timer = true;
        }

        public static void restartTimer(int dueTime, int period)
        {
            stopSBE41Timer = false;
            // Throws if startCommandModeTimer has not created the timer yet.
            SBE41Timer.Change(dueTime, period);
        }

        static void sendFastPressure()
        {
            // Send command
            SBE41Port.Write(fpCommand, 0, fpCommand.Length);
        }

        public static void displaySettings()
        {
            // Send command
            SBE41Port.Write(dsCommand, 0, dsCommand.Length);
        }

        static void sendPressureCutoffCommand()
        {
            // Send command
            SBE41Port.Write(Encoding.UTF8.GetBytes(pcutoff.ToString()), 0, pcutoff.Length);
        }

        static void sendOutputPTSYesCommand()
        {
            // Send command
            SBE41Port.Write(Encoding.UTF8.GetBytes(outputptsYes.ToString()), 0, outputptsYes.Length);
        }

        static void setTSWait()
        {
            // Send command
            SBE41Port.Write(Encoding.UTF8.GetBytes(tsWait.ToString()), 0, tsWait.Length);
        }

        static void sendOutputPTSNoCommand()
        {
            // Send command
            SBE41Port.Write(Encoding.UTF8.GetBytes(outputptsNo.ToString()), 0, outputptsNo.Length);
        }

        public static void startProfile()
        {
            // Send command
            SBE41Port.Write(startProfileCommandBytes, 0, startProfileCommandBytes.Length);
        }

        public static void stopProfile()
        {
            // Send command
            SBE41Port.Write(Encoding.UTF8.GetBytes(stopProfileCommand.ToString()), 0, stopProfileCommand.Length);
        }

        public static void dumpData()
        {
            // Send command
            SBE41Port.Write(ddCommand, 0, ddCommand.Length);
        }

        public static void sendPTS()
        {
            SBE41Port.Write(ptsCommand, 0, ptsCommand.Length);
        }

        public static void sendCRLF()
        {
            // Send command
            SBE41Port.Write(crlfCommand, 0, crlfCommand.Length);
        }

        static void sendSleepCommand()
        {
            // Send command
            SBE41Port.Write(Encoding.UTF8.GetBytes(qsr.ToString()), 0, qsr.Length);
        }

        public static void exitCommandMode()
        {
            // Sends qsr, waits for the sensor to act on it, then sets DR low and Mode high.
            sendSleepCommand();
            Thread.Sleep(1000);

            DR.Write(false);
            Mode.Write(true);
            Thread.Sleep(1000);
        }

        public static void setCommandMode()
        {
            //DR = false
            //Mode = true
            Mode.Write(false);
            // Mode goes low before DR goes high, with a 1 ms gap between them.
            Thread.Sleep(1);
            DR.Write(true);
        }

        /// <summary>
        /// A cycle of three states: send fp, then CRLF 1 s later, then idle 0.5 s later. State 2
        /// waits 1.5 s, so a full cycle is about 3 s. Each Change gives its wait as the due time,
        /// so the next step comes after that wait.
        /// </summary>
        private static void commandModeTimerCallback(Object state)
        {
            if (onePTSSample)
            {
                //if this is set then only want to sample for one PTS command
                //and stop.

                sendPTS();
                onePTSSample = false;
                // Only this branch and state 2 obey stopSBE41Timer. Change(-1, -1) disables the
                // timer.
                if (stopSBE41Timer) SBE41Timer.Change(-1, -1);
                else SBE41Timer.Change(10000, 10000);
            }
            else
            {
                switch (timerState)
                {
                    case 0:
                        sendFastPressure();  //ask for faster press from the sensor
                        timerState = 1;
                        SBE41Timer.Change(1000, 1000);
                        break;
                    case 1:
                        sendCRLF();  //the response ends in CRLF. Next time, we can read the response.
                        timerState = 2;
                        SBE41Timer.Change(500, 500);
                        break;
                    case 2:
                        // A request in sbe41SamplePTS is turned into onePTSSample here, so the
                        // next tick sends pts instead of fp.
                        timerState = 0;
                        if (sbe41SamplePTS)
                        {
                            //want to sample immediately
                            onePTSSample = true;
                            sbe41SamplePTS = false;
                        }
                        if (stopSBE41Timer) SBE41Timer.Change(-1, -1);
                        else SBE41Timer.Change(1500, 1500);
                        break;
                }
            }
        }

        // SBE41Timer callback function. 
        private static void SBE41TimerCallback(Object state)
        {
            if (onePTSSample)
            {
                //if this is set then only want to sample for one PTS command
                //and stop.

                switch (timerState)
                {
                    case 0:
                        SBE41Port.Close();
                        serialTX = new OutputPort((Cpu.Pin)7, false);
                        Mode.Write(true);
                        timerState = 1;
                        SBE41Timer.Change(0, 100);
                        break;
                    case 1:
                        timerState = 2;
                        DR.Write(true);
                        SBE41Timer.Change(0, 50);
                        break;
                    case 2:
                        DR.Write(false);
                        timerState = 3;
                        SBE41Timer.Change(0, 500);
                        break;
                    case 3:
                        Mode.Write(false);
                        timerState = 4;
                        SBE41Timer.Change(0, 200);
                        break;
                    case 4:
                        serialTX.Dispose();
                        SBE41Port.Open();
                        timerState = 0;
                        onePTSSample = false;
                        SBE41Timer.Change(0, 10000);
                        break;
                }
            }
            else
            {
                switch (timerState)
                {
                    case 0:
                        SBE41Port.Close();
                        serialTX = new OutputPort((Cpu.Pin)7, false);
                        Mode.Write(true);
                        timerState = 1;
                        SBE41Timer.Change(0, 100);
                        break;
                    case 1:
                        DR.Write(true);
                        timerState = 2;
                        SBE41Timer.Change(0, 50);
                        break;
                    case 2:
                        DR.Write(false);
                        timerState = 3;
                        SBE41Timer.Change(0, 50);
                        break;
                    case 3:
                        Mode.Write(false);
                        timerState = 4;
                        SBE41Timer.Change(0, 200);
                        break;
                    case 4:
                        serialTX.Dispose();
                        SBE41Port.Open();
                        timerState = 0;
                        if (sbe41SamplePTS)
                        {
                            //want to sample immediately
                            onePTSSample = true;
                            sbe41SamplePTS = false;
                        }
                        SBE41Timer.Change(0, 2600);
                        break;
                }
            }
        }


        /// <summary>
        /// Splits incoming bytes into LF-terminated lines. Each line is enqueued with a timestamp
        /// and the current program state. A partial line carries over to the next event.
        /// </summary>
        private static void portDataReceivedHandler(object sender, SerialDataReceivedEventArgs e)
        {
            //Past SBE41 data
            bytesToRead = SBE41Port.BytesToRead;
            try
            {
                // Only the bytes read are processed, at most a buffer's worth; the rest raise a
                // later event.
                bytesToRead = SBE41Port.Read(bytesRead, 0, Math.Min(bytesToRead, bytesRead.Length));
            }
            catch
            {
                Debug.Print("SBE41 Read Exception");
                bytesToRead = 0;
            }

            for (int i = 0; i < bytesToRead; i++)
            {
                messageBytes[messageIndex] = bytesRead[i];
                // A line ends at LF, or when messageBytes is full, so 2048 bytes without an LF
                // are flushed rather than run past its end.
                if ((messageBytes[messageIndex] == LF) || (messageIndex >= messageBytes.Length - 1))
                {
                    //Reached end of message put message in queue
                    //Get timestamp, copy message read into byte array, copy state, and enqueue in structqueue
                    // qS is one shared struct, which parsePOnly fills too, so it is filled under
                    // the lock. Enqueue stores a copy of the struct, but byteArray is a reference,
                    // so every queued entry shares the same bytes unless the queue copies them.
                    lock (SBE41Lock)
                    {
                        qS.timeStamp = DateTime.Now;
                        qS.state = Program.CPFState;
                        Array.Clear(qS.byteArray, 0, qS.byteArray.Length);
                        // Copies the line including its LF, cut at the record's 512 bytes.
                        Array.Copy(messageBytes, qS.byteArray, Math.Min(messageIndex + 1, qS.byteArray.Length));

                        //Set record type to SBE41
                        qS.qRecordType = StructQueue.QRecordType.SBE41;
                        Program.sQueue.Enqueue(qS);
                    }
                    messageNum++;
                    messageIndex = 0;

                    Array.Clear(messageBytes, 0, messageBytes.Length);
                }
                else
                {
                    messageIndex++;
                }
            }
        }

        // Parse input array for pressure value
        public static double parse(byte[] inArray)
        {
            // Returns -1 if no zero byte exists. The loop test then fails at once, and the empty
            // result fails to parse, giving NaN.
            inArrayLength = Array.IndexOf(inArray, 0);

            try
            {
                // If there is no space the index is -1, the indexing below throws, and the result
                // is NaN.
                parserI = Array.IndexOf(inArray, token);
                //Start parsing after first token encountered.

                while ((inArray[parserI] != CR) && (inArray[parserI] != comma) && parserI < inArrayLength)
                {
                    //while we haven't reached the end of the string
                    pressureBytes[pressureBytesIndex] = inArray[parserI];
                    pressureBytesIndex = pressureBytesIndex + 1;

                    parserI = parserI + 1;
                }
                // Convert array to string for parsing
                sbTemp.Clear();
                // Converts all 16 bytes, trailing zeros included. Double.Parse has to accept those
                // padding characters for parsing to succeed.
                sbTemp.Append(Encoding.UTF8.GetChars(pressureBytes));
                parsedPressure = Double.Parse(sbTemp.ToString());
            }
            catch
            {
                //With GPSTime removed from SBE41 message we should be parsing correctly.
                Debug.Print("Error Parsing SBE41 Message");
                parsedPressure = Double.NaN;
            }
            Array.Clear(pressureBytes, 0, pressureBytes.Length);
            pressureBytesIndex = 0;
            return parsedPressure;
        }

        /// <summary>
        /// Parses a reply made of only a pressure value followed by CR LF. CR must sit at index 8
        /// or later and LF at index 9 or later, otherwise the result is NaN with no error record.
        /// </summary>
        public static double parsePOnly(byte[] inBytes)
        {
            double pressure = Double.NaN;

            int firstCR = -1;
            int firstLF = -1;

            inSB.Clear();
            inSB.Append(Encoding.UTF8.GetChars(inBytes));
            try
            {
                firstCR = Array.IndexOf(inBytes, CR);
                firstLF = Array.IndexOf(inBytes, LF);

                if (firstCR >= 8 && firstLF >= 9)
                {
                    // Swaps CR and LF for NUL instead of removing them, and the trailing zero
                    // bytes of the buffer stay in the string. Parsing succeeds only if
                    // Double.Parse tolerates those characters.
                    inSB.Replace('\r', '\0');
                    inSB.Replace('\n', '\0');
                    pressure = Double.Parse(inSB.ToString());
                }
                else pressure = Double.NaN;
            }
            catch
            {
                //Error parsing data
                ErrorHandler.incrParsePOnlyErrors();

                //Put Error message in Queue - Message was constructed in constructor
                // Parse failures are logged to the shared queue as an SBE41 record with fixed
                // text, using the same shared qS as the receive handler, under the same lock.
                lock (SBE41Lock)
                {
                    qS.timeStamp = DateTime.Now;
                    qS.state = Program.CPFState;
                    Array.Clear(qS.byteArray, 0, qS.byteArray.Length);
                    Array.Copy(Encoding.UTF8.GetBytes(sbParsePOnlyErrorMsg.ToString()), qS.byteArray, sbParsePOnlyErrorMsg.Length);
                    //Set record type to SBE41
                    qS.qRecordType = StructQueue.QRecordType.SBE41;
                    Program.sQueue.Enqueue(qS);
                }

                pressure = Double.NaN;
            }
            return pressure;

        }

        /// <summary>
        /// Call once per sample, dt seconds apart. The first call fills every delay line with that
        /// sample, so the outputs start at zero velocity, zero acceleration and zero variance
        /// instead of a step.
        /// </summary>
        public static LPFResults LPFPressure(double pressureSample)
        {
            if (initializeFilter)
            {
                sx1 = 0.0;
                sx2 = 0.0;
                for (int i = 0; i < numCoef; i++)
                {
                    //Initialize filter delay lines with the first pressure sample.
                    velFilterDelayLine[i] = pressureSample;
                    x1DelayLine[i] = pressureSample;
                    x2DelayLine[i] = pressureSample * pressureSample;
                    sx1 = sx1 + x1DelayLine[i];
                    sx2 = sx2 + x2DelayLine[i];
                }
                // y1 and y2 hold the oldest window entries, which are subtracted when the new
                // sample arrives.
                y1 = x1DelayLine[numCoef - 1];
                y2 = x2DelayLine[numCoef - 1];
            }

            // Unfiltered pressure
            SBE41LPFResults.LPFPressure = pressureSample;

            // Filter Velocity
            accum = 0.0;
            //most recent pressure measurement is first in velFilterDelayLine
            velFilterDelayLine[0] = pressureSample;
            for (int i = 0; i < numCoef; i++)
            {
                // Worked example: pressure rising 1 dbar per sample, newest first, gives a sum of
                // about -0.67 per sample step. With dt = 3 and the sign flip, velocity is about
                // 0.22 per second, positive upward for falling pressure.
                accum = accum + filterCoef[i] * velFilterDelayLine[i];
            }
            //multiply by -1 because convention for velocity is opposite the direction of pressure
            //change if calculating total mission distance.
            SBE41LPFResults.LPFVel = -1.0 * accum / dt;

            // Unfiltered instantaneous pressure change of centimeters/s.
            SBE41LPFResults.diffVel = (velFilterDelayLine[1] - velFilterDelayLine[0]) / dt;

            //Filter Acceleration
            if (initializeFilter)
            {
                for (int i = 0; i < numCoef; i++)
                {
                    //Need Acceleration filter delay line initialized to avoid spurious readings at Start
                    accFilterDelayLine[i] = SBE41LPFResults.LPFVel;
                    // Cleared here, after velocity has been computed, so the next call skips both
                    // initialization blocks.
                    initializeFilter = false;
                }
            }
            accum = 0.0;
            // Acceleration applies the same derivative filter to the velocity series. It is
            // divided by dt once more, so its units are pressure per second squared.
            accFilterDelayLine[0] = SBE41LPFResults.LPFVel;
            for (int i = 0; i < numCoef; i++)
            {
                accum = accum + filterCoef[i] * accFilterDelayLine[i];
            }

            // Collect Acceleration
            SBE41LPFResults.LPFAcc = accum / dt;

            //Compute pressure average,variance to establish floats depth standard deviation
            x1 = pressureSample;
            x2 = x1 * x1;
            // A sliding-window update: the newest sample is added and the oldest, y1, is removed.
            // Rounding error in the sums builds up over long runs.
            sx1 = sx1 + x1 - y1;
            sx2 = sx2 + x2 - y2;

            //Process results
            pressureAverage = (sx1 / numCoef);
            // The sample variance with n - 1. Worked example: window samples 1 to 7 give (7*140 -
            // 784) / 42 = 4.67.
            pressureVariance = (numCoef * sx2 - sx1 * sx1) / (numCoef * (numCoef - 1));
            SBE41LPFResults.pressureAverage = pressureAverage;
            SBE41LPFResults.pressureVariance = pressureVariance;


            //Shift delay lines
            x1DelayLine[0] = x1;
            x2DelayLine[0] = x2;
            // Captures the current last entries before the shift, so the next call removes the
            // sample that is about to drop out of the window.
            y1 = x1DelayLine[numCoef - 1];
            y2 = x2DelayLine[numCoef - 1];
            // Shifts from the tail toward the head so that no entry is overwritten before it is
            // copied.
            for (int i = numCoef - 2; i >= 0; i--)
            {
                velFilterDelayLine[i + 1] = velFilterDelayLine[i];
                accFilterDelayLine[i + 1] = accFilterDelayLine[i];
                x1DelayLine[i + 1] = x1DelayLine[i];
                x2DelayLine[i + 1] = x2DelayLine[i];
            }
            return SBE41LPFResults;
        }

        #endregion functions
    }
}
