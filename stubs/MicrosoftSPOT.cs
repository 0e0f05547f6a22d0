// Stand-in for the device runtime's Microsoft.SPOT namespace (NETMF): the debug output, the
// memory figure and the serializer that the firmware calls.
using System;
using System.Text.Json;

namespace Microsoft.SPOT
{
    public static class Debug
    {
        public static void Print(string text)
        {
            Console.WriteLine(text);
        }

        /// <summary>
        /// Returns the free memory figure, in bytes, as the device reports it after a collection.
        /// </summary>
        public static uint GC(bool force)
        {
            if (force) System.GC.Collect();
            long free = System.GC.GetGCMemoryInfo().TotalAvailableMemoryBytes - System.GC.GetTotalMemory(false);
            return (uint)Math.Max(0, Math.Min(uint.MaxValue, free));
        }
    }

    public static class Reflection
    {
        private static readonly JsonSerializerOptions options = new JsonSerializerOptions { IncludeFields = true };

        /// <summary>
        /// Stands in for the device's binary serializer: the stored object is JSON here, fields
        /// included, TimeSpan as hh:mm:ss.
        /// </summary>
        public static object Deserialize(byte[] data, Type type)
        {
            return JsonSerializer.Deserialize(data, type, options);
        }
    }
}
