using System;
using System.Threading;
using System.Text;
using System.Collections;
using System.IO.Ports;
using Microsoft.SPOT;
using Microsoft.SPOT.Hardware;
using GHI;
using CPF;

namespace CPF
{
    /// <summary>
    /// Every field and method is static, so Main, the timer callbacks and processStructQ all share
    /// one set of state. The timer callbacks run on timer threads, while everything else here runs
    /// on the main thread inside the while loop in Main.
    /// </summary>
    public class Program
    {
        /// <summary>
        /// Eighteen members including lastState, which matches the length of sbStateNames below. A
        /// new state inserted here also needs a larger name array and a matching entry wherever the
        /// names are filled.
        /// </summary>
        public enum CPFStates
        {
            NotRunning, RunEngrTest,
            InitializeMission, InitializeProfile,
            SurfaceOpsSetBellows, PreMissionDelay, SurfaceOps, AutoballastSetBellows, AutoballastRetract,
            Descend, Anchor, DeAnchor, Ascend, Surface, EmergencyAscend,
            ProcessErrors, Exit,
            lastState
        };
        /// <summary>
        /// Written by the main loop, by processStructQ when a limit trips or the bottom is
        /// detected, and by the EXIT console command. PTHTimerCallback reads it on a timer thread
        /// to stamp PTH records with the state current at the tick.
        /// </summary>
        public static CPFStates CPFState;

        //Velocity Control States: used to set points for velocity PID controller
        public enum VelStates { none, down, downSlow, stop, upSlow, up };
        /// <summary>
        /// Within this class VelState is only reset to none on Descend entry and when Descend hands
        /// over to Ascend; it is public so other classes can read it.
        /// </summary>
        public static VelStates VelState;

        //Moving States
        public enum MovingStates { none, transit, enterPark, parked, leavePark, sample, exitDescend, exitAscend };
        /// <summary>
        /// Set to transit when Descend starts or ends and to exitAscend when Ascend reaches the
        /// surface band or the end of its table.
        /// </summary>
        public static MovingStates MovingState;

        //Engineering Tests
        private enum EngrTests { none, noOps, runBellows, cycleBellows, stepBellows, sendSBD, holdDepth, readOptode, getDirectory, exitProgram };
        /// <summary>
        /// Chooses the branch run inside RunEngrTest. Main sets it to noOps before the mission
        /// starts, and one-shot tests such as sendSBD and getDirectory set it back to noOps after
        /// running once so they are not repeated on the next pass.
        /// </summary>
        private static EngrTests engrTest = EngrTests.none;

        //flags for initial surface ops
        public static bool timeSynched = false;
        private static bool telemetryDone = false;

        //flag for main loop
        private static bool missionRun = true;

        //flags for main state machine
        private static bool stateTimedout = false;
        /// <summary>
        /// When true, the next pass of the current state runs its entry block, which calls
        /// basicStateEntry and so sets this back to false. Transitions set it to true before
        /// changing CPFState so that the new state's entry block runs.
        /// </summary>
        private static bool stateEntry = true;
        public static bool hitBottom = false;
        /// <summary>
        /// Set by the GO console command. PreMissionDelay and SurfaceOps consume it and clear it
        /// when they leave, and SurfaceOps also clears it on entry, so a GO sent before SurfaceOps
        /// starts does not carry over into it.
        /// </summary>
        private static bool surfaceOpsGo = false;
        /// <summary>
        /// Gates the velocity PID in processStructQ: only while this is true does each valid
        /// pressure sample drive BuoyancyControl.PIDPlatformVelocity toward PVSetPoint. Every limit
        /// trip and basicStateEntry clear it.
        /// </summary>
        private static bool runPVPID = false;

        //flag for engineering log file upload when shore staff give Go command
        private static bool uploadEngrFile = false;
        /// <summary>
        /// The field default is replaced from configFile.RecoveryMode in Main. The RECOVERYTRUE and
        /// RECOVERYFALSE commands change it at run time, and EmergencyAscend forces it to true on
        /// every pass.
        /// </summary>
        private static bool SORecoveryMode = true;

        //flags for descend, used once per descent at each set of depths
        private static bool gotParkSample = false;

        //flag for check pressure not changing in E/A
        private static bool checkStuckPressure = false;

        //Queue class for all sensor data and console commands
        public static StructQueue sQueue = new StructQueue();
        /// <summary>
        /// Reused for each record taken from sQueue, so processStructQ handles one record at a time
        /// in the order they were dequeued.
        /// </summary>
        private static StructQueue.qStruct qStructure = new StructQueue.qStruct();

        //StringBuilders for strings that are used often, to reduce string creation
        // and garbage collection, and heap memory fragmentation
        private static StringBuilder sbTemp = new StringBuilder(256);

        //StringBuilder for CPF state names
        public static StringBuilder[] sbStateNames = new StringBuilder[18];

        //StringBuilder for velocity control state names
        public static StringBuilder[] VelStateNames = new StringBuilder[6];

        //StringBuilder for moving state names
        public static StringBuilder[] MovingStateNames = new StringBuilder[8];

        //Common text strings used in logging state info
        private static readonly StringBuilder sbStateEntry = new StringBuilder("State Entry");
        /// <summary>
        /// Fixed log texts written on normal exit, timeout, emergency and error transitions; the
        /// state column of each row comes from the logger rather than from the text.
        /// </summary>
        private static readonly StringBuilder sbStateExit = new StringBuilder("Normal state exit");
        private static readonly StringBuilder sbStateTimedout = new StringBuilder("State timed out, exiting state");
        private static readonly StringBuilder emergencyAscendComment = new StringBuilder("Max Pressure Detected, Emergency Ascend");
        private static readonly StringBuilder surfaceOpsWaitLine = new StringBuilder("Waiting for Console Command\r\n");
        /// <summary>
        /// Holds the name of the log file that SurfaceOps closed, captured before closeFile and
        /// openFile change EngrLogger.fileName, so the previous profile's file can still be
        /// uploaded afterwards.
        /// </summary>
        private static readonly StringBuilder lastFileName = new StringBuilder(128);
        /// <summary>
        /// Holds the fixed path that the getDirectory engineering test passes to
        /// BTConsole.uploadDataFileWhole.
        /// </summary>
        private static readonly StringBuilder testFileName = new StringBuilder(128);
        private static readonly StringBuilder UDF = new StringBuilder("Uploading Data File");
        private static readonly StringBuilder WFCC = new StringBuilder("Waiting for Console Command");
        private static readonly StringBuilder BBVError = new StringBuilder("Battery Bus Voltage below threshold, beginning Emergency Ascend");
        private static readonly StringBuilder BPError = new StringBuilder("Bellows position exceeds limits, beginning Emergency Ascend");
        private static readonly StringBuilder EPP = new StringBuilder("Exiting Park Period");
        private static readonly StringBuilder toDeepError = new StringBuilder("Current depth exceeds max pressure, beginning Emergency Ascend");
        private static readonly StringBuilder BottomDetect = new StringBuilder("Bottom detected based on pressure variance value");
        private static readonly StringBuilder TimerNull = new StringBuilder("Surface Ops set state timer null after first profile");
        private static readonly StringBuilder sbEAStateExit = new StringBuilder("Exiting Emergency Ascend State");
        private static readonly StringBuilder pressureStuckError = new StringBuilder("Pressure isn't changing, beginning Emergency Ascend");
        private static readonly StringBuilder exitAnchorTripped = new StringBuilder("Anchor state exit threshold tripped");

        //CPF State Timer:
        private static Timer CPFStateTimer;

        //ADC Timer
        private static Timer ADCTimer;

        //PTH Timer
        private static Timer PTHTimer;

        /// <summary>
        /// The cycleBellows test reverses direction and the stepBellows test toggles between moving
        /// and stopped each time this period has passed. For example, with 30 s the cycle test
        /// retracts at 0 s, extends at 30 s and retracts again at 60 s.
        /// </summary>
        private static TimeSpan engrTestCyclePeriod = new TimeSpan(0, 0, 30);
        /// <summary>
        /// Reset to true on RunEngrTest entry, so the setup block of whichever bellows test is
        /// selected runs once, on the first pass, and later passes only check the period.
        /// </summary>
        private static bool firstEngrTest = true;
        /// <summary>
        /// Direction flag for cycleBellows: the test starts with a retract and this false, and each
        /// elapsed period flips it and commands the matching direction.
        /// </summary>
        private static bool engrTestExtend = true;
        private static int engrTestSpeed = 0;

        //strings aren't scoped correct by enum to string function, so doing it this way
        private static StringBuilder sbAD_escendNameNone = new StringBuilder("None");
        /// <summary>
        /// Fixed labels for the Descend and Ascend sub-phases. One of them is copied into
        /// sbAD_escendStateName on each pass and ends up in the comment column written by
        /// writeSystemStateMessage.
        /// </summary>
        private static StringBuilder sbAD_escendNameDescending = new StringBuilder("Descending");
        private static StringBuilder sbAD_escendNameAscending = new StringBuilder("Ascending");
        private static StringBuilder sbAD_escendNameParkingDown = new StringBuilder("Parking Down");
        private static StringBuilder sbAD_escendNameDownSlow = new StringBuilder("Down Slow");
        private static StringBuilder sbAD_escendNameInBand = new StringBuilder("In Band");
        private static StringBuilder sbAD_escendNameUpSlow = new StringBuilder("Up Slow");
        private static StringBuilder sbAD_escendNameParkingUp = new StringBuilder("Parking Up");
        /// <summary>
        /// Cleared by basicStateEntry and on every Descend and Ascend exit, so the logged label is
        /// empty outside those states and shows the latest band decision inside them.
        /// </summary>
        private static StringBuilder sbAD_escendStateName = new StringBuilder();

        //surface ops timeouts
        private static TimeSpan mtParkStartTime;
        /// <summary>
        /// Park and anchor intervals are measured with Utility.GetMachineTime, as are all other
        /// waits in this class. lastParkSampleTime and lastAnchorSampleTime pace the repeat
        /// samples, and mtTimeNow holds the time read once per pass so both checks use the same
        /// instant.
        /// </summary>
        private static TimeSpan lastParkSampleTime;
        private static TimeSpan mtAnchorStartTime;
        private static TimeSpan lastAnchorSampleTime;
        private static TimeSpan mtTimeNow;

        /// <summary>
        /// Taken from the current table row on each Descend and Ascend pass: zero marks a transit
        /// row that is sampled once when its depth is crossed, and a positive value marks a park
        /// row held in band for that long. Anchor reuses it for the last descend row's park time.
        /// </summary>
        private static TimeSpan parkTime;
        /// <summary>
        /// Zero starts the SurfaceOps telemetry sequence, values 1 to 4 are its later steps, and -1
        /// means the sequence is finished or not running. processStructQ also reads it: IModem
        /// replies are parsed for signal quality only while it is 3.
        /// </summary>
        private static int surfaceOpsSubstate = -1;
        private static TimeSpan engrTestStartTime;
        private static TimeSpan surfaceOpsSubstateStartTime;
        /// <summary>
        /// Gaps between SurfaceOps steps, each measured from the previous step: 2 s after SBDD2
        /// before requesting PUBX, 5 s before CSQ, 20 s before SBDWT and 10 s before SBDI, so a
        /// full sequence takes a little over 37 s plus loop sleep time.
        /// </summary>
        private static TimeSpan surfaceOpsSubstate1Timeout = new TimeSpan(0, 0, 2);
        private static TimeSpan surfaceOpsSubstate2Timeout = new TimeSpan(0, 0, 5);
        private static TimeSpan surfaceOpsSubstate3Timeout = new TimeSpan(0, 0, 20);
        private static TimeSpan surfaceOpsSubstate4Timeout = new TimeSpan(0, 0, 10);

        //InitializeMission timeouts
        private static int initMissionState = 0;
        /// <summary>
        /// InitializeMission runs three substates: 0 shows the SBE41 settings once, 1 waits more
        /// than 30 s then starts the SBE41 command-mode timer and queries the optode, and 2 waits
        /// more than 60 s before leaving, so the state lasts at least 90 s.
        /// </summary>
        private static TimeSpan initMissionState1Timeout = new TimeSpan(0, 0, 30);
        private static TimeSpan initMissionState2Timeout = new TimeSpan(0, 1, 0);
        private static TimeSpan initMissionStartTime;

        //start CP profile timeouts
        private static int startCPModeState = 0;
        /// <summary>
        /// Ascend's CP start sequence: 30 s after stopping the SBE41 timer it sends CR/LF, and 1 s
        /// later it sends startProfile. Case 2 does not reset startCPModeStartTime, so case 3's 2 s
        /// wait is measured from the CR/LF and ends about 1 s after startProfile.
        /// </summary>
        private static TimeSpan startCPModeState1Timeout = new TimeSpan(0, 0, 30);
        private static TimeSpan startCPModeState2Timeout = new TimeSpan(0, 0, 1);
        private static TimeSpan startCPModeState3Timeout = new TimeSpan(0, 0, 2);
        private static TimeSpan startCPModeStartTime;

        //PID loop log values
        private static BuoyancyControl.PIDLogValues pidLogValues;

        //Extend/Retract PID control values
        private static double PVSetPoint = 0.0;
        /// <summary>
        /// Depth for the current table row, reread on each Descend and Ascend pass. The band
        /// comparisons below treat pressure and this value in the same units.
        /// </summary>
        private static double depthSetPoint = 0.0;
        /// <summary>
        /// IB and OB are reloaded from configFile on Descend and Ascend entry and set the band
        /// around depthSetPoint. Example with setpoint 100, IB 1 and OB 5: pressure 94 is
        /// ParkingDown, 97 is DownSlow, 100.5 is InBand, 103 is UpSlow and 106 is ParkingUp.
        /// </summary>
        private static double IB = configFile.IB;
        private static double OB = configFile.OB;

        //Pressure at start of anchor period
        private static double initialAnchorPressure = double.NaN;

        //SBE41 data variables
        private static double pressure = double.NaN;
        /// <summary>
        /// Filter output for the latest valid SBE41 pressure: diffVel feeds the PID, LPFPressure is
        /// checked against maxPressure, pressureVariance drives bottom detection and LPFVel ends
        /// DeAnchor. pressure starts as NaN, and because every comparison with NaN is false, no
        /// pressure threshold trips before the first valid sample arrives.
        /// </summary>
        private static SBE41.LPFResults lpfResults;

        //CN0254 data variables
        public static double bellowsPosition = double.NaN;
        /// <summary>
        /// These and bellowsPosition start as NaN and are refreshed on every CN0254 record. Until
        /// then every comparison with them is false: SurfaceOpsSetBellows matches none of its three
        /// branches and waits, while AutoballastSetBellows and EmergencyAscend fall into their
        /// final else branch.
        /// </summary>
        public static double batteryBusVolts = double.NaN;
        public static double batteryBusAmps = double.NaN;
        public static double amps12V = double.NaN;
        public static double amps33V = double.NaN;
        /// <summary>
        /// Replaced by the array CN0254.scanAll returns on each CN0254 record. Channels 0 to 4 are
        /// converted to position, bus volts, bus amps, 12 V amps and 3.3 V amps.
        /// </summary>
        private static double[] CN0254Volts = new double[8];

        //Log Message Headers
        private static readonly StringBuilder SBE41Header = new StringBuilder("SBE41 Message");
        /// <summary>
        /// Fixed texts placed in the comment column so the rows written by processStructQ can be
        /// told apart by their source.
        /// </summary>
        private static readonly StringBuilder unParsedSBE41Header = new StringBuilder("Unparsed SBE41 Message");
        private static readonly StringBuilder velPIDHeader = new StringBuilder("Vel PID Values");
        private static readonly StringBuilder sbPMQ = new StringBuilder(256);
        /// <summary>
        /// Holds the text of the console command being handled. It is reset to NONE on
        /// InitializeMission entry and after every command, so between commands it reads NONE.
        /// </summary>
        private static readonly StringBuilder sbConsoleCommand = new StringBuilder(32);
        private static readonly StringBuilder consoleCommandNONE = new StringBuilder("NONE");
        private static readonly StringBuilder CN0254Header = new StringBuilder("CN0254 Message");
        private static readonly StringBuilder PTHHeader = new StringBuilder("PTH Message");
        private static readonly StringBuilder OptodeHeader = new StringBuilder("Optode Message");
        private static readonly StringBuilder EVK7Header = new StringBuilder("EVK7 GPS Message");
        private static readonly StringBuilder IModemHeader = new StringBuilder("A3LA Message");
        private static readonly StringBuilder DefaultHeader = new StringBuilder("Unknown Message: ");

        //Parsed message bytes
        private static byte[] returnedByteArray = new byte[512];
        private static byte[] sbdwtByteArray = new byte[1024];
        /// <summary>
        /// Latest EVK7 record, zero-cleared before each copy so a shorter message leaves no tail
        /// from the previous one. SurfaceOps substate 3 decodes this array into the text it sends
        /// with SBDWT.
        /// </summary>
        private static byte[] pubxByteArray = new byte[512];
        private static byte[] sbdwtHeader = { (byte)'A', (byte)'T', (byte)'+', (byte)'S', (byte)'B', (byte)'D', (byte)'W', (byte)'T', (byte)'=' };
        /// <summary>
        /// Index of the first zero byte in an SBE41 record, which is the message length. It is -1
        /// when no zero byte is present, and that fails the length check, so such a record is
        /// logged as unparsed.
        /// </summary>
        private static int byteArrayLength = -1;
        /// <summary>
        /// Counts consecutive low-variance SBE41 samples deeper than anchorPressureMinimum while in
        /// Descend. It is reset on InitializeProfile entry and by any high-variance sample, and
        /// reaching anchorPressureCountThreshold switches to Anchor.
        /// </summary>
        private static int anchorPressureCount = 0;
        private static byte[] dequeueMessage = new byte[256];

        //bellows position values
        private static int ABRetractThresholdCount = 0;

        //pressure filter values
        private static double lastPressure = double.NaN;
        /// <summary>
        /// State for editPressure: the first value is taken as is, and after that lastPressure
        /// holds the most recent accepted value.
        /// </summary>
        private static bool firstPressure = true;

        //ADCQStruct event and variables
        private static StructQueue.qStruct ADCQStruct = new StructQueue.qStruct
            { qRecordType = StructQueue.QRecordType.CN0254, byteArray = new byte[StructQueue.qRecordWidth] };
        /// <summary>
        /// The same preallocated record is enqueued on every ADC tick and carries no readings.
        /// processStructQ calls CN0254.scanAll when it handles the record, so the values reflect
        /// the time of handling, not the time of the tick.
        /// </summary>
        private static object ADCTimerLock = new object();

        //PTHQStruct event and variables
        private static StructQueue.qStruct PTHQStruct = new StructQueue.qStruct
            { qRecordType = StructQueue.QRecordType.PTH, byteArray = new byte[StructQueue.qRecordWidth] };
        /// <summary>
        /// The PTH record is reused the same way: the callback stamps time and state, but
        /// processStructQ reads the sensors through PTH.getPTH and logs DateTime.Now at the time of
        /// handling.
        /// </summary>
        private static object PTHTimerLock = new object();
        /// <summary>
        /// Latest PTH reading, replaced on each PTH record and used only for that record's log row.
        /// </summary>
        private static PTH.PTHData pthData;

        //Programm level lock for reading from and writting to structure Q
        private static object programLock = new object();

        //Time stamp for processing received data
        private static DateTime timeNow;

        /// <summary>
        /// Index of the current row in descendTable or ascendTable. It is reset to 0 on
        /// InitializeProfile, Descend and Ascend entry, logged on every pass by
        /// writeSystemStateMessage, and reaching the table's Length ends that phase.
        /// </summary>
        public static int depthTableNum = -1;
        /// <summary>
        /// Counts profiles. InitializeProfile entry and EmergencyAscend exit increment it; a value
        /// of 1 sends SurfaceOpsSetBellows to PreMissionDelay, and values above 1 make SurfaceOps
        /// rotate the log file and allow uploads.
        /// </summary>
        private static int profileNum = 0;
        /// <summary>
        /// Rows gated on verbosityLevel &gt; 2 are PID values, parsed SBE41 samples and CN0254
        /// readings. At 5 all of them are written; unparsed SBE41, optode, GPS, modem and PTH rows
        /// are written at any level.
        /// </summary>
        private static int verbosityLevel = 5;

        //Sig Quality values
        public static int signalQuality = -1;

        //StringBuilder for console command comments - needs to be persistent b/c
        //writeToColumns is in a lock, so can't be local, overwritten in lock
        private static StringBuilder consoleCommandComment = new StringBuilder();

        /// <summary>
        /// Initialization order matters here: the local clock is set from the real-time clock
        /// before anything is logged, the logger is initialized before the first writeToColumns,
        /// and the ADC and PTH timers are started before the state machine reads bellowsPosition or
        /// pressure.
        /// </summary>
        public static void Main()
        {
            /*****************************************************************************
             * Initialization Code
             ****************************************************************************/

            Debug.Print("Program Started");

            //Set time
            Utility.SetLocalTime(GHI.Processor.RealTimeClock.GetDateTime());

            //set CPF and Vel State Name Stringbuilders
            CPFUtilities.setStateNames();

            //Open Console port 
            BTConsole.OpenConsolePort();

            //CPF State for first loop code
            CPFState = CPFStates.NotRunning;

            //Start CPF state timer with a long default period, some states don't use it
            CPFStateTimer = new Timer(
                CPFStateTimerCallback, null, 1000000, 1000000);

            //Intialize Engineering Log file
            EngrLogger.init();

            //Initialize Elmo Controller
            sbTemp.Clear();
            // Each step logs its name before the device call, so if an init call hangs or throws,
            // the last row in the log shows which device it was.
            sbTemp.Append("Intialize Elmo");
            EngrLogger.writeToColumns(sbTemp);
            Elmo.init();

            //Initialize PTH devices
            sbTemp.Clear();
            sbTemp.Append("Intializing PTH and starting PTH and ADC Timers");
            EngrLogger.writeToColumns(sbTemp);
            PTH.initPTH();
            // Both timers fire first at once (due time 0) and then every configured period on
            // timer threads. They only enqueue records, so readings wait until the next
            // processStructQ call, which during initialization happens only after the SBE41,
            // Optode and modem steps.
            ADCTimer = new Timer(ADCTimerCallback, null, 0, configFile.ADCSamplePeriod);
            PTHTimer = new Timer(PTHTimerCallback, null, 0, configFile.PTHSamplePeriod);

            //Initialize Mission Properties
            sbTemp.Clear();
            sbTemp.Append("Intializing Mission");
            EngrLogger.writeToColumns(sbTemp);
            MissionConfigFile.init();

            //Intialize Instrument Handler
            sbTemp.Clear();
            sbTemp.Append("Intializing Instrument Handler");
            EngrLogger.writeToColumns(sbTemp);
            InstrumentHandler.init();

            //Initialize SBE41
            sbTemp.Clear();
            sbTemp.Append("Intialize SBE41 (takes up to 10 seconds)");
            EngrLogger.writeToColumns(sbTemp);
            // The call right after SBE41.Init drains every record queued so far, including those
            // from the ADC and PTH timers, so they are logged before the next device starts.
            SBE41.Init();
            processStructQ();

            //Initialize Optode
            sbTemp.Clear();
            sbTemp.Append("Intialize Optode");
            EngrLogger.writeToColumns(sbTemp);
            Optode.init();
            // Waits 2 s after Optode.init and then drains the queue, so records that arrive during
            // that wait are logged before GPS initialization.
            Thread.Sleep(2000);
            processStructQ();

            //Initialize EVK7 GPS
            sbTemp.Clear();
            sbTemp.Append("Initialize EVK7 GPS");
            EngrLogger.writeToColumns(sbTemp);
            EVK7GPS.init();

            //Initialize A3LA Iridium Modem
            sbTemp.Clear();
            sbTemp.Append("Initialize A3LA Iridum Modem");
            EngrLogger.writeToColumns(sbTemp);
            IModem.init();
            // Waits 3 s after IModem.init and then drains the queue before the state machine
            // starts, so those replies appear in the log ahead of the first state entry.
            Thread.Sleep(3000);
            processStructQ();

            //First state is initialize Mission
            engrTest = EngrTests.noOps;
            // The state timer was created with a very long due time and period; it is re-armed
            // here with InitializeMissionTimeout. The InitializeMission case never reads
            // stateTimedout, so it leaves only through its own timed substates.
            CPFStateTimer.Change(configFile.InitializeMissionTimeout, configFile.timeoutDefaultPeriod);
            CPFState = CPFStates.InitializeMission;
            // From here on the configured recovery mode applies, until a console command or
            // EmergencyAscend changes it.
            SORecoveryMode = configFile.RecoveryMode;

            /*****************************************************************************
            * End of Initialization Code
            ****************************************************************************/

            /*****************************************************************************
             * Main Loop Code
             ****************************************************************************/
            while (missionRun)
            {
                /*****************************************************************************
                 * This section has the CPF state machine code to process data from sensors 
                 * being queued in the structure Q in the background
                 ****************************************************************************/
                switch (CPFState)
                {
                    /*****************************************************************************
                     * Engineering tests case to run laboratory tests in air
                     ****************************************************************************/
                    case CPFStates.RunEngrTest:
                        // RunEngrTest runs bench tests chosen by engrTest. Its entry resets
                        // firstEngrTest so a selected bellows test performs its setup once.
                        if (stateEntry)
                        {
                            basicStateEntry();
                            firstEngrTest = true;
                        }
                        switch (engrTest)
                        {
                            // none ends testing and moves straight to InitializeProfile, leaving
                            // the state timer as it was.
                            case EngrTests.none:
                                Elmo.stopMotor();
                                stateEntry = true;
                                stateTimedout = false;
                                CPFState = CPFStates.InitializeProfile;
                                EngrLogger.writeToColumns(sbStateExit);
                                break;
                            // noOps keeps the motor stopped and the PID off on every pass. The
                            // state then idles until engrTest changes or the state timer expires,
                            // and expiry goes to Exit.
                            case EngrTests.noOps:
                                Elmo.stopMotor();
                                runPVPID = false;
                                break;
                            // Despite its name this test only requests a GPS PUBX message; the
                            // reply is handled by processStructQ. It then falls back to noOps so
                            // the request is made once.
                            case EngrTests.sendSBD:
                                Elmo.stopMotor();
                                runPVPID = false;
                                sbTemp.Clear();
                                sbTemp.Append("Getting GPS PUBX Message");
                                EngrLogger.writeToColumns(sbTemp);
                                EVK7GPS.getPUBX();
                                engrTest = EngrTests.noOps;
                                break;
                            // Requests an optode sample on every pass, that is about once per
                            // SMSleepPeriod, for as long as this test is selected.
                            case EngrTests.readOptode:
                                Optode.doSample();
                                break;
                            // Lists the directory, then uploads the fixed testFileName path in one
                            // call and returns to noOps.
                            case EngrTests.getDirectory:
                                EngrLogger.getDirectory();
                                testFileName.Clear();
                                testFileName.Append(@"\SD\2014-9-25T20-23-14");
                                BTConsole.uploadDataFileWhole(testFileName);
                                engrTest = EngrTests.noOps;
                                break;
                            // Starts a retract at speed 20000 once. Nothing in this branch stops
                            // it again; a change of test, a bellows limit trip in processStructQ
                            // or the state timeout stopping the motor ends it.
                            case EngrTests.runBellows:
                                if (firstEngrTest)
                                {
                                    engrTestSpeed = 20000;
                                    Elmo.retractBellows(engrTestSpeed);
                                    firstEngrTest = false;
                                }
                                break;
                            // Starts with a retract at speed 5000 and flips direction each
                            // engrTestCyclePeriod. Because engrTestExtend starts false, the first
                            // flip commands an extend.
                            case EngrTests.cycleBellows:
                                if (firstEngrTest)
                                {
                                    engrTestSpeed = 5000;
                                    engrTestStartTime = Utility.GetMachineTime();
                                    engrTestExtend = false;
                                    Elmo.retractBellows(engrTestSpeed);
                                    Debug.Print("Cycle Bellows: Retract");
                                    firstEngrTest = false;
                                }
                                if ((Utility.GetMachineTime() - engrTestStartTime) >= engrTestCyclePeriod)
                                {
                                    engrTestExtend = !engrTestExtend;
                                    if (engrTestExtend)
                                    {
                                        engrTestStartTime = Utility.GetMachineTime();
                                        Elmo.extendBellows(engrTestSpeed);
                                        Debug.Print("Cycle Bellows: Extend");
                                    }
                                    else
                                    {
                                        engrTestStartTime = Utility.GetMachineTime();
                                        Elmo.retractBellows(engrTestSpeed);
                                        Debug.Print("Cycle Bellows: Retract");
                                    }
                                }
                                break;
                            // Extends at speed 20000, then every period checks Elmo.extending: if
                            // the motor is extending it stops it, otherwise it starts another
                            // extend. With 30 s this gives 30 s of motion, 30 s stopped, and so
                            // on.
                            case EngrTests.stepBellows:
                                if (firstEngrTest)
                                {
                                    engrTestSpeed = 20000;
                                    engrTestStartTime = Utility.GetMachineTime();
                                    engrTestExtend = true;
                                    Elmo.extendBellows(engrTestSpeed);
                                    firstEngrTest = false;
                                }
                                if ((Utility.GetMachineTime() - engrTestStartTime) >= engrTestCyclePeriod)
                                {
                                    if (Elmo.extending)
                                    {
                                        Elmo.stopMotor();
                                        engrTestStartTime = Utility.GetMachineTime();
                                    }
                                    else
                                    {
                                        Elmo.extendBellows(engrTestSpeed);
                                        engrTestStartTime = Utility.GetMachineTime();
                                    }
                                }
                                break;
                            case EngrTests.holdDepth:
                                break;
                            // exitProgram goes straight to Exit, which ends the main loop on its
                            // pass.
                            case EngrTests.exitProgram:
                                Elmo.stopMotor();
                                stateEntry = true;
                                stateTimedout = false;
                                CPFState = CPFStates.Exit;
                                break;
                        }
                        // A timeout in any engineering test stops the motor and goes to Exit, not
                        // to a profile.
                        if (stateTimedout)
                        {
                            Elmo.stopMotor();
                            stateEntry = true;
                            stateTimedout = false;
                            EngrLogger.writeToColumns(sbStateTimedout);
                            CPFState = CPFStates.Exit;
                        }
                        break;//End of RunEngrTest State

                    /*****************************************************************************
                     * startup state to initialize sensors 
                     * this timer has a longer timeout defined in the config file
                     ****************************************************************************/
                    case CPFStates.InitializeMission:
                        /* Display SBE41 mission config, if wait for command option
                         * display command mode until wait timer timeouts */
                        if (stateEntry)
                        {
                            // Entry also resets sbConsoleCommand to NONE so the command text shows
                            // no stale command during initialization.
                            basicStateEntry();
                            sbConsoleCommand.Clear();
                            sbConsoleCommand.Append("NONE");
                        }
                        switch (initMissionState)
                        {
                            // Runs on a single pass: the settings display is requested and the 30
                            // s wait starts.
                            case 0:
                                SBE41.displaySettings();
                                initMissionStartTime = Utility.GetMachineTime();
                                initMissionState = 1;
                                break;
                            case 1:
                                // After more than 30 s the SBE41 command-mode timer is started and
                                // the optode is queried, then a 60 s wait begins.
                                if (Utility.GetMachineTime() - initMissionStartTime > initMissionState1Timeout)
                                {
                                    //need to start timer, doing this also avoids having to send data
                                    //to sync time stamps, sbe41Q will handle
                                    SBE41.startCommandModeTimer();
                                    Optode.getAll();
                                    initMissionStartTime = Utility.GetMachineTime();
                                    initMissionState = 2;
                                }
                                break;
                            case 2:
                                // After more than 60 s the state moves to InitializeProfile and
                                // turns on the stuck-pressure check, which stays on until
                                // EmergencyAscend. The state timer is not re-armed here;
                                // InitializeProfile arms it on its own pass.
                                if (Utility.GetMachineTime() - initMissionStartTime > initMissionState2Timeout)
                                {
                                    stateEntry = true;
                                    EngrLogger.writeToColumns(sbStateExit);
                                    CPFState = CPFStates.InitializeProfile;
                                    checkStuckPressure = true;
                                }
                                break;
                        }
                        break;//End of InitializeMission State

                    /*****************************************************************************
                     * started at beginning of each profile, pre-pressure reset
                     * if previous profile then open new engineering file
                     * gps synch will be performed at first telemetry
                     ****************************************************************************/
                    case CPFStates.InitializeProfile:
                        // Entry starts a new profile: profileNum counts it, and the depth-table
                        // index and bottom-detect counter start from zero.
                        if (stateEntry)
                        {
                            basicStateEntry();
                            profileNum++;
                            depthTableNum = 0;
                            anchorPressureCount = 0;
                        }
                        // InitializeProfile always finishes on the pass it enters: it runs its
                        // setup, arms the SOSetBellows timeout and hands over to
                        // SurfaceOpsSetBellows.
                        stateEntry = true;
                        EngrLogger.writeToColumns(sbStateExit);
                        CPFStateTimer.Change(
                            configFile.SOSetBellowsTimeout, configFile.timeoutDefaultPeriod);
                        CPFState = CPFStates.SurfaceOpsSetBellows;
                        break;//End of InitializeProfile State

                    /*****************************************************************
                     * Extend bellows to surface ops / telemetry position
                     ****************************************************************/
                    case CPFStates.SurfaceOpsSetBellows:
                        if (stateEntry)
                        {
                            basicStateEntry();
                        }
                        // Drives the bellows into the 61.5 to 62.5 window. For example at 63.0 it
                        // retracts until the position is 62.5 or less. The Elmo.retracting and
                        // Elmo.extending checks keep the command from being reissued on every pass
                        // while the motor is already moving that way.
                        if (bellowsPosition > 62.5)
                        {
                            if (!Elmo.retracting)
                            {
                                Elmo.retractBellows(configFile.SOSetBellowsJV);
                            }
                        }
                        else if (bellowsPosition < 61.5)
                        {
                            if (!Elmo.extending)
                            {
                                Elmo.extendBellows(configFile.SOSetBellowsJV);
                            }
                        }
                        else if (bellowsPosition <= 62.5 && bellowsPosition >= 61.5)
                        {
                            Elmo.stopMotor();
                            stateEntry = true;
                            stateTimedout = false;
                            EngrLogger.writeToColumns(sbStateExit);
                            // Only the first profile passes through PreMissionDelay; later
                            // profiles go straight to SurfaceOps. A timeout below goes to
                            // SurfaceOps even on the first profile.
                            if (profileNum == 1)
                            {
                                CPFStateTimer.Change(
                                    configFile.preMissionDelayTimeout, configFile.timeoutDefaultPeriod);
                                CPFState = CPFStates.PreMissionDelay;
                            }
                            else
                            {
                                CPFStateTimer.Change(
                                    configFile.surfaceOpsTimeout, configFile.timeoutDefaultPeriod);
                                CPFState = CPFStates.SurfaceOps;
                            }
                        }
                        // On timeout the motor is stopped wherever the bellows are, and SurfaceOps
                        // runs from that position.
                        if (stateTimedout)
                        {
                            Elmo.stopMotor();
                            stateEntry = true;
                            stateTimedout = false;
                            EngrLogger.writeToColumns(sbStateTimedout);
                            CPFStateTimer.Change(
                                configFile.surfaceOpsTimeout, configFile.timeoutDefaultPeriod);
                            CPFState = CPFStates.SurfaceOps;
                        }
                        break;//End of surface ops state

                    /*****************************************************************
                     * Pre mission state so gps can acquire sats, minor when not turned
                     * in a demourage pier, but a sat signal blocking dock or tall
                     * buildings can cause difficulty
                     ****************************************************************/
                    case CPFStates.PreMissionDelay:
                        if (stateEntry)
                        {
                            basicStateEntry();
                        }
                        // Leaves on a GO command or on timeout, and both paths arm the SurfaceOps
                        // timeout and go to SurfaceOps. surfaceOpsGo is cleared either way.
                        if (surfaceOpsGo)
                        {
                            stateEntry = true;
                            stateTimedout = false;
                            surfaceOpsGo = false;
                            EngrLogger.writeToColumns(sbStateExit);
                            CPFStateTimer.Change(configFile.surfaceOpsTimeout, configFile.timeoutDefaultPeriod);
                            CPFState = CPFStates.SurfaceOps;
                        }
                        if (stateTimedout)
                        {
                            stateEntry = true;
                            stateTimedout = false;
                            surfaceOpsGo = false;
                            EngrLogger.writeToColumns(sbStateTimedout);
                            CPFStateTimer.Change(configFile.surfaceOpsTimeout,
                            configFile.timeoutDefaultPeriod);
                            CPFState = CPFStates.SurfaceOps;
                        }
                        break;

                    /*****************************************************************
                     * Normal Surface Ops - time sync, send SBD, get SBD commands
                     * Can be interrupted by SBD command from base station
                     * or backup timeout, then go to either:
                     * Descend or AutoBallast, based on config file
                     * Config File "Recovery Mode" = descend -> CPF configured for ops, descent and ascent
                     * Config File "Recovery Mode" = autoballast -> CPF configured for testing on surface
                     ****************************************************************/
                    case CPFStates.SurfaceOps:
                        /* Surface Ops is performed on every profile, but
                        * time synching is only performed on first profile 
                        * also, surface OP values are reset here as well */
                        if (stateEntry)
                        {
                            // Entry resets the telemetry flags, sets the sequence to step 0 and
                            // marks signal quality unknown. Every re-entry, including the
                            // recovery-mode timeout below, repeats this block.
                            basicStateEntry();
                            timeSynched = false;
                            telemetryDone = false;
                            surfaceOpsGo = false;
                            surfaceOpsSubstate = 0;
                            signalQuality = -1;

                            //do one sample on each surface ops to flush the buffer of
                            //old data, which will cause the external feedback loop after first
                            //profile if not done
                            Optode.doSample();

                            //open new log file after first profile, and upload previous
                            //log file
                            if (profileNum > 1)
                            {
                                // On later profiles the current file name is saved before closing,
                                // a new file is opened, and both names are logged. Re-entering
                                // SurfaceOps while profileNum is above 1 rotates the file again.
                                lastFileName.Clear();
                                lastFileName.Append(EngrLogger.fileName);
                                sbTemp.Clear();
                                sbTemp.Append("Closing old engr log file: ");
                                sbTemp.Append(lastFileName);
                                EngrLogger.writeToColumns(sbTemp);
                                EngrLogger.closeFile();
                                EngrLogger.openFile();
                                sbTemp.Clear();
                                sbTemp.Append("Opened new engr log file: ");
                                sbTemp.Append(EngrLogger.fileName);
                                EngrLogger.writeToColumns(sbTemp);
                                // An upload is queued automatically only when recovery mode is
                                // off; in recovery mode it needs the UPENGR command.
                                if (!SORecoveryMode)
                                    uploadEngrFile = true;
                            }
                        }

                        /* Surface ops basic state. 
                        ** 0: send SBDD2, timeout to 1 
                        ** 1: get GPS PUBX, timeout to 2 
                        ** 2: send CSQ, timeout to 3 
                        ** 3: build/send SBDWT message, timeout to 4 
                        ** 4: send SBDI, set state to -1
                        */
                        switch (surfaceOpsSubstate)
                        {
                            // Step 0 runs on one pass: it sends SBDD2, clears signal quality and
                            // starts the 2 s wait.
                            case 0: //Send SBDD2
                                signalQuality = -1;
                                IModem.sendSBDD2();
                                sbTemp.Clear();
                                sbTemp.Append("Sent SBDD2");
                                EngrLogger.writeToColumns(sbTemp);
                                surfaceOpsSubstateStartTime = Utility.GetMachineTime();
                                surfaceOpsSubstate = 1;
                                break;
                            case 1: //Get GPS time and determine if its time to start of wait for SBD
                                // Step 1 requests the GPS PUBX message; its reply arrives later as
                                // an EVK7 record, and processStructQ copies it into pubxByteArray.
                                if (Utility.GetMachineTime() - surfaceOpsSubstateStartTime > surfaceOpsSubstate1Timeout)
                                {
                                    EVK7GPS.getPUBX();
                                    sbTemp.Clear();
                                    sbTemp.Append("Sent getPUBX");
                                    EngrLogger.writeToColumns(sbTemp);
                                    surfaceOpsSubstateStartTime = Utility.GetMachineTime();
                                    surfaceOpsSubstate = 2;
                                }
                                break;
                            case 2: //Get Sig Quality Message and store response
                                // Step 2 sends CSQ and moves to step 3. The modem's reply is
                                // parsed for signal quality only while the step is 3, which is why
                                // the step changes as soon as CSQ is sent.
                                if (Utility.GetMachineTime() - surfaceOpsSubstateStartTime > surfaceOpsSubstate2Timeout)
                                {
                                    IModem.sendCSQ();
                                    sbTemp.Clear();
                                    sbTemp.Append("Sent CSQ");
                                    EngrLogger.writeToColumns(sbTemp);
                                    surfaceOpsSubstate = 3;
                                    surfaceOpsSubstateStartTime = Utility.GetMachineTime();
                                }
                                break;
                            case 3: //Build and send message
                                // Step 3 waits more than 20 s so the CSQ and PUBX replies can be
                                // processed, then builds SQ = value, followed by the PUBX text,
                                // and sends it with SBDWT. Example: a signal quality of 4 gives
                                // text starting SQ = 4, followed by the PUBX text.
                                if (Utility.GetMachineTime() - surfaceOpsSubstateStartTime > surfaceOpsSubstate3Timeout)
                                {
                                    //Write SQ and PUBX Message
                                    sbTemp.Clear();
                                    sbTemp.Append("SQ = ");
                                    sbTemp.Append(signalQuality.ToString());
                                    sbTemp.Append(",");
                                    sbTemp.Append(Encoding.UTF8.GetChars(pubxByteArray));
                                    Debug.Print(DateTime.Now + "SBDWT message = " + sbTemp.ToString());
                                    // The same text is printed to debug output and then encoded as
                                    // UTF-8 bytes for the modem.
                                    IModem.sendSBDWT(Encoding.UTF8.GetBytes(sbTemp.ToString()));
                                    sbTemp.Clear();
                                    sbTemp.Append("Sent SBDWT");
                                    EngrLogger.writeToColumns(sbTemp);
                                    surfaceOpsSubstate = 4;
                                    surfaceOpsSubstateStartTime = Utility.GetMachineTime();
                                }
                                break;
                            case 4: //send SBDI, this sets surfaceOpsSubstate to -1, which exits this state
                                // Step 4 sends SBDI 10 s after SBDWT and ends the sequence with
                                // -1. From then on the exit checks below are evaluated on every
                                // pass.
                                if (Utility.GetMachineTime() - surfaceOpsSubstateStartTime > surfaceOpsSubstate4Timeout)
                                {
                                    IModem.sendSBDI();
                                    sbTemp.Clear();
                                    sbTemp.Append("Sent SBDDI");
                                    EngrLogger.writeToColumns(sbTemp);
                                    surfaceOpsSubstate = -1;
                                    signalQuality = -1;
                                }
                                break;
                        }

                        /*  This section can NOT be after surface ops sub state
                        ** This takes several seconds, so command from SBDI needs to 
                        ** wait until this is done or sub state will trigger other event*/
                        if (uploadEngrFile && (surfaceOpsSubstate == -1))
                        {
                            //upload engineering log file
                            if (profileNum > 1)
                            {
                                // The upload waits until the telemetry sequence is done, because
                                // it takes several seconds and would otherwise delay the timed
                                // steps. It sends the file closed at this profile's entry, named
                                // in lastFileName.
                                EngrLogger.writeToColumns(UDF);
                                BTConsole.uploadDataFileWhole(lastFileName);
                                uploadEngrFile = false;
                            }
                            else
                            {
                                // Before the second profile there is no closed file to send, so
                                // the console is told and uploadEngrFile stays set.
                                sbTemp.Clear();
                                sbTemp.Append("Haven't done first profile, no engr log file yet");
                                BTConsole.SendLine(sbTemp);
                            }
                        }

                        /* If surface ops not done, exit on timeout or condition based on 
                         * Recovery mode in config file:
                         * "SORecoveryMode":"True", : only user Go command triggers ascend
                         * "SORecoveryMode":"False",: waits for GPS time sync (first profile only) 
                         *                           and surface ops done, or user go commanmd */
                        if (surfaceOpsSubstate == -1)
                        {
                            // With recovery mode on, only GO ends surface ops. With it off, GO or
                            // both timeSynched and telemetryDone do. Both paths arm the
                            // autoballast bellows timeout, go to AutoballastSetBellows and log the
                            // free memory that Debug.GC reports.
                            if ((SORecoveryMode && surfaceOpsGo) ||
                                (!SORecoveryMode && ((timeSynched && telemetryDone) || surfaceOpsGo))
                                )
                            {
                                timeSynched = false;
                                telemetryDone = false;
                                surfaceOpsGo = false;
                                stateEntry = true;
                                stateTimedout = false;
                                EngrLogger.writeToColumns(sbStateExit);
                                CPFStateTimer.Change(
                                    configFile.ABSetBellowsTimeout, configFile.timeoutDefaultPeriod);
                                CPFState = CPFStates.AutoballastSetBellows;
                                sbTemp.Clear();
                                sbTemp.Append("Free Memory = ");
                                sbTemp.Append(Debug.GC(false).ToString());
                                EngrLogger.writeToColumns(sbTemp);
                            }
                            // The timeout is only looked at once the telemetry sequence is
                            // finished, so a timeout during the sequence takes effect after step
                            // 4. In recovery mode it restarts SurfaceOps with a fresh sequence;
                            // otherwise the float proceeds to autoballast.
                            if (stateTimedout)
                            {
                                if (SORecoveryMode)
                                {
                                    stateEntry = true;
                                    stateTimedout = false;
                                    surfaceOpsGo = false;
                                    EngrLogger.writeToColumns(sbStateTimedout);
                                    CPFStateTimer.Change(configFile.surfaceOpsTimeout,
                                        configFile.timeoutDefaultPeriod);
                                    CPFState = CPFStates.SurfaceOps;
                                    sbTemp.Clear();
                                    sbTemp.Append("Free Memory = ");
                                    sbTemp.Append(Debug.GC(false).ToString());
                                    EngrLogger.writeToColumns(sbTemp);
                                }
                                else
                                {
                                    timeSynched = false;
                                    telemetryDone = false;
                                    surfaceOpsGo = false;
                                    stateEntry = true;
                                    stateTimedout = false;
                                    EngrLogger.writeToColumns(sbStateTimedout);
                                    CPFStateTimer.Change(
                                        configFile.ABSetBellowsTimeout, configFile.timeoutDefaultPeriod);
                                    CPFState = CPFStates.AutoballastSetBellows;
                                    sbTemp.Clear();
                                    sbTemp.Append("Free Memory = ");
                                    sbTemp.Append(Debug.GC(false).ToString());
                                    EngrLogger.writeToColumns(sbTemp);
                                }
                            }
                        }
                        break;//End of Surface Ops state

                    /*****************************************************************************
                     * Set bellows to autoballast position
                     ****************************************************************************/
                    case CPFStates.AutoballastSetBellows:
                        if (stateEntry)
                        {
                            basicStateEntry();
                        }
                        // Drives the bellows into the 49.5 to 50.5 window, issuing each motor
                        // command only once. Any value not above 50.5 and not below 49.5,
                        // including NaN, goes to the else branch, which stops the motor and moves
                        // on to AutoballastRetract.
                        if (bellowsPosition > 50.5)
                        {
                            if (!Elmo.retracting)
                            {
                                Elmo.retractBellows(configFile.ABSetBellowsJV);
                            }
                        }
                        else if (bellowsPosition < 49.5)
                        {
                            if (!Elmo.extending)
                            {
                                Elmo.extendBellows(configFile.ABSetBellowsJV);
                            }
                        }
                        else
                        {
                            Elmo.stopMotor();
                            stateEntry = true;
                            stateTimedout = false;
                            EngrLogger.writeToColumns(sbStateExit);
                            CPFStateTimer.Change(
                                configFile.ABRetractTimeout, configFile.timeoutDefaultPeriod);
                            CPFState = CPFStates.AutoballastRetract;
                        }
                        // A timeout also moves on to AutoballastRetract with the bellows wherever
                        // they stopped.
                        if (stateTimedout)
                        {
                            Elmo.stopMotor();
                            stateEntry = true;
                            stateTimedout = false;
                            EngrLogger.writeToColumns(sbStateTimedout);
                            CPFStateTimer.Change(configFile.ABRetractTimeout, configFile.timeoutDefaultPeriod);
                            CPFState = CPFStates.AutoballastRetract;
                        }
                        break;

                    /*****************************************************************************
                     * retract bellows slowly until platform starts to sink
                     ****************************************************************************/
                    case CPFStates.AutoballastRetract:
                        // Entry starts one slow retract at ABRetractJV and zeroes the counter; the
                        // motor keeps running until the float is seen to sink or the state times
                        // out.
                        if (stateEntry)
                        {
                            basicStateEntry();
                            ABRetractThresholdCount = 0;
                            Elmo.retractBellows(configFile.ABRetractJV);
                        }
                        // Counts consecutive loop passes whose latest pressure is at or beyond
                        // ABDepthThreshold; any pass below it resets the count. Passes are
                        // counted, not new samples, so one sample can count on several passes.
                        if (pressure >= configFile.ABDepthThreshold)
                            ABRetractThresholdCount++;
                        else
                            ABRetractThresholdCount = 0;

                        // Three passes in a row are needed. Example with threshold 2.0 and
                        // pressures 2.1, 2.2, 1.9, 2.3, 2.4, 2.5: the count goes 1, 2, 0, 1, 2, 3
                        // and the state ends on the sixth pass.
                        if (ABRetractThresholdCount >= 3)
                        {
                            Elmo.stopMotor();
                            stateEntry = true;
                            EngrLogger.writeToColumns(sbStateExit);
                            CPFStateTimer.Change(
                                configFile.descendTimeout, configFile.timeoutDefaultPeriod);
                            CPFState = CPFStates.Descend;
                            stateTimedout = false;
                        }
                        if (stateTimedout)
                        {
                            Elmo.stopMotor();
                            stateEntry = true;
                            stateTimedout = false;
                            EngrLogger.writeToColumns(sbStateTimedout);
                            CPFStateTimer.Change(configFile.descendTimeout, configFile.timeoutDefaultPeriod);
                            CPFState = CPFStates.Descend;
                        }
                        break;

                    /*****************************************************************************
                     * Execute descend or ascend depth/time profile based on config files
                     * Descend triggers on surface ops done or go command from SBD
                     * Ascend triggers when descend table is done
                     * There are four "park" states:
                     * 1) EnterPark, where platform is descending/ascending fast
                     * 2) Platform is in the IB portion of the dead band, where platform is
                     *      descending/ascending slowly
                     * 3) parking, where platform is neutrally buoyant and collecting data
                     * 4) Platform is under sampled, descending in one case, ascending in other
                     ****************************************************************************/
                    case CPFStates.Descend:
                        // Entry restarts the descent at row 0, resets the PID, reloads IB and OB
                        // from the config and marks the phase as transit. It also sets
                        // BTConsole.BTSend to false, and the end of Ascend sets it back to true.
                        if (stateEntry)
                        {
                            basicStateEntry();
                            depthTableNum = 0;
                            gotParkSample = false;
                            BuoyancyControl.resetPVPID();
                            runPVPID = true;
                            IB = configFile.IB;
                            OB = configFile.OB;
                            sbAD_escendStateName.Clear();
                            sbAD_escendStateName.Append(sbAD_escendNameNone);
                            MovingState = MovingStates.transit;
                            VelState = VelStates.none;
                            BTConsole.BTSend = false;
                        }
                        // The current row is reread on every pass. The Length check further down
                        // runs in the same pass as any increment, so the next pass never indexes
                        // past the end of descendTable.
                        depthSetPoint = MissionConfigFile.descendTable[depthTableNum].depth;
                        parkTime = MissionConfigFile.descendTable[depthTableNum].parkTime;
                        //transit state
                        if (parkTime == TimeSpan.Zero)
                        {
                            sbAD_escendStateName.Clear();
                            sbAD_escendStateName.Append(sbAD_escendNameDescending);
                            if (pressure < depthSetPoint)
                            {
                                PVSetPoint = -1.0 * Math.Abs(MissionConfigFile.descendTable[depthTableNum].PV);
                                runPVPID = true;
                            }

                            if (pressure >= depthSetPoint)
                            {
                                InstrumentHandler.sampleInstruments(depthTableNum);
                                depthTableNum++;
                            }
                        }
                        //park state
                        else if (parkTime > TimeSpan.Zero)
                        {
                            //Descend states
                            if (pressure <= depthSetPoint - OB)
                            {
                                PVSetPoint = -1.0 * Math.Abs(MissionConfigFile.descendTable[depthTableNum].PV);
                                runPVPID = true;
                                sbAD_escendStateName.Clear();
                                sbAD_escendStateName.Append(sbAD_escendNameParkingDown);
                            }
                            else if (pressure > depthSetPoint - OB && pressure < depthSetPoint - IB)
                            {
                                PVSetPoint = -1.0 * Math.Abs(configFile.approachVel);
                                runPVPID = true;
                                sbAD_escendStateName.Clear();
                                sbAD_escendStateName.Append(sbAD_escendNameDownSlow);
                            }
                            else if (pressure >= depthSetPoint - IB && pressure <= depthSetPoint + IB)
                            {
                                PVSetPoint = 0.0;
                                runPVPID = true;
                                sbAD_escendStateName.Clear();
                                sbAD_escendStateName.Append(sbAD_escendNameInBand);
                                // The park clock starts the first time the float enters the inner
                                // band; leaving the band and coming back does not restart it,
                                // because gotParkSample stays set until the row's park time has
                                // run out.
                                if (!gotParkSample)
                                {
                                    mtParkStartTime = Utility.GetMachineTime();
                                    lastParkSampleTime = mtParkStartTime;
                                    sbTemp.Clear();
                                    sbTemp.Append("Starting park period = ");
                                    sbTemp.Append(parkTime.ToString());
                                    EngrLogger.writeToColumns(sbTemp);
                                    InstrumentHandler.sampleInstruments(depthTableNum);
                                    gotParkSample = true;
                                }
                                else
                                {
                                    // Later in-band passes take a sample every parkSamplePeriod
                                    // and finish the row once parkTime has passed since the first
                                    // in-band sample. Example: parkTime 10 min and period 1 min
                                    // gives one sample on entry, about one per minute after that,
                                    // and the advance at 10 min. The finish check runs only while
                                    // in band.
                                    mtTimeNow = Utility.GetMachineTime();
                                    if ((mtTimeNow - lastParkSampleTime) >= MissionConfigFile.parkSamplePeriod)
                                    {
                                        lastParkSampleTime = mtTimeNow;
                                        InstrumentHandler.sampleInstruments(depthTableNum);
                                    }
                                    if ((mtTimeNow - mtParkStartTime) >= parkTime)
                                    {
                                        depthTableNum++;
                                        gotParkSample = false;
                                        EngrLogger.writeToColumns(EPP);
                                    }
                                }
                            }
                            //Ascend states
                            else if (pressure > depthSetPoint + IB && pressure < depthSetPoint + OB)
                            {
                                PVSetPoint = Math.Abs(configFile.approachVel);
                                runPVPID = true;
                                sbAD_escendStateName.Clear();
                                sbAD_escendStateName.Append(sbAD_escendNameUpSlow);
                            }
                            else if (pressure >= depthSetPoint + OB)
                            {
                                PVSetPoint = 1.0 * Math.Abs(MissionConfigFile.descendTable[depthTableNum].PV);
                                runPVPID = true;
                                sbAD_escendStateName.Clear();
                                sbAD_escendStateName.Append(sbAD_escendNameParkingUp);
                            }
                        }
                        // Running past the last descend row ends the descent: motor and PID off,
                        // ascend timeout armed, go to Ascend. processStructQ may instead have
                        // moved the state to Anchor or EmergencyAscend before this point.
                        if (depthTableNum >= MissionConfigFile.descendTable.Length)
                        {
                            Elmo.stopMotor();
                            runPVPID = false;
                            stateEntry = true;
                            EngrLogger.writeToColumns(sbStateExit);
                            CPFStateTimer.Change(
                                configFile.ascendTimeout, configFile.timeoutDefaultPeriod);

                            CPFState = CPFStates.Ascend;
                            sbAD_escendStateName.Clear();
                            MovingState = MovingStates.transit;
                            VelState = VelStates.none;

                            stateTimedout = false;
                        }

                        // On timeout Descend goes to Ascend with PVSetPoint zeroed, whatever row
                        // it had reached; Ascend's entry then stops the motor.
                        if (stateTimedout)
                        {
                            PVSetPoint = 0.0;
                            runPVPID = false;
                            stateEntry = true;
                            stateTimedout = false;
                            EngrLogger.writeToColumns(sbStateTimedout);
                            CPFStateTimer.Change(configFile.ascendTimeout, configFile.timeoutDefaultPeriod);
                            sbAD_escendStateName.Clear();
                            CPFState = CPFStates.Ascend;
                        }
                        break;

                    case CPFStates.Ascend:
                        // Entry restarts at ascend row 0, reloads the band limits and resets the
                        // PID. With runPVPID on and PVSetPoint zero, the float holds its velocity
                        // near zero until the ascent logic chooses a set point.
                        if (stateEntry)
                        {
                            basicStateEntry();
                            sbTemp.Clear();
                            depthTableNum = 0;
                            IB = configFile.IB;
                            OB = configFile.OB;
                            gotParkSample = false;
                            BuoyancyControl.resetPVPID();
                            PVSetPoint = 0.0;
                            runPVPID = true;
                            // Without CP mode there is no profile to start: ascent control runs
                            // at once.
                            startCPModeState = configFile.CPMode ? 0 : -1;
                        }
                        // Ascend takes its depth, park time and PV from ascendTable, indexed by
                        // depthTableNum.
                        depthSetPoint = MissionConfigFile.ascendTable[depthTableNum].depth;
                        parkTime = MissionConfigFile.ascendTable[depthTableNum].parkTime;
                        //start CPMode state machine
                        if (configFile.CPMode)
                        {
                            // Each case runs on a later pass once its wait has passed. Ascent
                            // control and the timeout check below stay off until this sequence
                            // reaches -1, so a timeout during the CP start takes effect only after
                            // it finishes.
                            switch (startCPModeState)
                            {
                                case 0:
                                    sbTemp.Clear();
                                    sbTemp.Append("Stopping SBE41 Timer");
                                    EngrLogger.writeToColumns(sbTemp);
                                    SBE41.stopTimer();
                                    startCPModeStartTime = Utility.GetMachineTime();
                                    startCPModeState = 1;
                                    break;
                                case 1:
                                    if (Utility.GetMachineTime() - startCPModeStartTime > startCPModeState1Timeout)
                                    {
                                        sbTemp.Clear();
                                        sbTemp.Append("Sending SBE41 CR/LF");
                                        EngrLogger.writeToColumns(sbTemp);
                                        SBE41.sendCRLF();
                                        startCPModeStartTime = Utility.GetMachineTime();
                                        startCPModeState = 2;
                                    }
                                    break;
                                case 2:
                                    if (Utility.GetMachineTime() - startCPModeStartTime > startCPModeState2Timeout)
                                    {
                                        sbTemp.Clear();
                                        sbTemp.Append("Sending StartProfile Command");
                                        EngrLogger.writeToColumns(sbTemp);
                                        SBE41.startProfile();
                                        startCPModeState = 3;
                                    }
                                    break;
                                case 3:
                                    if (Utility.GetMachineTime() - startCPModeStartTime > startCPModeState3Timeout)
                                    {
                                        sbTemp.Clear();
                                        sbTemp.Append("CP Profile should be started, probably");
                                        EngrLogger.writeToColumns(sbTemp);
                                        startCPModeState = -1;
                                    }
                                    break;

                            }
                        }

                        //ascent state
                        if (startCPModeState == -1)
                        {

                            //transit state
                            if (parkTime == TimeSpan.Zero)
                            {
                                sbAD_escendStateName.Clear();
                                sbAD_escendStateName.Append(sbAD_escendNameAscending);
                                // A transit row commands an ascent at the row's PV, made positive
                                // because positive set points mean upward here. Once pressure is
                                // at or shallower than the row depth the instruments are sampled
                                // and the index advances.
                                if (pressure > depthSetPoint)
                                {
                                    PVSetPoint = Math.Abs(MissionConfigFile.ascendTable[depthTableNum].PV);
                                    runPVPID = true;
                                }

                                if (pressure <= depthSetPoint)
                                {
                                    InstrumentHandler.sampleInstruments(depthTableNum);
                                    depthTableNum++;
                                }
                            }
                            //park state
                            else if (parkTime > TimeSpan.Zero)
                            {
                                //Descend states
                                if (pressure <= depthSetPoint - OB)
                                {
                                    PVSetPoint = -1.0 * Math.Abs(MissionConfigFile.ascendTable[depthTableNum].PV);
                                    runPVPID = true;
                                    sbAD_escendStateName.Clear();
                                    sbAD_escendStateName.Append(sbAD_escendNameParkingDown);
                                }
                                else if (pressure > depthSetPoint - OB && pressure < depthSetPoint - IB)
                                {
                                    PVSetPoint = -1.0 * Math.Abs(configFile.approachVel);
                                    runPVPID = true;
                                    sbAD_escendStateName.Clear();
                                    sbAD_escendStateName.Append(sbAD_escendNameDownSlow);
                                }
                                else if (pressure >= depthSetPoint - IB && pressure <= depthSetPoint + IB)
                                {
                                    PVSetPoint = 0.0;
                                    runPVPID = true;
                                    sbAD_escendStateName.Clear();
                                    sbAD_escendStateName.Append(sbAD_escendNameInBand);
                                    if (!gotParkSample)
                                    {
                                        mtParkStartTime = Utility.GetMachineTime();
                                        lastParkSampleTime = mtParkStartTime;
                                        sbTemp.Clear();
                                        sbTemp.Append("Starting park period = ");
                                        sbTemp.Append(parkTime.ToString());
                                        EngrLogger.writeToColumns(sbTemp);
                                        InstrumentHandler.sampleInstruments(depthTableNum);
                                        gotParkSample = true;
                                    }
                                    else
                                    {
                                        mtTimeNow = Utility.GetMachineTime();
                                        if ((mtTimeNow - lastParkSampleTime) >= MissionConfigFile.parkSamplePeriod)
                                        {
                                            lastParkSampleTime = mtTimeNow;
                                            InstrumentHandler.sampleInstruments(depthTableNum);
                                        }
                                        if ((mtTimeNow - mtParkStartTime) >= parkTime)
                                        {
                                            depthTableNum++;
                                            gotParkSample = false;
                                            EngrLogger.writeToColumns(EPP);
                                        }
                                    }
                                }
                                //Ascend states
                                else if (pressure > depthSetPoint + IB && pressure < depthSetPoint + OB)
                                {
                                    PVSetPoint = Math.Abs(configFile.approachVel);
                                    runPVPID = true;
                                    sbAD_escendStateName.Clear();
                                    sbAD_escendStateName.Append(sbAD_escendNameUpSlow);
                                }
                                else if (pressure >= depthSetPoint + OB)
                                {
                                    PVSetPoint = 1.0 * Math.Abs(MissionConfigFile.ascendTable[depthTableNum].PV);
                                    runPVPID = true;
                                    sbAD_escendStateName.Clear();
                                    sbAD_escendStateName.Append(sbAD_escendNameParkingUp);
                                }
                            }

                            //Transit state (Surface Approach), or the end of the ascend table
                            if (pressure < 1.5 || depthTableNum >= MissionConfigFile.ascendTable.Length)
                            {
                                // The ascent ends once pressure is below 1.5 or the ascend table
                                // is done. In CP mode the profile is stopped and dumped with
                                // blocking sleeps of about 7 s in total, during which the queue is
                                // not drained, and then the SBE41 timer is restarted at its normal
                                // period. No state timer is armed here because InitializeProfile
                                // arms its own on the same pass.
                                BTConsole.BTSend = true;
                                MovingState = MovingStates.exitAscend;
                                Elmo.stopMotor();
                                if (configFile.CPMode)
                                {
                                    SBE41.stopProfile();
                                    Thread.Sleep(1000);
                                    SBE41.dumpData();
                                    Thread.Sleep(5000);
                                    SBE41.sendCRLF();
                                    Thread.Sleep(1000);
                                    //Restart to continue sampling at fast rate in case SBE is needed for emergency recovery
                                    SBE41.stopSBE41Timer = false;
                                    SBE41.restartTimer(500, configFile.SBE41SamplePeriod);
                                }
                                runPVPID = false;
                                stateEntry = true;
                                sbAD_escendStateName.Clear();
                                EngrLogger.writeToColumns(sbStateExit);

                                //go to next profile
                                CPFState = CPFStates.InitializeProfile;

                                stateTimedout = false;
                            }
                            // A timeout runs the same CP shutdown and also returns to
                            // InitializeProfile, so the next profile starts either way.
                            if (stateTimedout)
                            {
                                Elmo.stopMotor();
                                if (configFile.CPMode)
                                {
                                    SBE41.stopProfile();
                                    Thread.Sleep(1000);
                                    SBE41.dumpData();
                                    Thread.Sleep(5000);
                                    SBE41.sendCRLF();
                                    Thread.Sleep(1000);
                                    //Restart to continue sampling at fast rate in case SBE is needed for emergency recovery
                                    SBE41.stopSBE41Timer = false;
                                    SBE41.restartTimer(500, configFile.SBE41SamplePeriod);
                                }
                                runPVPID = false;
                                stateEntry = true;
                                stateTimedout = false;
                                sbAD_escendStateName.Clear();
                                EngrLogger.writeToColumns(sbStateTimedout);

                                CPFState = CPFStates.InitializeProfile;
                            }
                        }
                        break;//End of ascend state

                    case CPFStates.Anchor:
                        // Entry takes the anchor duration from the last descend row's park time
                        // and records the pressure at the start, which the abort check below
                        // compares against. Bottom detection in processStructQ is what moves the
                        // state here.
                        if (stateEntry)
                        {
                            basicStateEntry();
                            parkTime = MissionConfigFile.descendTable[MissionConfigFile.descendTable.Length - 1].parkTime;
                            initialAnchorPressure = pressure;
                            mtAnchorStartTime = Utility.GetMachineTime();
                            lastAnchorSampleTime = mtAnchorStartTime;
                            sbTemp.Clear();
                            sbTemp.Append("Starting anchor period = ");
                            sbTemp.Append(parkTime.ToString());
                            EngrLogger.writeToColumns(sbTemp);
                        }
                        mtTimeNow = Utility.GetMachineTime();
                        // While anchored the instruments are sampled every parkSamplePeriod,
                        // tagged with the current depthTableNum.
                        if ((mtTimeNow - lastAnchorSampleTime) >= MissionConfigFile.parkSamplePeriod)
                        {
                            lastAnchorSampleTime = mtTimeNow;
                            InstrumentHandler.sampleInstruments(depthTableNum);
                        }
                        //Anchor period done
                        if ((mtTimeNow - mtAnchorStartTime) >= parkTime)
                        {
                            stateEntry = true;
                            stateTimedout = false;
                            EngrLogger.writeToColumns(sbStateExit);
                            CPFStateTimer.Change(configFile.deAnchorTimeout, configFile.timeoutDefaultPeriod);
                            CPFState = CPFStates.DeAnchor;
                        }
                        //Pressure rose past threshold, abort anchor
                        if ((pressure - initialAnchorPressure) >= configFile.exitAnchorPressureThreshold)
                        {
                            stateEntry = false;
                            stateTimedout = false;
                            EngrLogger.writeToColumns(exitAnchorTripped);
                            CPFStateTimer.Change(configFile.descendTimeout, configFile.timeoutDefaultPeriod);
                            CPFState = CPFStates.Descend;
                        }
                        if (stateTimedout)
                        {
                            stateEntry = true;
                            stateTimedout = false;
                            EngrLogger.writeToColumns(sbStateTimedout);
                            CPFStateTimer.Change(configFile.deAnchorTimeout, configFile.timeoutDefaultPeriod);
                            CPFState = CPFStates.DeAnchor;
                        }
                        break;

                    case CPFStates.DeAnchor:
                        if (stateEntry)
                        {
                            // Entry stops the motor through basicStateEntry and then starts one
                            // extend at deanchorJV, which keeps running until the filtered
                            // velocity check or the timeout ends the state.
                            basicStateEntry();
                            Elmo.extendBellows(configFile.deanchorJV);
                        }
                        // Once the filtered platform velocity reaches deanchorVelocityThreshold
                        // the motor is stopped and ascent begins. A timeout also goes to Ascend,
                        // whose entry stops the motor.
                        if (lpfResults.LPFVel >= configFile.deanchorVelocityThreshold)
                        {
                            Elmo.stopMotor();
                            stateEntry = true;
                            EngrLogger.writeToColumns(sbStateExit);
                            CPFStateTimer.Change(configFile.ascendTimeout, configFile.timeoutDefaultPeriod);
                            CPFState = CPFStates.Ascend;
                            stateTimedout = false;
                        }
                        if (stateTimedout)
                        {
                            stateEntry = true;
                            stateTimedout = false;
                            EngrLogger.writeToColumns(sbStateTimedout);
                            CPFStateTimer.Change(configFile.ascendTimeout, configFile.timeoutDefaultPeriod);
                            CPFState = CPFStates.Ascend;
                        }
                        break;

                    //not used, became required exit and takes no action since this is final state
                    case CPFStates.Surface:
                        break;

                    /*****************************************************************************
                     * Emergency Ascend, set bellows to surface position, then go to
                     * surface ops
                     ****************************************************************************/
                    case CPFStates.EmergencyAscend:
                        // Entry turns off the stuck-pressure check, so a pressure that stays
                        // constant while the bellows move cannot re-enter this state.
                        if (stateEntry)
                        {
                            basicStateEntry();
                            checkStuckPressure = false;
                        }

                        SORecoveryMode = true; //force shore to send Go command to end EA
                        //extend or retract bellows to surface position and go to SO state
                        if (bellowsPosition < 64.0)
                        {
                            // Drives the bellows into the 64.0 to 66.0 window at EAJV. Any value
                            // inside it, or NaN, goes to the else branch. This state does not read
                            // stateTimedout and leaves only through that branch.
                            if (!Elmo.extending)
                                Elmo.extendBellows(configFile.EAJV);
                        }
                        else if (bellowsPosition > 66.0)
                        {
                            if (!Elmo.retracting)
                                Elmo.retractBellows(configFile.EAJV);
                        }
                        else
                        {
                            // Counting the emergency as a profile makes the next SurfaceOps entry
                            // rotate the log file when profileNum is above 1. With recovery mode
                            // forced on, only a GO command leads on from SurfaceOps.
                            Elmo.stopMotor();
                            stateEntry = true;
                            stateTimedout = false;
                            profileNum++;
                            EngrLogger.writeToColumns(sbEAStateExit);
                            CPFStateTimer.Change(
                                configFile.surfaceOpsTimeout, configFile.timeoutDefaultPeriod);
                            CPFState = CPFStates.SurfaceOps;
                        }
                        break;

                    case CPFStates.ProcessErrors:
                        // Runs basicStateEntry on every pass, so the motor is stopped and the PID
                        // kept off for as long as CPFState stays here.
                        basicStateEntry();
                        break;
                    /*****************************************************************************
                     * exit main loop
                     ****************************************************************************/
                    case CPFStates.Exit:
                        // Clearing missionRun lets this pass finish, so the state row is written,
                        // the queue drained and the sleep taken, before the loop ends and the log
                        // is closed.
                        basicStateEntry();
                        missionRun = false;
                        Thread.Sleep(1000);
                        break;
                }
                /*****************************************************************************
                 * End of CPF state machine code
                 ****************************************************************************/

                /**********************************************************************
                 * Write System State message to engineering log
                 *********************************************************************/
                writeSystemStateMessage();

                /* Process Structures in Structure Q */
                if (sQueue.Count > 0)
                    processStructQ();
                // Sets the pace of the whole machine: states poll, the queue is drained and a
                // state row is written once per pass, so timed waits and sample intervals are only
                // as fine as this period.
                Thread.Sleep(configFile.SMSleepPeriod);
            }
            /* ***********************************************************************
             * End of Main While Loop
             ************************************************************************/
            EngrLogger.closeFile();
            // The log file is closed before the card is unmounted, so its final rows are written
            // through.
            EngrLogger.unMount();
        }

        /***************************************************
         * 
         * Functions to support various CPF State Machine States
         * 
         **************************************************/

        //Process all structs in Structure Q, parse and log data
        private static void processStructQ()
        {
            // Loops until the queue is empty, so records enqueued while earlier ones are being
            // handled are processed in the same call.
            while (sQueue.Count > 0)
            {
                // Only the dequeue is locked; parsing and logging happen outside the lock on the
                // copy held in qStructure.
                lock (programLock) { qStructure = sQueue.Dequeue(); }
                switch (qStructure.qRecordType)
                {
                    /**************************************************************
                     * Process SBE41 data
                     * statement for velocity
                     *************************************************************/
                    case StructQueue.QRecordType.SBE41:
                        // A record counts as a valid SBE41 sample only if its first byte is a
                        // space (32) and its first zero byte falls at index 8, 9 or 10. Example: a
                        // record beginning with a space whose zero byte is at index 9 is parsed;
                        // one whose zero byte is at index 12 is logged as unparsed.
                        byteArrayLength = Array.IndexOf(qStructure.byteArray, (byte)0);
                        //valid SBE41 data string is between this length, shorter then this and
                        //SBE gets stuck in a loop sending the same old message until reset
                        if ((qStructure.byteArray[0] == 32) &&
                            (byteArrayLength <= 10) && (byteArrayLength >= 8))
                        {
                            // The parsed pressure goes through the low-pass filter, whose result
                            // feeds the PID, the depth limit, bottom detection and DeAnchor.
                            pressure = SBE41.parsePOnly(qStructure.byteArray);
                            lpfResults = SBE41.LPFPressure(pressure);
                            if (runPVPID)
                            {
                                // The PID compares PVSetPoint with the differenced velocity, so a
                                // new correction is computed only when a valid SBE41 sample
                                // arrives, not on every loop pass.
                                pidLogValues = BuoyancyControl.PIDPlatformVelocity(
                                    PVSetPoint, lpfResults.diffVel);

                                if (verbosityLevel > 2)
                                {
                                    EngrLogger.writeToColumns(
                                        EngrLogger.ColumnNums.dateTime, qStructure.timeStamp,
                                        EngrLogger.ColumnNums.state, qStructure.state,
                                        EngrLogger.ColumnNums.comment, velPIDHeader,
                                        EngrLogger.ColumnNums.PID_setPoint, pidLogValues.setPoint,
                                        EngrLogger.ColumnNums.PID_PV, pidLogValues.PV,
                                        EngrLogger.ColumnNums.PID_y1, pidLogValues.y1,
                                        EngrLogger.ColumnNums.PID_y2, pidLogValues.y2,
                                        EngrLogger.ColumnNums.PID_I, pidLogValues.I,
                                        EngrLogger.ColumnNums.PID_v, pidLogValues.v,
                                        EngrLogger.ColumnNums.PID_u, pidLogValues.u,
                                        EngrLogger.ColumnNums.PID_uCPS, pidLogValues.uCPS);
                                }
                            }

                            if (verbosityLevel > 2)
                            {
                                EngrLogger.writeToColumns(
                                    EngrLogger.ColumnNums.dateTime, qStructure.timeStamp,
                                    EngrLogger.ColumnNums.state, qStructure.state,
                                    EngrLogger.ColumnNums.comment, SBE41Header,
                                    EngrLogger.ColumnNums.pressure, pressure,
                                    EngrLogger.ColumnNums.CTDSalinity, qStructure.byteArray,
                                    EngrLogger.ColumnNums.platformLPFVel, lpfResults.LPFVel,
                                    EngrLogger.ColumnNums.platformDiffVel, lpfResults.diffVel,
                                    EngrLogger.ColumnNums.platformLPFAcc, lpfResults.LPFAcc,
                                    EngrLogger.ColumnNums.pressureAverage, lpfResults.pressureAverage,
                                    EngrLogger.ColumnNums.pressureVariance, lpfResults.pressureVariance);
                            }
                            // The depth limit uses the filtered pressure and applies in every
                            // state. It stops the motor, arms the emergency timeout and sets
                            // stateEntry so EmergencyAscend's entry block runs.
                            if (lpfResults.LPFPressure > configFile.maxPressure)
                            {
                                Elmo.stopMotor();
                                runPVPID = false;
                                EngrLogger.writeToColumns(toDeepError);
                                stateEntry = true;
                                CPFStateTimer.Change(
                                    configFile.EATimeout, configFile.timeoutDefaultPeriod);
                                CPFState = CPFStates.EmergencyAscend;
                            }

                            // Bottom detection runs only while in Descend, checked after the depth
                            // limit, which may already have changed the state. Samples shallower
                            // than anchorPressureMinimum neither count nor reset. Example with
                            // threshold 5: five consecutive low-variance deep samples switch to
                            // Anchor, and one high-variance sample in between restarts the count.
                            if (CPFState == CPFStates.Descend)
                            {
                                if (pressure > configFile.anchorPressureMinimum)
                                {
                                    if (lpfResults.pressureVariance < configFile.anchorPressureVarianceLimit)
                                    {
                                        anchorPressureCount++;
                                        if (anchorPressureCount >= configFile.anchorPressureCountThreshold)
                                        {
                                            EngrLogger.writeToColumns(BottomDetect);
                                            Elmo.stopMotor();
                                            runPVPID = false;
                                            stateEntry = true;
                                            CPFStateTimer.Change(
                                                configFile.anchorTimeout, configFile.timeoutDefaultPeriod);
                                            CPFState = CPFStates.Anchor;
                                        }
                                    }
                                    else
                                    {
                                        if (anchorPressureCount > 0)
                                            anchorPressureCount = 0;
                                    }
                                }
                            }
                        }
                        else
                        {
                            // Rejected SBE41 records are logged with their raw bytes regardless of
                            // verbosity.
                            EngrLogger.writeToColumns(
                                EngrLogger.ColumnNums.dateTime, qStructure.timeStamp,
                                EngrLogger.ColumnNums.state, qStructure.state,
                                EngrLogger.ColumnNums.comment, unParsedSBE41Header,
                                EngrLogger.ColumnNums.CTDSalinity, qStructure.byteArray);
                        }

                        /* Check pressure not changing */
                        if (checkStuckPressure)
                        {
                            // The stuck-pressure check runs for every SBE41 record, including
                            // unparsed ones, using the last parsed pressure value. A positive
                            // result forces EmergencyAscend the same way the depth limit does.
                            if (ErrorHandler.isPressureStuck(pressure))
                            {
                                Elmo.stopMotor();
                                runPVPID = false;
                                EngrLogger.writeToColumns(pressureStuckError);
                                stateEntry = true;
                                CPFStateTimer.Change(
                                    configFile.EATimeout, configFile.timeoutDefaultPeriod);
                                CPFState = CPFStates.EmergencyAscend;
                            }
                        }

                        break;

                    /**************************************************************
                     * Process Optode Data
                     *************************************************************/
                    case StructQueue.QRecordType.Optode:
                        // Optode records are only logged here; nothing in the state machine reads
                        // them.
                        EngrLogger.writeToColumns(
                            EngrLogger.ColumnNums.dateTime, qStructure.timeStamp,
                            EngrLogger.ColumnNums.state, qStructure.state,
                            EngrLogger.ColumnNums.comment, OptodeHeader,
                            EngrLogger.ColumnNums.TOpt, qStructure.byteArray);
                        break;

                    /**************************************************************
                     * Process EVK7 GPS Data
                     *************************************************************/
                    case StructQueue.QRecordType.EVK7:
                        // Copies the GPS text up to its first zero byte into pubxByteArray, which
                        // SurfaceOps reads in step 3, and logs the whole record.
                        Array.Clear(pubxByteArray, 0, pubxByteArray.Length);
                        Array.Copy(qStructure.byteArray, pubxByteArray, Array.IndexOf(qStructure.byteArray, (byte)0));
                        EngrLogger.writeToColumns(
                            EngrLogger.ColumnNums.dateTime, qStructure.timeStamp,
                            EngrLogger.ColumnNums.state, qStructure.state,
                            EngrLogger.ColumnNums.comment, EVK7Header,
                            EngrLogger.ColumnNums.GPS, qStructure.byteArray);
                        break;

                    /**************************************************************
                     * Process A3LA iridium modem data
                     *************************************************************/
                    case StructQueue.QRecordType.IModem:
                        EngrLogger.writeToColumns(
                            EngrLogger.ColumnNums.dateTime, qStructure.timeStamp,
                            EngrLogger.ColumnNums.state, qStructure.state,
                            EngrLogger.ColumnNums.comment, IModemHeader,
                            EngrLogger.ColumnNums.IModem, qStructure.byteArray);
                        // Only modem replies handled while surfaceOpsSubstate is 3, the window
                        // after CSQ is sent, are passed to IModem.parseSQ. Step 3 then writes
                        // signalQuality into the SBDWT text.
                        if (surfaceOpsSubstate == 3)
                            IModem.parseSQ(qStructure.byteArray);
                        break;

                    /**************************************************************
                     * Process PTH data
                     *************************************************************/
                    case StructQueue.QRecordType.PTH:
                        // Reads the sensors and the clock at the time of handling; the timestamp
                        // stored in the queued record is not used for this row.
                        pthData = PTH.getPTH();
                        timeNow = DateTime.Now;
                        EngrLogger.writeToColumns(
                            EngrLogger.ColumnNums.dateTime, timeNow,
                            EngrLogger.ColumnNums.state, CPFState,
                            EngrLogger.ColumnNums.comment, PTHHeader,
                            EngrLogger.ColumnNums.LPS331Pressure, pthData.LPS331Pressure,
                            EngrLogger.ColumnNums.LPS331Temperature, pthData.LPS331Temperature,
                            EngrLogger.ColumnNums.SHT21Humidity, pthData.SHT21Humidity,
                            EngrLogger.ColumnNums.SHT21Temperature, pthData.SHT21Temperature);
                        break;

                    /**************************************************************
                     * Process BT Console command
                     *************************************************************/
                    case StructQueue.QRecordType.BTConsole:
                        // Console commands are handled in queue order with the sensor records, so
                        // a command takes effect on the next state-machine pass after the drain.
                        processConsoleCommand(qStructure.byteArray);
                        break;

                    /**************************************************************
                     * Process CN-0254 data - bellows position, bus voltage and
                     * currents
                     *************************************************************/
                    case StructQueue.QRecordType.CN0254:
                        // Each channel is converted linearly as volts times scale plus offset from
                        // the config. Example: 2.0 V with scale 10 and offset 5 gives 25.
                        CN0254Volts = CN0254.scanAll();
                        timeNow = DateTime.Now;
                        bellowsPosition = CN0254Volts[0] * configFile.cn0254CH0Scale + configFile.cn0254CH0Offset;  //from BenchVoltages - Position worksheet 15-4 volts
                        batteryBusVolts = CN0254Volts[1] * configFile.cn0254CH1Scale + configFile.cn0254CH1Offset;
                        batteryBusAmps = CN0254Volts[2] * configFile.cn0254CH2Scale + configFile.cn0254CH2Offset;
                        amps12V = CN0254Volts[3] * configFile.cn0254CH3Scale + configFile.cn0254CH3Offset;
                        amps33V = CN0254Volts[4] * configFile.cn0254CH4Scale + configFile.cn0254CH4Offset;
                        if (verbosityLevel > 2)
                        {
                            EngrLogger.writeToColumns(
                                EngrLogger.ColumnNums.dateTime, timeNow,
                                EngrLogger.ColumnNums.state, CPFState,
                                EngrLogger.ColumnNums.comment, CN0254Header,
                                EngrLogger.ColumnNums.bellowsPosition, bellowsPosition,
                                EngrLogger.ColumnNums.batteryBusVolts, batteryBusVolts,
                                EngrLogger.ColumnNums.batteryBusAmps, batteryBusAmps,
                                EngrLogger.ColumnNums.Amps12V, amps12V,
                                EngrLogger.ColumnNums.Amps33V, amps33V);
                        }
                        // The bellows and battery limits are skipped in EmergencyAscend and
                        // NotRunning, so an emergency already under way is not restarted on each
                        // reading. Either limit stops the motor and re-enters EmergencyAscend with
                        // the emergency timeout.
                        if (CPFState != CPFStates.EmergencyAscend && CPFState != CPFStates.NotRunning)
                        {
                            if (bellowsPosition > configFile.maxBellowsPosition || bellowsPosition < configFile.minBellowsPosition)
                            {
                                Elmo.stopMotor();
                                runPVPID = false;
                                EngrLogger.writeToColumns(BPError);
                                stateEntry = true;
                                CPFStateTimer.Change(
                                    configFile.EATimeout, configFile.timeoutDefaultPeriod);
                                CPFState = CPFStates.EmergencyAscend;
                            }
                            if (batteryBusVolts < configFile.minBatteryBusVolts)
                            {
                                Elmo.stopMotor();
                                runPVPID = false;
                                EngrLogger.writeToColumns(BBVError);
                                stateEntry = true;
                                CPFStateTimer.Change(
                                    configFile.EATimeout, configFile.timeoutDefaultPeriod);
                                CPFState = CPFStates.EmergencyAscend;
                            }
                        }
                        break;

                    // Records of any other type are logged with their type and their raw bytes
                    // decoded as UTF-8.
                    default:
                        timeNow = DateTime.Now;
                        sbTemp.Clear();
                        sbTemp.Append(DefaultHeader);
                        sbTemp.Append(qStructure.qRecordType);
                        sbTemp.Append(" ");
                        sbTemp.Append(Encoding.UTF8.GetChars(qStructure.byteArray));
                        EngrLogger.writeToColumns(
                            EngrLogger.ColumnNums.dateTime, timeNow,
                            EngrLogger.ColumnNums.state, CPFState,
                            EngrLogger.ColumnNums.comment, sbTemp);
                        break;
                }
            }
        }

        //edit pressure values for spurious values
        private static double editPressure(double pressure)
        {
            // Rejects a sample that differs from the last accepted one by more than 1.0 and
            // returns the last accepted value instead. Example: last 50.0, new 51.5 returns 50.0;
            // new 50.6 is accepted and becomes the reference. The first call accepts its input as
            // is.
            double pressureDiff = double.NaN;
            if (firstPressure)
            {
                lastPressure = pressure;
                firstPressure = false;
            }
            else
            {
                pressureDiff = Math.Abs(pressure - lastPressure);
                if (pressureDiff > 1.0)
                {
                    Debug.Print("Edited new pressure value = " + pressure.ToString());
                    pressure = lastPressure;
                }
                else
                    lastPressure = pressure;
            }
            return pressure;
        }

        //CPF State timers
        private static void CPFStateTimerCallback(object o)
        {
            // Runs on a timer thread and only sets the flag; the current state decides on its next
            // pass what a timeout means.
            stateTimedout = true;
        }

        /* At regular interval, CN0254 will queue data in the structure Q for 
         * future processing.*/
        private static void ADCTimerCallback(object o)
        {
            // Enqueues the same preallocated CN0254 record each tick; the channel values are read
            // later in processStructQ.
            lock (ADCTimerLock) { sQueue.Enqueue(ADCQStruct); }
        }

        /* At regular interval, PTH will queue data in the structure Q for 
         * future processing.*/
        private static void PTHTimerCallback(object o)
        {
            // Stamps the shared PTH record with the time and state at the tick before enqueuing
            // it.
            PTHQStruct.timeStamp = DateTime.Now;
            PTHQStruct.state = CPFState;
            lock (PTHTimerLock) { sQueue.Enqueue(PTHQStruct); }
        }

        /* Process Console Commmand as received from thread monitoring 
         * Console Port and parsing incoming character stream */
        private static void processConsoleCommand(byte[] consoleCommandMessage)
        {
            /* write command in comment section for all commands, cause column text to run off
             * screen and slow python plotting by a factor of 10, but locked in as binary file */
            sbConsoleCommand.Clear();
            // A command is read from byte 1 up to the first CR, with byte 0 skipped. Example:
            // bytes X, g, o, CR give the count 3 - 1 = 2 and the text go, which upper-cases to GO.
            if (Array.IndexOf(consoleCommandMessage, (byte)0x0D) >= 0)
            {
                sbConsoleCommand.Append(
                    Encoding.UTF8.GetChars(consoleCommandMessage, 1,
                        Array.IndexOf(consoleCommandMessage, (byte)0x0D) - 1));

                consoleCommandComment.Clear();
                consoleCommandComment.Append("Processing Console Command: ");
                consoleCommandComment.Append(sbConsoleCommand);
                EngrLogger.writeToColumns(consoleCommandComment);

                // Matching is case-insensitive because the text is upper-cased. Recognised
                // commands without actions are accepted silently; any other text gets an error
                // line on the console.
                switch (sbConsoleCommand.ToString().ToUpper())
                {
                    case "DIR":
                        break;
                    case "DOWNENGR":
                        break; //get engineering data file
                    case "DOWNMIS":
                        break; //get mission config file
                    case "UPDATAFILE":
                        break;
                    /* Intentionally blank since data file isn't ready until surface ops done,
                     * don't want to override command byte */
                    case "UPENGR":
                        uploadEngrFile = true;
                        break;
                    case "GO":
                        surfaceOpsGo = true;
                        break;
                    case "RECOVERYTRUE":
                        SORecoveryMode = true;
                        break;
                    case "RECOVERYFALSE":
                        SORecoveryMode = false;
                        break;
                    // EXIT switches the state directly; the Exit case runs basicStateEntry itself,
                    // so stateEntry does not need to be set.
                    case "EXIT":
                        CPFState = CPFStates.Exit;
                        break;
                    default:
                        sbTemp.Clear();
                        sbTemp.Append("Invalid command, try again");
                        BTConsole.SendLine(sbTemp);
                        break;
                }
            }
            else
            {
                // Without a CR the text is read up to the first zero byte, logged and not run as a
                // command.
                sbConsoleCommand.Append(
                    Encoding.UTF8.GetChars(consoleCommandMessage, 1,
                        Array.IndexOf(consoleCommandMessage, (byte)0x0) - 1));

                consoleCommandComment.Clear();
                consoleCommandComment.Append("Received non-CR terminated Console Command: ");
                consoleCommandComment.Append(sbConsoleCommand);
                EngrLogger.writeToColumns(consoleCommandComment);
            }
            // Resets the command text to NONE so nothing later reads a stale command.
            sbConsoleCommand.Clear();
            sbConsoleCommand.Append("NONE");
        }

        /* Save state transitions based on critical state values like
         * pressure, terminal velocity, buoyancy package velocity, depth etc*/
        private static void writeSystemStateMessage()
        {
            //SBE41 log data with vel controller data
            timeNow = DateTime.Now;
            // Builds a comment with comma-separated fields for the table index, PID activity, band
            // label and motor status. Example: row 2, PID on, in band and extending gives depthNum
            // = 2,PVPID Running,,In Band,Extending,,,.
            sbTemp.Clear();
            sbTemp.Append("depthNum = ");
            sbTemp.Append(depthTableNum.ToString());
            sbTemp.Append(",");
            if (runPVPID)
                sbTemp.Append("PVPID Running,");
            sbTemp.Append(",");
            sbTemp.Append(sbAD_escendStateName);
            sbTemp.Append(",");
            if (Elmo.extending)
                sbTemp.Append("Extending");
            sbTemp.Append(",");
            if (Elmo.retracting)
                sbTemp.Append("Retracting");
            sbTemp.Append(",");
            if (Elmo.motorStopped)
                sbTemp.Append("MotorStopped");
            sbTemp.Append(",");

            EngrLogger.writeToColumns(
                EngrLogger.ColumnNums.dateTime, timeNow,
                EngrLogger.ColumnNums.state, CPFState,
                EngrLogger.ColumnNums.comment, sbTemp,
                EngrLogger.ColumnNums.pressure, pressure,
                EngrLogger.ColumnNums.bellowsPosition, bellowsPosition,
                EngrLogger.ColumnNums.batteryBusVolts, batteryBusVolts);
        }

        //Set Flags and write comment to log file for generic state actions on entry
        private static void basicStateEntry()
        {
            // Common entry work for every state: stop the motor, log the entry, turn off the PID,
            // clear stateEntry, discard any pending timeout, forget a started park period and
            // clear the band label. A state's own entry code runs after this call, so it can turn
            // the motor or PID back on.
            Elmo.stopMotor();
            EngrLogger.writeToColumns(sbStateEntry);
            runPVPID = false;
            stateEntry = false;
            stateTimedout = false;
            gotParkSample = false;
            sbAD_escendStateName.Clear();
        }
    }
}
