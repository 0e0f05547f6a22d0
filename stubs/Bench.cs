// Part of the stand-ins: the bench values in bench.txt in the working folder ("key value" lines),
// read again on each use so that a run is steered by editing the file.
using System;
using System.Globalization;
using System.IO;

namespace Bench
{
    public static class Values
    {
        public const string FileName = "bench.txt";

        public static string Get(string key)
        {
            if (!File.Exists(FileName)) return "";
            foreach (string line in File.ReadAllLines(FileName))
            {
                string[] parts = line.Trim().Split(new[] { ' ', '\t' }, 2, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length > 0 && parts[0] == key)
                    return parts.Length > 1 ? parts[1].Trim() : "";
            }
            return "";
        }

        public static int GetInt(string key)
        {
            int value;
            return int.TryParse(Get(key), NumberStyles.Integer, CultureInfo.InvariantCulture, out value) ? value : 0;
        }

        public static double GetDouble(string key)
        {
            double value;
            return double.TryParse(Get(key), NumberStyles.Float, CultureInfo.InvariantCulture, out value) ? value : 0.0;
        }
    }
}
