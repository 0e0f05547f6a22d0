/*
 * Each call samples the Optode, and only in the Descend, Ascend, Anchor or DeAnchor state also
 * sets SBE41.sbe41SamplePTS; the stationNum argument is not read.
 */
using System;
using Microsoft.SPOT;
using System.Text;
using Microsoft.SPOT.Hardware;

namespace CPF
{
    class InstrumentHandler
    {
        private static Object IHLock = new Object();
        private static StringBuilder SI = new StringBuilder("Sampling Instruments");
        private static StructQueue.qStruct qS;

        public static void init()
        {
            // Gives the queue record a buffer of StructQueue.qRecordWidth bytes, so init must run
            // before that record is filled.
            qS.byteArray = new byte[StructQueue.qRecordWidth];
        }

        public static void sampleInstruments(int stationNum)
        {

            Optode.doSample();
            if ((Program.CPFState == Program.CPFStates.Descend) || (Program.CPFState == Program.CPFStates.Ascend)
                 || (Program.CPFState == Program.CPFStates.Anchor) || (Program.CPFState == Program.CPFStates.DeAnchor))
            {
                SBE41.sbe41SamplePTS = true;
            }
            return;

        }
    }
}
