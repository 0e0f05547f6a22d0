using System;

using System.Text;

using Microsoft.SPOT;
using Microsoft.SPOT.Hardware;

namespace CPF
{
    /// <summary>
    /// Reads the LPS331 pressure/temperature sensor and the SHT21 humidity/temperature sensor,
    /// which share one I2C device object. Every read sets Config first, because the last caller may
    /// have pointed the bus at the other address.
    /// </summary>
    class PTH
    {
        //private SHT21  Uses I2C Address = "64"  (decimal)
        private static I2CDevice.Configuration configTH = new I2CDevice.Configuration(0x40 /*Slave I2C Address*/, 400 /*Bus clock speed in kHz*/); //SHT21 max clock rate 400kHz

        //private LPS331 Uses I2C Address = "93"  (decimal)
        private static I2CDevice.Configuration configP = new I2CDevice.Configuration(0x5D /*Slave I2C Address*/, 400 /*Bus clock speed in kHz*/);

        /// <summary>
        /// The null configuration is never used for a transfer. initPTH and each read method assign
        /// configP or configTH before calling Execute.
        /// </summary>
        private static I2CDevice pthI2C = new I2CDevice(null); // Assigned in init

        private struct LPS331Data
        {
            public double pressure;
            public double temperature;
        }

        //Define return data structure to return PTH data to the caller 
        public struct PTHData
        {
            public double LPS331Pressure;
            public double LPS331Temperature;
            public double SHT21Humidity;
            public double SHT21Temperature;
        }

        private static LPS331Data lps331Data;
        private static PTHData pthData;
        private static StructQueue.qStruct qS = new StructQueue.qStruct();

        private static StringBuilder pthMessage = new StringBuilder(128);
        private static StringBuilder lps331P = new StringBuilder("LPS331 P,");
        private static StringBuilder lps331T = new StringBuilder("LPS331 T,");
        private static StringBuilder sht21H = new StringBuilder("SHT21 H,");
        private static StringBuilder sht21T = new StringBuilder("SHT21 T");
        private static object pthLock = new object();
        /// <summary>
        /// Reads in a fixed order: SHT21 humidity, SHT21 temperature, then LPS331. The result is a
        /// copy of the shared static pthData, so a caller keeps its values even after the next call
        /// overwrites them.
        /// </summary>
        public static PTHData getPTH()
        {

            //SHT21 Humidity
            pthData.SHT21Humidity = GetHumidity();

            //SHT21 Temperature
            pthData.SHT21Temperature = GetSHT21Temperature();


            // ReadLPS331
            lps331Data = ReadLPS331(); 
            pthData.LPS331Temperature = lps331Data.temperature;
            pthData.LPS331Pressure = lps331Data.pressure;                

            //Return Pressure, Temperature, and Humidity Values
            return pthData;

        }

        // init Press and Humid sensors
        public static void initPTH()
        {
            // Configure QS
            qS.byteArray = new byte[StructQueue.qRecordWidth];

            // initialize LPS331
            pthI2C.Config = configP;
            // Set Resolution of Pressure and Temperature Values
            byte[] ipSetResolution = { 0x10, 0x6A };
            // Writes the resolution register while the part is still powered down, before the
            // control write below makes it active.
            I2CDevice.I2CTransaction[] xActions2 = { I2CDevice.CreateWriteTransaction(ipSetResolution) };
            pthI2C.Execute(xActions2, 1000);
            
            // Set Active
            byte[] ipSetActive = { 0x20, 0x84 };
            xActions2 = new I2CDevice.I2CTransaction[] { I2CDevice.CreateWriteTransaction(ipSetActive) };
            // After this write the part is active but not measuring. ReadLPS331 starts each
            // measurement by setting the one-shot bit.
            pthI2C.Execute(xActions2, 1000);

            //Initialize Data to NaN
            pthData.LPS331Pressure = Double.NaN;
            // NaN marks fields that have not been read yet. A getPTH call overwrites all four.
            pthData.LPS331Temperature = Double.NaN;
            pthData.SHT21Humidity = Double.NaN;
            pthData.SHT21Temperature = Double.NaN;

            // do not initialize SHT21
        }

        /// <summary>
        /// These two fields hide the local arrays of the same name inside initPTH and are not read
        /// by the code shown.
        /// </summary>
        private static byte[] ipSetResolution = { 0x10, 0x6A };
        private static byte[] ipSetActive = { 0x20, 0x80 };
        private static byte[] readIPXL = { 0x28 }; // Pressure Data XL Bits
        private static byte[] readIPL = { 0x29 }; // Pressure Data L Bits
        private static byte[] readIPH = { 0x2A }; // Pressure Data H Bits
        private static byte[] readTempL = { 0x2B }; // Temperature Data L Bits
        private static byte[] readTempH = { 0x2C }; // Temperature Data H Bits
        private static byte[] readCtrlReg2 = { 0x21 };
        /// <summary>
        /// A single shared one-byte buffer carries every LPS331 register read, so each result must
        /// be taken out of it before the next Execute.
        /// </summary>
        private static byte[] I2CReturnByte1 = new byte[1];
        private static I2CDevice.I2CTransaction[] xActions2Bytes = new I2CDevice.I2CTransaction[2];
        private static int InternalPressureReadCount = 0;

        /// <summary>
        /// Triggers one conversion, waits for it, then reads three pressure bytes and two
        /// temperature bytes. The initial NaN values are always overwritten, because failed
        /// transfers are not checked.
        /// </summary>
        private static LPS331Data ReadLPS331()
        {
            Int32 pressureCounts = 0;
            Int16 temperatureCounts = 0;
            
            {
                // configure pthI2C for LPS331
                pthI2C.Config = configP;
                
                LPS331Data lpsData;
                // Initialize results to NaN
                lpsData.pressure = Double.NaN;
                lpsData.temperature = Double.NaN;

                // Set Reg 0x21 bit 0 = 1 to enable one shot measurement.
                byte[] setOneShot = { 0x21, 0x01 };
                I2CDevice.I2CTransaction[] xActions1 = { I2CDevice.CreateWriteTransaction(setOneShot) };
                pthI2C.Execute(xActions1, 1000);

                xActions2Bytes[0] = I2CDevice.CreateWriteTransaction(readCtrlReg2);
                xActions2Bytes[1] = I2CDevice.CreateReadTransaction(I2CReturnByte1);
                // Reads back control register 2. The one-shot bit reads as set until the
                // conversion finishes.
                pthI2C.Execute(xActions2Bytes, 1000);

                // Polls until the register reads zero. There is no timeout or retry limit, so a
                // sensor that never clears the bit or never answers keeps this loop spinning.
                while(I2CReturnByte1[0] != 0){
                    pthI2C.Execute(xActions2Bytes, 1000);
                    }
                Array.Clear(xActions2Bytes, 0, xActions2Bytes.Length);

                // Get Pressure in millibars using Pressure_OUT (counts) divided by 4096 counts per millibar.
                xActions2Bytes[0] = I2CDevice.CreateWriteTransaction(readIPXL);
                xActions2Bytes[1] = I2CDevice.CreateReadTransaction(I2CReturnByte1);
                pthI2C.Execute(xActions2Bytes, 1000);
                pressureCounts = I2CReturnByte1[0];
                Array.Clear(xActions2Bytes, 0, xActions2Bytes.Length);


                xActions2Bytes[0] = I2CDevice.CreateWriteTransaction(readIPL);
                xActions2Bytes[1] = I2CDevice.CreateReadTransaction(I2CReturnByte1);
                pthI2C.Execute(xActions2Bytes, 1000);
                // Builds a 24-bit unsigned count from the XL, L and H bytes, each shifted into
                // place.
                pressureCounts = pressureCounts + (I2CReturnByte1[0] << 8);
                Array.Clear(xActions2Bytes, 0, xActions2Bytes.Length);


                xActions2Bytes[0] = I2CDevice.CreateWriteTransaction(readIPH);
                xActions2Bytes[1] = I2CDevice.CreateReadTransaction(I2CReturnByte1);
                pthI2C.Execute(xActions2Bytes, 1000);
                pressureCounts = pressureCounts + (I2CReturnByte1[0] << 16);
                // Worked example: a count of 4,153,344 divided by 4096 gives 1014.0 mbar.
                lpsData.pressure = pressureCounts / 4096.0;     //4096 counts per millibar
                Array.Clear(xActions2Bytes, 0, xActions2Bytes.Length);



                // Get Temperature in degrees Celsius using Temperature_OUT (counts) divided by 480 counts per degree.
                xActions2Bytes[0] = I2CDevice.CreateWriteTransaction(readTempL);
                xActions2Bytes[1] = I2CDevice.CreateReadTransaction(I2CReturnByte1);
                pthI2C.Execute(xActions2Bytes, 1000);
                // The temperature low byte is stored as 0 to 255 without sign extension. The high
                // byte added below supplies the sign.
                temperatureCounts = I2CReturnByte1[0];
                Array.Clear(xActions2Bytes, 0, xActions2Bytes.Length);


                xActions2Bytes[0] = I2CDevice.CreateWriteTransaction(readTempH);
                xActions2Bytes[1] = I2CDevice.CreateReadTransaction(I2CReturnByte1);
                pthI2C.Execute(xActions2Bytes, 1000);
                // A high byte of 128 or more becomes a negative 16-bit value through the Int16
                // cast, which makes this a two's-complement reading.
                temperatureCounts = (Int16)(temperatureCounts + I2CReturnByte1[0] * 256);

                // Adjust for offset (in degrees Celsius) 
                lpsData.temperature = (42.5 + temperatureCounts / 480.0); //480 counts per degree Celsius. See specification for correction factor by locality
                InternalPressureReadCount++;

                //return LPS331Results
                return lpsData;
            }
        }
        
        private static byte[] readRH = { 0xE5 };
        /// <summary>
        /// Three bytes are read: the MSB, the LSB and a checksum byte. The checksum byte is
        /// ignored.
        /// </summary>
        private static byte[] RHBytes = new byte[3];
        private static int HumidityReadCount = 0;

        private static I2CDevice.I2CTransaction[] xActionsTH = new I2CDevice.I2CTransaction[2];


        /// <summary>
        /// Returns relative humidity in percent from the SHT21 read command.
        /// </summary>
        private static double GetHumidity()
        {

            {
                // configure pthI2C for SHT21
                pthI2C.Config = configTH;

                // read HUE from Sensor
                xActionsTH[0] = I2CDevice.CreateWriteTransaction(readRH);
                xActionsTH[1] = I2CDevice.CreateReadTransaction(RHBytes);
                pthI2C.Execute(xActionsTH, 1000);

                double HumiditySO = ConvertMSBLSBToDouble(RHBytes[0], RHBytes[1]);
                // Worked example: a raw value of 32768 gives 125 * 0.5 - 6 = 56.5 %.
                double Humidity = (125.0 * HumiditySO / 65536) - 6;

                HumidityReadCount++;
                return Humidity;

            }
        }

        private static byte[] CommandReadSHT21Temperature = { 0xE3 };
        private static byte[] SHT21TemperatureValueBytes = new byte[3];
        private static int TempReadCount = 0;

        /// <summary>
        /// Returns SHT21 temperature in degrees Celsius from the temperature read command.
        /// </summary>
        private static double GetSHT21Temperature()
        {

            {
                // Configure pthI2C for SHT21
                pthI2C.Config = configTH;

                // Write command to sensor to get new data
                xActionsTH[0] = I2CDevice.CreateWriteTransaction(CommandReadSHT21Temperature);
                xActionsTH[1] = I2CDevice.CreateReadTransaction(SHT21TemperatureValueBytes);
                pthI2C.Execute(xActionsTH, 1000);

                double SOTemp = ConvertMSBLSBToDouble(SHT21TemperatureValueBytes[0], SHT21TemperatureValueBytes[1]);
                // Worked example: a raw value of 32768 gives 175.72 * 0.5 - 46.85 = 41.01 °C.
                double Temperature = (175.72 * SOTemp / 65536) - 46.85;

                TempReadCount++;
                return Temperature;
            }
        }

        //Convert MSB and LSB from SHT21 I2C to double using linear combination
        private static double ConvertMSBLSBToDouble(byte MSB, byte LSB)
        {
            // Equal to MSB*256 + LSB. The two low status bits of the LSB are left in the value
            // rather than masked off.
            return (MSB + LSB / 256.0) * 256.0;
        }
        static TimeSpan tic = new TimeSpan();
        static TimeSpan toc = new TimeSpan();
        static TimeSpan timeDiff = new TimeSpan();
        static int elapsedMilliseconds;
        /// <summary>
        /// Stores a start time for tock, which prints the interval to the debug output.
        /// </summary>
        public static void tick()
        {
            {
                tic = Utility.GetMachineTime();
            }
        }
        public static void tock()
        {

            {
                toc = Utility.GetMachineTime();
                timeDiff = toc - tic;
                // The Int32 total overflows after about 24 days.
                elapsedMilliseconds = timeDiff.Days * 24 * 3600 * 1000 +
                                        timeDiff.Hours * 3600 * 1000 +
                                        timeDiff.Minutes * 60 * 1000 +
                                        timeDiff.Seconds * 1000 +
                                        timeDiff.Milliseconds;
                Debug.Print("Elapsed time (mSec) = " + elapsedMilliseconds.ToString());
            }
        }
    }
}
