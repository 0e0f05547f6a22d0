// Stand-in for the device runtime's Microsoft.SPOT.Hardware namespace (NETMF): clocks, pins,
// and the I2C and SPI buses. The I2C parts (LPS331 at 0x5D, SHT21 at 0x40) and the SPI ADC
// answer with the raw counts set in bench.txt in the working folder.
using System;
using System.Diagnostics;

namespace Microsoft.SPOT.Hardware
{
    public static class Utility
    {
        private static readonly Stopwatch sinceStart = Stopwatch.StartNew();

        /// <summary>
        /// The host keeps its own clock, which the program cannot set; the call is accepted.
        /// </summary>
        public static void SetLocalTime(DateTime time)
        {
        }

        public static TimeSpan GetMachineTime()
        {
            return sinceStart.Elapsed;
        }
    }

    public static class Cpu
    {
        public enum Pin { GPIO_NONE = -1 }
    }

    /// <summary>
    /// A pin driven by the program; nothing here reads it back.
    /// </summary>
    public class OutputPort
    {
        public OutputPort(Cpu.Pin portId, bool initialState)
        {
        }

        public void Write(bool state)
        {
        }

        public void Dispose()
        {
        }
    }

    public class I2CDevice
    {
        public class Configuration
        {
            public readonly ushort Address;

            public Configuration(ushort address, int clockRateKhz)
            {
                Address = address;
            }
        }

        public class I2CTransaction
        {
            public readonly byte[] Buffer;
            internal readonly bool isRead;

            internal I2CTransaction(byte[] buffer, bool isRead)
            {
                Buffer = buffer;
                this.isRead = isRead;
            }
        }

        public Configuration Config;
        private byte register;

        public I2CDevice(Configuration config)
        {
            Config = config;
        }

        public static I2CTransaction CreateWriteTransaction(byte[] buffer)
        {
            return new I2CTransaction(buffer, false);
        }

        public static I2CTransaction CreateReadTransaction(byte[] buffer)
        {
            return new I2CTransaction(buffer, true);
        }

        /// <summary>
        /// A write selects the register (or SHT21 command) named by its first byte; a read fills
        /// the buffer from the selected register onwards. Returns the bytes transferred.
        /// </summary>
        public int Execute(I2CTransaction[] xActions, int timeout)
        {
            int transferred = 0;
            foreach (I2CTransaction xAction in xActions)
            {
                if (xAction.isRead)
                    for (int i = 0; i < xAction.Buffer.Length; i++)
                        xAction.Buffer[i] = readByte(i);
                else if (xAction.Buffer.Length > 0)
                    register = xAction.Buffer[0];
                transferred += xAction.Buffer.Length;
            }
            return transferred;
        }

        private byte readByte(int offset)
        {
            if (Config.Address == 0x5D)
            {
                // LPS331: pressure out at 0x28..0x2A, temperature out at 0x2B..0x2C, little
                // endian; the one-shot bit in 0x21 is cleared at once.
                int reg = register + offset;
                if (reg >= 0x28 && reg <= 0x2A)
                    return (byte)(Bench.Values.GetInt("lps331p") >> (8 * (reg - 0x28)));
                if (reg >= 0x2B && reg <= 0x2C)
                    return (byte)(Bench.Values.GetInt("lps331t") >> (8 * (reg - 0x2B)));
                return 0;
            }
            if (Config.Address == 0x40)
            {
                // SHT21: a measurement command answers MSB, LSB, then a checksum byte.
                int raw = register == 0xE5 ? Bench.Values.GetInt("sht21rh") : register == 0xE3 ? Bench.Values.GetInt("sht21t") : 0;
                return offset == 0 ? (byte)(raw >> 8) : offset == 1 ? (byte)raw : (byte)0;
            }
            return 0;
        }
    }

    /// <summary>
    /// The one SPI part is the CN0254 ADC, whatever the configuration names.
    /// </summary>
    public class SPI
    {
        public enum SPI_module { SPI1, SPI2, SPI3, SPI4 }

        public class Configuration
        {
            public Configuration(Cpu.Pin ChipSelect_Port, bool ChipSelect_ActiveState, uint ChipSelect_SetupTime,
                uint ChipSelect_HoldTime, bool Clock_IdleState, bool Clock_Edge, uint Clock_RateKHz, SPI_module SPI_mod)
            {
            }
        }

        public SPI(Configuration config)
        {
        }

        /// <summary>
        /// The ADC answers the count of the channel that the config word selects (bits 9..11,
        /// as in 0xF004 + channel * 0x200), read from bench.txt as adc0..adc7.
        /// </summary>
        public void WriteRead(ushort[] writeBuffer, ushort[] readBuffer)
        {
            int channel = (writeBuffer[0] >> 9) & 7;
            readBuffer[0] = (ushort)Bench.Values.GetInt("adc" + channel);
        }
    }
}
