/*
 * Counts repeated errors for parsePOnly, the optode and queue enqueues, and prints a debug message
 * once a run of errors grows past its limit; it also detects a pressure reading that stays the
 * same for too long. Each counter lives in static fields, is changed only by its own method and is
 * timed with Utility.GetMachineTime.
 */
using System;
using Microsoft.SPOT;
using Microsoft.SPOT.Hardware;

namespace CPF
{
    class ErrorHandler
    {
        //Threshold parameters and counters for individual Optode responses
        private static Int32 parsePOnlyErrors = 0;
        /// <summary>
        /// A run continues while each error follows the previous one within ten minutes; the
        /// message prints on the 11th error of a run and on every later one.
        /// </summary>
        private static Int32 parsePOnlyErrorsLimit = 10;
        private static TimeSpan parsePOnlyErrorTimeout = new TimeSpan(0, 10, 0);
        private static TimeSpan lastParsePOnlyErrorTime = new TimeSpan();
        private static TimeSpan parsePOnlyTimeNow = new TimeSpan();

        private static Int32 optodeEHErrors = 0;
        private static Int32 optodeEHErrorsLimit = 10;
        private static TimeSpan optodeEHErrorTimeout = new TimeSpan(0, 10, 0);
        private static TimeSpan lastoptodeEHErrorTime = new TimeSpan();
        private static TimeSpan optodeEHTimeNow = new TimeSpan();

        //Threshold parameters and counters for StructQueue enqueue responses
        private static Int32 enqueueErrors = 0;
        private static Int32 enqueueErrorsLimit = 10;
        private static TimeSpan enqueueErrorTimeout = new TimeSpan(0, 10, 0);
        private static TimeSpan lastEnqueueErrorTime = new TimeSpan();
        private static TimeSpan enqueueTimeNow = new TimeSpan();

        //Threshold parameters and counters for pressure sensor
        private static Int32 stuckPressureErrors = -1;
        /// <summary>
        /// -1 means no reference pressure is held, so the next call takes its reading as the
        /// reference.
        /// </summary>
        private static Int32 stuckPressureErrorsLimit = 20;
        private static double lastPressure = double.NaN;
        private static TimeSpan stuckPressureErrorPeriod = new TimeSpan(0, 1, 0);
        private static TimeSpan stuckPressureStartTime = new TimeSpan();
        private static TimeSpan stuckPressureTimeNow = new TimeSpan();

        //Increment the parsePOnly errors
        public static void incrParsePOnlyErrors()
        {
            parsePOnlyTimeNow = Utility.GetMachineTime();
            if (parsePOnlyErrors == 0)
            {
                lastParsePOnlyErrorTime = parsePOnlyTimeNow;
                parsePOnlyErrors = 1;
            }
            else
            {
                // The gap is measured from the previous error, not from the first, so errors nine
                // minutes apart keep one run going indefinitely.
                if (parsePOnlyTimeNow - lastParsePOnlyErrorTime < parsePOnlyErrorTimeout)
                {
                    parsePOnlyErrors++;
                    if (parsePOnlyErrors > parsePOnlyErrorsLimit)
                        Debug.Print("parsePOnly Errors exceeds limit");
                }
                else
                {
                    // A gap of ten minutes or more starts a new run at 1; the count never returns
                    // to 0 after the first error, so the first branch runs only once.
                    parsePOnlyErrors = 1;
                }
                lastParsePOnlyErrorTime = parsePOnlyTimeNow;
            }
        }

        //Check for optode errors
        public static void incrOptodeEHErrors()
        {
            // Same run rule as incrParsePOnlyErrors, with its own counter and limit.
            optodeEHTimeNow = Utility.GetMachineTime();
            if (optodeEHErrors == 0)
            {
                lastoptodeEHErrorTime = optodeEHTimeNow;
                optodeEHErrors = 1;
            }
            else
            {
                if (optodeEHTimeNow - lastoptodeEHErrorTime < optodeEHErrorTimeout)
                {
                    optodeEHErrors++;
                    if (optodeEHErrors > optodeEHErrorsLimit)
                        Debug.Print("optodeEH Errors exceeds limit");
                }
                else
                {
                    optodeEHErrors = 1;
                }
                lastoptodeEHErrorTime = optodeEHTimeNow;
            }
        }

        //Check for enqueu errors
        public static void incrEnqueueErrors()
        {
            // Same run rule as incrParsePOnlyErrors, applied to enqueue errors.
            enqueueTimeNow = Utility.GetMachineTime();
            if (enqueueErrors == 0)
            {
                lastEnqueueErrorTime = enqueueTimeNow;
                enqueueErrors = 1;
            }
            else
            {
                if (enqueueTimeNow - lastEnqueueErrorTime < enqueueErrorTimeout)
                {
                    enqueueErrors++;
                    if (enqueueErrors > enqueueErrorsLimit)
                        Debug.Print("enqueueError Errors exceeds limit");
                }
                else
                {
                    enqueueErrors = 1;
                }
                lastEnqueueErrorTime = enqueueTimeNow;
            }
        }

        //Check for stuck pressure
        public static Boolean isPressureStuck(Double inPressure)
        {
            stuckPressureTimeNow = Utility.GetMachineTime();
            if (stuckPressureErrors == -1)
            {
                lastPressure = inPressure;
                stuckPressureErrors++;
                stuckPressureStartTime = stuckPressureTimeNow;
            }
            else
            {
                // Readings are compared exactly with the reference; any change, or a NaN input,
                // drops the count to -1, so the next call takes a new reference and start time.
                if (inPressure == lastPressure)
                    stuckPressureErrors++;
                else
                    stuckPressureErrors = -1;
            }
                
            // Stuck means more than one minute has passed since the reference was taken and over
            // 20 identical readings have arrived since. With one reading a second, the reading at
            // 61 seconds has counted 61 repeats and returns true, and later identical readings
            // keep it true.
            if ((stuckPressureTimeNow - stuckPressureStartTime) > stuckPressureErrorPeriod)
            {
                if (stuckPressureErrors > stuckPressureErrorsLimit)
                    return true;
                else
                    return false;
            }
            else
                return false;
        }
    }
}
