/*
 * Talks to a sensor on serial port COM6. init opens the port, hooks the DataReceived handler and
 * sends a wake-up CR. doSample queues a header record, wakes the sensor and sends "Do Sample".
 * Each reply line then goes through optodeDataReceived, which gathers bytes up to LF and enqueues
 * the line as an Optode record on Program.sQueue. getAllWithRead instead unhooks the handler and
 * polls the port itself, logging each line of the "get all" reply until a line starting with '#'.
 */
using System;
using System.IO.Ports;
using System.Text;


using Microsoft.SPOT;



namespace CPF
{
    class Optode
	{
		public static SerialPort optodePort = new SerialPort("COM6", 9600, Parity.None, 8, StopBits.One);
		public enum OptodeSampleFields
		{
			O2Conc = 0,
			AirSat,
			TOpt,
			CalPhase,
			TCPhase,
			C1RPh,
			C2RPh,
			C1Amp,
			C2Amp,
			RawTemp
		}


		const string doSampleCmd = "Do Sample\r\n";
		private const string doSampleHeader = "Sending Optode Do Sample";
		const string getAllCmd = "get all\r\n";

		/// <summary>
		/// Sets the size of the receive and line buffers used by the DataReceived handler.
		/// </summary>
		const int ehBufferSize = 2048;

		static byte[] txBytes = new byte[64];

		//     Local RX buffers 
		static int messageIndex = 0;
		static int numPortBytes = 0;
		static object optodeLock = new object();
		/// <summary>
		/// The single shared record that is refilled for every enqueue; all enqueues happen under
		/// optodeLock.
		/// </summary>
		static StructQueue.qStruct qS = new StructQueue.qStruct();
		private static StringBuilder wakeUpCmd = new StringBuilder("\r");
		static private bool endGetAll = false;
		static private int lineNum = 0;

		static private StringBuilder sbTemp = new StringBuilder(4096);

		static private byte[] getAllPortBytes = new byte[256 * 16];
		static private byte[] getAllMsgBytes = new byte[256 * 16];
		static private byte[] portBytes = new byte[ehBufferSize];
		static private byte[] messageBytes = new byte[ehBufferSize];

		static byte[] errorHeader = { (byte)'E', (byte)'r', (byte)'r', (byte)'o', (byte)'r' };
		static byte LF = 10;

		public static void init()
		{
			qS.byteArray = new byte[StructQueue.qRecordWidth];
			optodePort.ReadTimeout = 5000;
			optodePort.Open();
			optodePort.DiscardInBuffer();
			optodePort.DiscardOutBuffer();
			optodePort.DataReceived += new System.IO.Ports.SerialDataReceivedEventHandler(optodeDataReceived);
			wakeUp();
			System.Threading.Thread.Sleep(2000);
		}

		public static void wakeUp()
		{
			Array.Clear(txBytes, 0, txBytes.Length);
			// Only wakeUpCmd.Length bytes are sent, which is a single CR.
			Array.Copy(System.Text.Encoding.UTF8.GetBytes(wakeUpCmd.ToString()), txBytes, wakeUpCmd.Length);
			optodePort.Write(txBytes, 0, wakeUpCmd.Length);
			
		}

		public static void doSample()
		{
			// The record is filled and enqueued on this thread and in the DataReceived event, so
			// both go through optodeLock.
			lock (optodeLock)
			{
				Array.Clear(qS.byteArray, 0, qS.byteArray.Length);
				Array.Copy(System.Text.Encoding.UTF8.GetBytes(doSampleHeader), qS.byteArray, doSampleHeader.Length);
				//	queue header message to hold sample output
				qS.state = Program.CPFState;
				qS.qRecordType = StructQueue.QRecordType.Optode;
				qS.timeStamp = DateTime.Now;
				Program.sQueue.Enqueue(qS);
			}
			wakeUp();
			System.Threading.Thread.Sleep(500);
			Array.Clear(txBytes, 0, txBytes.Length);
			Array.Copy(System.Text.Encoding.UTF8.GetBytes(doSampleCmd), txBytes, doSampleCmd.Length);
			optodePort.Write(txBytes, 0, doSampleCmd.Length);

			//  now handled by DataReceived event
		}

		/// <summary>
		/// Only sends the command. The reply lines reach optodeDataReceived and are queued like
		/// sample lines.
		/// </summary>
		public static void getAll()
		{
			Array.Clear(txBytes, 0, txBytes.Length);
			Array.Copy(System.Text.Encoding.UTF8.GetBytes(getAllCmd), txBytes, getAllCmd.Length);
			optodePort.Write(txBytes, 0, getAllCmd.Length);
		}

		public static void getAllWithRead()
		{
			// The port is read here, so the DataReceived handler is off until the dump has ended.
			optodePort.DataReceived -= new System.IO.Ports.SerialDataReceivedEventHandler(optodeDataReceived);
			optodePort.DiscardInBuffer();
			optodePort.DiscardOutBuffer();
			Array.Clear(txBytes, 0, txBytes.Length);
			Array.Copy(System.Text.Encoding.UTF8.GetBytes(getAllCmd), txBytes, getAllCmd.Length);
			optodePort.Write(txBytes, 0, getAllCmd.Length);
			System.Threading.Thread.Sleep(1000);

			sbTemp.Clear();

			// clean arrays
			Array.Clear(getAllMsgBytes, 0, messageBytes.Length);
			Array.Clear(getAllPortBytes, 0, portBytes.Length);
			messageIndex = 0;

			endGetAll = false;
			// Has no time limit: the loop keeps polling until a line begins with '#'.
			while (!endGetAll)
			{
				numPortBytes = optodePort.BytesToRead;
				if (numPortBytes > getAllPortBytes.Length)
					numPortBytes = getAllPortBytes.Length;
				try
				{
					numPortBytes = optodePort.Read(getAllPortBytes, 0, numPortBytes);
				}
				catch
				{
					Debug.Print("Optode Port Get All Read Exception");
					numPortBytes = 0;
				}

				for (int ii = 0; ii < numPortBytes; ii++)
				{
					if (getAllPortBytes[ii] == LF) // newline
					{
						// lineLength drops the last stored byte, the one before LF, such as the CR
						// of a CR LF ending.
						sbTemp.Append(System.Text.Encoding.UTF8.GetChars(getAllMsgBytes, 0, lineLength(messageIndex, getAllMsgBytes.Length)));

						lock (optodeLock)
						{
							EngrLogger.writeToColumns(new object[] { EngrLogger.ColumnNums.comment, EngrLogger.getPrefix(sbTemp) });
						}
						sbTemp.Clear();
						messageIndex = 0;
						lineNum++;
					}
					else
					{
						// A '#' at the start of a line ends the dump. Bytes beyond getAllMsgBytes
						// on a long line are dropped.
						if (messageIndex == 0 && getAllPortBytes[ii] == '#')
						{
							endGetAll = true;
						}
						else if (messageIndex < getAllMsgBytes.Length)
						{
							getAllMsgBytes[messageIndex] = getAllPortBytes[ii];
							messageIndex++;
						}
					}
				}
			}

			optodePort.DiscardInBuffer();
			optodePort.DiscardOutBuffer();
			messageIndex = 0;
			optodePort.DataReceived += new System.IO.Ports.SerialDataReceivedEventHandler(optodeDataReceived);
		}

		/// <summary>
		/// Returns index - 1 (or 0 when index is 0), capped at capacity. Index 12 gives 11, and
		/// index 5000 with capacity 4096 gives 4096.
		/// </summary>
		private static int lineLength(int index, int capacity)
		{
			int length = index > 0 ? index - 1 : 0;
			return length < capacity ? length : capacity;
		}

		/// <summary>
		/// Appends received bytes to messageBytes and enqueues a record at each LF. The guard keeps
		/// numPortBytes + messageIndex + 50 below 2048, so the writes into messageBytes, which have
		/// no bounds check, stay inside the buffer. Otherwise the handler queues an error record.
		/// </summary>
		private static void optodeDataReceived(object sender, SerialDataReceivedEventArgs e)
		{
			numPortBytes = optodePort.BytesToRead;
			//  check for EH buffer overflow conditions
			if ((numPortBytes + messageIndex + 50) < ehBufferSize)
			{
				try
				{
					numPortBytes = optodePort.Read(portBytes, 0, numPortBytes);
				}
				catch
				{
					Debug.Print("Optode Port Read Exception");
					numPortBytes = 0;
				}

				for (int ii = 0; ii < numPortBytes; ii++)
				{
					if (portBytes[ii] == LF) // newline
					{
						lock (optodeLock)
						{
							Array.Clear(qS.byteArray, 0, qS.byteArray.Length);
							// Lines longer than the record width are cut to qS.byteArray.Length
							// bytes.
							Array.Copy(messageBytes, qS.byteArray, lineLength(messageIndex, qS.byteArray.Length));
							qS.timeStamp = DateTime.Now;
							qS.state = Program.CPFState;
							qS.qRecordType = StructQueue.QRecordType.Optode;
							Program.sQueue.Enqueue(qS);
						}
						
						messageIndex = 0;
					}
					else
					{
						messageBytes[messageIndex] = portBytes[ii];
						messageIndex++;

					}
				}
			}
			else // buffer overflow
			{
				ErrorHandler.incrOptodeEHErrors();
				lock (optodeLock)
				{
					Array.Clear(qS.byteArray, 0, qS.byteArray.Length);
					// The error record is "Error" followed by as much of the partial line as still
					// fits.
					Array.Copy(errorHeader, qS.byteArray, errorHeader.Length);
					Array.Copy(messageBytes, 0, qS.byteArray, errorHeader.Length, lineLength(messageIndex, qS.byteArray.Length - errorHeader.Length)); // take some good data with the error message
					qS.timeStamp = DateTime.Now;
					qS.state = Program.CPFState;
					qS.qRecordType = StructQueue.QRecordType.Optode;

					Program.sQueue.Enqueue(qS);
				}
				// The pending bytes are read and dropped with the partial line, so the next line
				// starts afresh.
				optodePort.Read(portBytes, 0, Math.Min(numPortBytes, portBytes.Length));
				messageIndex = 0;
			}
		}
	}
}
