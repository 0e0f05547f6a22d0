using Microsoft.SPOT;
using Microsoft.SPOT.Hardware;
using CPF;

namespace CPF
{
    /*
     * Description of ADC
     * 
     * ADC: CN0254 PMOD-Labeled as ADC-----
        ADC:   Uref=2.441 V
        ADC: LTC2493CDF#PBF-----Manufacturer name="Linear" part="LTC2493CDF#PBF"-----
        ADC:   I2C_address=0x43
        ADC:   Counts=0xffff-----Input name="Vx_after_R5" on_chip_channel="2" gain="1" required/units="V"-----
        ADC:   FS_in=2.4414 V
        ADC:   B_offset=3.81475e-05 V/count
        ADC:   A_offset=-6.35783e-06 V-----Input name="Vx_after_R2" on_chip_channel="3" gain="1" required/units="V"-----
        ADC:   FS_in=2.4414 V
        ADC:   B_offset=3.81475e-05 V/count
        ADC:   A_offset=-6.35783e-06 V-----Input name="Vbe" on_chip_channel="4" gain="1" required/units="V"-----
        ADC:   FS_in=2.4414 V
        ADC:   B_offset=3.81475e-05 V/count
        ADC:   A_offset=-6.35783e-06 V-----Input name="Vref" on_chip_channel="5" gain="1" required/units="V"-----
        ADC:   FS_in=2.4414 V
        ADC:   B_offset=3.81475e-05 V/count
        ADC:   A_offset=-6.35783e-06 V-----Input name="Vy_after_R18" on_chip_channel="6" gain="1" required/units="V"-----
        ADC:   FS_in=2.4414 V
        ADC:   B_offset=3.81475e-05 V/count
        ADC:   A_offset=-6.35783e-06 V-----Input name="Vy_after_R11" on_chip_channel="7" gain="1" required/units="V"-----
        ADC:   FS_in=2.4414 V
        ADC:   B_offset=3.81475e-05 V/count
        ADC:   A_offset=-6.35783e-06 V-----Input name="Vy_after_R14" on_chip_channel="8" gain="1" required/units="V"-----
        ADC:   FS_in=2.4414 V
        ADC:   B_offset=3.81475e-05 V/count
        ADC:   A_offset=-6.35783e-06 V-----

    */
    class CN0254
    {

        /// <summary>
        /// Scans every channel and returns the shared voltage array, which the next call overwrites
        /// in place. Copy any values that must be kept.
        /// </summary>
        public static double[] scanAll()
        {

            double Volt = 0.0;

            // Set the config ADC words
            // Note: bit 15 should be 1
            //       bit 14 should be 1
            //       disable internal REF
            //       bit 4 of the config word determines whether the reference is
            // connected internally or externally.
            configWord[0] = 61444;  // 0xF004 - Vx_after_R5
            // Each word adds 0x200 per channel to 0xF004. For example, index 3 gives 0xF004 +
            // 3*0x200 = 0xF604.
            configWord[1] = 61956;  // 0xF204 - Vx_after_R2
            configWord[2] = 62468;  // 0xF404 - Vbe
            configWord[3] = 62980;  // 0xF604 - Vref
            configWord[4] = 63492;  // 0xF804 - Vy_after_R18
            configWord[5] = 64004;  // 0xFA04 - Vy_after_R11
            configWord[6] = 64516;  // 0xFC04 - Vy_after_R14
            configWord[7] = 65028;  // 0xFE04 - not used

            // Now loop through the channels, enabling one at a time
            for (int i = startCh; i < startCh + numChannels; i++)
            {

                Volt = 0.0;
                voltAccum = 0.0;
                shortAccum = 0;

                // Set the channel config
                txData[0] = configWord[i];

                // The first couple of reads are bogus and need to be discarded.
                // Then the next couple of reads throw away may be out of date.
                // So lets start by averaging numAverages+numBogusReads of readings.
                for (int j = 0; j < (numAverages + numBogusReads); j++)
                {

                    // Write and read 16 bits
                    CN0254spi.WriteRead(txData, rxData);


                    // Now look at the output we averaged it 10 times to be safe
                    if (j > numBogusReads - 1)
                    {
                        // Converts counts to volts, then shifts and scales by -4.99, which inverts
                        // the sign. Example: 0 counts gives (-0.0000064 - 1.251586) * -4.99 ≈
                        // 6.245 V, and 32768 counts gives about 0.0078 V.
                        Volt = (3.81476E-5 * rxData[0] - 6.35783E-6);
                        Volt = (Volt - 1.251586) * (-4.99);
                        voltAccum += Volt;
                        shortAccum += rxData[0];
                    }
                }

                // Divides by numAverages, which must equal the number of kept readings and must
                // not be zero. With 2 discarded and 10 kept, each channel costs 12 SPI transfers,
                // 96 per scan.
                voltage[i] = voltAccum / numAverages;
                // Integer division truncates the mean count. The int sum is at most 10 * 65535,
                // well within range.
                rxShort[i] = shortAccum / numAverages;

            }
            return voltage;
        }
        

        /// <summary>
        /// Chip select on pin 93 is active low, with no setup or hold delay, clock idle low, edge
        /// flag true, 100 kHz on SPI2. The port opens when the class is first used.
        /// </summary>
        private static Microsoft.SPOT.Hardware.SPI.Configuration CN0254Config = new Microsoft.SPOT.Hardware.SPI.Configuration((Microsoft.SPOT.Hardware.Cpu.Pin)93, false, 0, 0, false, true, 100, Microsoft.SPOT.Hardware.SPI.SPI_module.SPI2);
        private static Microsoft.SPOT.Hardware.SPI CN0254spi = new Microsoft.SPOT.Hardware.SPI(CN0254Config);

        private static ushort[] txData = new ushort[1];
        private static ushort[] rxData = new ushort[1];
        private static ushort[] configWord = new ushort[8];
        private static double[] voltage = new double[8];
        private static int[] rxShort = new int[8];
        private static double voltAccum = 0.0;
        private static int shortAccum = 0;
        private static int numBogusReads = 2;
        private static int numAverages = 10;
        /// <summary>
        /// startCh + numChannels must not exceed 8, the size of configWord, voltage and rxShort.
        /// </summary>
        private static int numChannels = 8;
        private static int startCh = 0;


    }
}
