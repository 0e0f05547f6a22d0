using System.IO;
using System.Linq;

namespace CPF.Tests
{
    static class Tools
    {
        /// <summary>
        /// Sets one key of bench.txt in the folder, written whole and renamed into place so that a
        /// reader never sees half a file.
        /// </summary>
        public static void SetBench(string folder, string key, string value)
        {
            string path = Path.Combine(folder, "bench.txt");
            string[] lines = File.ReadAllLines(path).Where(l => l.Split(' ')[0] != key).ToArray();
            File.WriteAllLines(path + ".new", lines.Append(key + " " + value));
            File.Move(path + ".new", path, true);
        }
    }
}
