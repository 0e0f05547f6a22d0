/*
 * Serializable mission data with no behavior: a flag, a sample period, and separate descent and
 * ascent arrays of DepthTable entries.
 */
using System;

namespace MissionClass
{
    [Serializable]
    public class FullMission
    {
        public bool recoveryMode;
        public TimeSpan samplePeriod;
        public MissionClass.DepthTable[] descendTable;
        public MissionClass.DepthTable[] ascendTable;
    }

    /// <summary>
    /// A struct, so table arrays store entries by value and assigning an entry copies it.
    /// </summary>
    [Serializable]
    public struct DepthTable
    {
        public float depth;
        public float PV;
        public byte sampleList;
        public TimeSpan parkTime;
    }
}
