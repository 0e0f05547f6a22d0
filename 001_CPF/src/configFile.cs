/*
 * Tuning settings for the float's mission, read as statics so every part of the program sees the
 * same values. They cover per-state timeouts, sensor and loop periods, analog channel scaling,
 * bellows jog velocities and positions, and pressure and velocity thresholds. Two sets of
 * controller parameters are included, one on platform velocity and one on depth. The two bool mode
 * flags can be changed at run time; every other field is readonly or const.
 */
using System;
using CPF;

using Microsoft.SPOT;
using Microsoft.SPOT.Hardware;

namespace CPF
{
    class configFile
    {

        // Engineering Settings that are destructive 
        public static bool RecoveryMode = true;
        
        // Profile Type
        public static bool CPMode = true;

        // state timeouts
        public readonly static TimeSpan RunEngrTestTimeout = new TimeSpan(0, 120, 0);
        /// <summary>
        /// TimeSpan(h, m, s) takes hours, minutes and seconds, so this value is 3 minutes, and the
        /// 120-minute value above equals two hours.
        /// </summary>
        public readonly static TimeSpan InitializeMissionTimeout = new TimeSpan(0, 3, 0);
        public readonly static TimeSpan InitializeProfileTimeout = new TimeSpan(0, 1, 0);
        public readonly static TimeSpan preMissionDelayTimeout = new TimeSpan(0, 5, 0);
        public readonly static TimeSpan surfaceOpsTimeout = new TimeSpan(0, 10, 0);
        public readonly static TimeSpan SOSetBellowsTimeout = new TimeSpan(0, 20, 0);
        public readonly static TimeSpan ABSetBellowsTimeout = new TimeSpan(0, 20, 0);
        public readonly static TimeSpan ABRetractTimeout = new TimeSpan(0, 20, 0);
        /// <summary>
        /// 1 hour 20 minutes; ascendTimeout below reuses this value.
        /// </summary>
        public readonly static TimeSpan descendTimeout = new TimeSpan(1, 20, 0);
        /// <summary>
        /// The anchor state may last up to 12 hours.
        /// </summary>
        public readonly static TimeSpan anchorTimeout = new TimeSpan(12, 0, 0);
        public readonly static TimeSpan deAnchorTimeout = new TimeSpan(0, 5, 0);
        /// <summary>
        /// Static initializers run top to bottom, so descendTimeout is already set when this line
        /// copies it.
        /// </summary>
        public readonly static TimeSpan ascendTimeout = descendTimeout;
        /// <summary>
        /// 500 hours, about 20.8 days.
        /// </summary>
        public readonly static TimeSpan EATimeout = new TimeSpan(500, 0, 0);
        public readonly static TimeSpan timeoutDefaultPeriod = new TimeSpan(0, 0, 10);


        // CP and PT mode switch settings
        public readonly static TimeSpan cpDelay = new TimeSpan(0, 0, 20);

        // Sensor sampling periods
        public const int SBE41SamplePeriod = 3000; // mSec (every 3 sec wait about 850 mSec to get data ).
        /// <summary>
        /// Periods are in milliseconds: 3000 is 3 seconds, and PTHSamplePeriod's 300000 is 5
        /// minutes.
        /// </summary>
        public const int SMSleepPeriod = 3000;     // mSec
        public const int ADCSamplePeriod = 3000;
        public const int PTHSamplePeriod = 300000;

        // Pitot Tube parameters;
        public const double OB = 2.0;
        public const double IB = 0.75;
        public const double approachVel = 0.02;   // m/s

        // CN0254 channel scales and offsets
        public const double cn0254CH0Scale = 22.8125;  // P_BATT
        public const double cn0254CH0Offset = -2.28125;
        public const double cn0254CH1Scale = 8.87;     // P_INT adjustment factor
        public const double cn0254CH1Offset = 0.0;
        public const double cn0254CH2Scale = 1.667;    // P_PITOT adjustment factor
        public const double cn0254CH2Offset = 0.0;
        public const double cn0254CH3Scale = 2.5;      // P_RBR adjustment factor 
        public const double cn0254CH3Offset = 0.0;
        public const double cn0254CH4Scale = 2.5;      // not used; 
        public const double cn0254CH4Offset = 0.0;

        // Elmo settings
        public const int ABSetBellowsJV = 20000;
        /// <summary>
        /// Jog velocities are sent as positive JV numbers; Elmo's extend and retract calls set the
        /// sign, not these values.
        /// </summary>
        public const int ABRetractJV = 5000;
        public const int EAJV = 30000;
        public const double ABSetBellowsPosition = 50.0;  // Slow fill to maintain level float
        public const double SOSetBellowsPosition = 62.0;  // Slow fill for surface operations
        public const int SOSetBellowsJV = 40000;
        public const double deanchorVelocityThreshold = 0.02;
        public const double bellowsEAPosition = 65.0;
        public const double surfacePressure = 0.35;  

        // Elmo-related speeds
        public const int deanchorJV = 10000;
        public const double ABVelocityThreshold = -0.02;
        public const double ABDepthThreshold = 0.2;

        public const double minBatteryBusVolts = 28.0;
      
        // anchor pressures
        public const double anchorPressureMinimum = 2.0;
        public const double anchorPressureVarianceLimit = 0.01;
        public const int anchorPressureCountThreshold = 4;
        public const int cpPressureCutoff = 1;
        public const int cpRunPumpTime = 2;
        public const double exitAnchorPressureThreshold = 1.0;

        // Bellows position and pressure limits
        public const double minBellowsPosition = 26.0; // 68% volume = 136.0 CC = 1.0 L
        /// <summary>
        /// Position limits of 26 to 71 take in the set positions 50 and 62 and the emergency
        /// position 65 below.
        /// </summary>
        public const double maxBellowsPosition = 71.0; // 79% volume = 153.5 CC = 1.2 L
        public const double maxPressure = 120.0;

        // Define Constants

        public const int aducEnqueueDecimator = 15;

        // profiling velocity

        public const double COUNTSperREV = 2000.0;     // Yo-Yo rev

        /// <summary>
        /// Both controllers list the same nine parameters in the same order. Only K, Ti, Td and Tt
        /// differ; Tf, B, the ±50 output limits and h are equal.
        /// </summary>
        public const double KPlatVel = 80.0;
        public const double TiPlatVel = 50000.0;
        public const double TdPlatVel = 10.0;
        public const double TfPlatVel = 2.0;
        public const double TtPlatVel = 100.0;
        public const double BPlatVel = 1.0;  // Default 0.4;
        public const double uLowPlatVel = -50.0;
        public const double uHighPlatVel = 50.0;
        public const double hPlatVel = 3.0;

        // Depth
        public const double KDepth = 0.6;
        public const double TiDepth = 1000000.0;
        public const double TdDepth = 0.2;
        public const double TfDepth = 2.0;
        public const double TtDepth = 1000000.0;
        public const double BDepth = 1.0;  // Default 0.4;
        public const double uLowDepth = -50.0;
        public const double uHighDepth = 50.0;
        public const double hDepth = 3.0;

    }
}
