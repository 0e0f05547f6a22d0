// Stand-in for the GHI board libraries: the real-time clock (GHI.Processor), the SD card
// (GHI.IO.Storage) and the GHI.Hardware namespace that some files import.
using System;

namespace GHI.Processor
{
    public static class RealTimeClock
    {
        private static TimeSpan offset = TimeSpan.Zero;

        public static DateTime GetDateTime()
        {
            return DateTime.Now + offset;
        }

        public static void SetDateTime(DateTime time)
        {
            offset = time - DateTime.Now;
        }
    }
}

namespace GHI.IO.Storage
{
    /// <summary>
    /// The card is the working folder, which is always there: there is nothing to mount.
    /// </summary>
    public class SDCard
    {
        public void Mount()
        {
        }

        public void Unmount()
        {
        }
    }
}

namespace GHI.Hardware
{
    // The firmware imports this namespace but calls nothing in it.
    internal static class Namespace
    {
    }
}
