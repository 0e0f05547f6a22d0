/*
 * Static helpers: machine uptime in milliseconds, byte-array prefix matching and comparison, and
 * conversions that turn each byte into the char with the same code.
 */
using System;

using Microsoft.SPOT;
using Microsoft.SPOT.Hardware;

namespace CPF
{
    internal class Utils
    {
        public static long MillisecondsSinceLastReboot()
        {
            // Machine-time ticks are 100 ns units, so dividing by TicksPerMillisecond (10000)
            // turns 25,000,000 ticks into 2500 ms.
            return Microsoft.SPOT.Hardware.Utility.GetMachineTime().Ticks / TimeSpan.TicksPerMillisecond;
        }

        // Simple stream pattern matcher (no wildcards)
        // Does single character lookahead only (naughty)
        public static Boolean Match(Byte[] s, Int32 length, Byte[] match,ref Int32 pos) 
        {
            // pos indexes both s and match and persists across calls, so matching can resume as
            // more bytes arrive. With match "OK" and length 1, the call returns false with pos 1,
            // and a later call continues from the second byte.
            while (pos < match.Length)
            {
                if (pos >= length) return false;
                // Compares s[pos] with match[pos]; on a mismatch pos is left one past the failing
                // byte.
                if (s[pos++] != match[pos-1]) return false;
            }
            return true;
        }

        public static bool ByteArrayCompare(byte[] a1, byte[] a2, int length)
        {
            int i;
            // Only the first length bytes are compared; a length of 0 returns true.
            for (i = 0; i < length; i++)
            {
                if (a1[i] != a2[i]) return false;
            }
            return true;
        }

        public static string StringFromBytes(byte[] bytes, int length)
        {
            if (length != 0)
            {
                char[] chars = new char[length];
                for (int i = 0; i < length; i++)
                {
                    chars[i] = (char)bytes[i];
                }
                return new String(chars);
            }
            else
                return "";
        }

        public static string StringFromByteArray(byte[] bytes)
        {
            string returnString;

            int index = 0;
            char[] chars = new char[bytes.Length];
            // Treats the array as zero-terminated; with no zero byte the whole array is converted.
            while (index < bytes.Length && bytes[index] != (byte)0) { chars[index] = (char)bytes[index]; index++; }
            if (index > 0)
                returnString = new string(chars, 0, index);
            else
                returnString = "";

            return returnString;
        }

        public static string StringFromByte(byte ch)
        {
            // CR and LF are returned as the names "CR" and "LF"; any other byte becomes a
            // one-character string.
            if (ch == IridiumStrings.CR[0])
                return "CR";
            else if (ch == IridiumStrings.LF[0])
                return "LF";
            else
            {
                char[] chs = new char[1];
                chs[0] = (char)ch;
                string str = new String(chs);
                return str;
            }
        }

    }
}
