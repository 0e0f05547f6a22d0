/*
 * Parses NMEA text one byte at a time and feeds GPGGA and GPRMC fields into the shared GPS values.
 * A '$' resets the state. Each comma, '*', CR or LF ends a term, and EndOfMessage then chooses a
 * handler (term 0), passes a field to it, or checks the checksum. Handlers store fields as pending
 * values. Once the checksum matches, the handler commits them and calls the caller's delegate with
 * the sentence text.
 */
namespace CPF
{
	public class NMEA_Parser
	{
		private const uint _MAX_FIELD_SIZE = 15;
		private const byte _PERIOD = 46;
		private const byte _COMMA = 44;
		private const byte _CR = 13;
		private const byte _LF = 10;
		private const byte _ASTERISK = 42;
		private const byte _DOLLAR = 36;
		private const byte _UPPER_CASE_A = 65;
		private const byte _UPPER_CASE_F = 70;
		private const byte _LOWER_CASE_A = 97;
		private const byte _LOWER_CASE_F = 102;
		private const byte _ZERO = 48;
		private const byte _NINE = 57;
		private const byte _MINUS = 45;
		private const byte _NORTH = 78;
		private const byte _SOUTH = 83;
		private const byte _EAST = 69;
		private const byte _WEST = 87;
		/// <summary>
		/// This is passed to a handler as the field number when a checked sentence ends; it lies
		/// beyond the fields 1 to 9 that the handlers use.
		/// </summary>
		private const uint _END_OF_LINE = 100;

		public delegate void EndOfMessageDelegate(ByteString s);
		private delegate void _nmeaArgument(uint argumentNumber);

		private EndOfMessageDelegate _endOf_GGA_Message;
		private EndOfMessageDelegate _endOf_RMC_Message;
		private ByteString _GPRMC;
		private ByteString _GPGGA;
		private _nmeaArgument _processArgument;
		private uint _parity;
		private bool _isChecksumTerm;
		/// <summary>
		/// _term holds the current field, and _msg keeps the sentence from '$' onward, without CR
		/// or LF, for the delegates.
		/// </summary>
		private ByteString _term;
		private ByteString _msg;
		private uint _curTermNumber;
		private bool _sentenceHasFix;
		private uint _encodedCharCount;
		private uint _sentencesWithFixCount;
		private uint _failedChecksumCount;
		private uint _passedChecksumCount;

		public NMEA_Parser(EndOfMessageDelegate process_GGA, EndOfMessageDelegate process_RMC)
		{
			_term = new ByteString();
			_parity = 0;
			_isChecksumTerm = false;
			_curTermNumber = 0;
			_sentenceHasFix = false;
			_encodedCharCount = 0;
			_sentencesWithFixCount = 0;
			_failedChecksumCount = 0;
			_passedChecksumCount = 0;
			_GPGGA = new ByteString("GPGGA");
			_GPRMC = new ByteString("GPRMC");
			_msg = new ByteString();
			_endOf_GGA_Message = process_GGA;
			_endOf_RMC_Message = process_RMC;
			GPS.Initialize();
		}

		/// <summary>
		/// Latitude must come before its N/S field, because ParseDegrees clears the sign that the
		/// N/S case then sets.
		/// </summary>
		private void Process_GGA(uint argumentNumber)
		{
			switch (argumentNumber)
			{
				case 1:
					GPS.Time.Set(_term);
					break;
				case 2:
					GPS.Location.SetLatitude(_term);
					break;
				case 3:
					GPS.Location._rawNewLatData._negative = _term[0] == _SOUTH;
					break;
				case 4:
					GPS.Location.SetLongitude(_term);
					break;
				case 5:
					GPS.Location._rawNewLngData._negative = _term[0] == _WEST;
					break;
				case 6:
					// A fix-quality digit above '0' counts as a fix.
					_sentenceHasFix = _term[0] > _ZERO;
					break;
				case 7:
					GPS.Satellites.Set(_term);
					break;
				case 8:
					GPS.Hdop.Set(_term);
					break;
				case 9:
					GPS.Altitude.Set(_term);
					break;
				// Time, satellites and HDOP commit on every checked sentence. Location and
				// altitude commit only with a fix, so a sentence without one leaves the last fix
				// in place.
				case _END_OF_LINE:
					GPS.Time.Commit();
					if (_sentenceHasFix)
					{
						GPS.Location.Commit();
						GPS.Altitude.Commit();
					}
					GPS.Satellites.Commit();
					GPS.Hdop.Commit();
					_endOf_GGA_Message(_msg);
					break;
			}
		}

		private void Process_RMC(uint argumentNumber)
		{
			switch (argumentNumber)
			{
				case 1:
					GPS.Time.Set(_term);
					break;
				case 2:
					// An RMC status of 'A' marks a fix, and any other letter does not.
					_sentenceHasFix = _term[0] == _UPPER_CASE_A;
					break;
				case 3:
					GPS.Location.SetLatitude(_term);
					break;
				case 4:
					GPS.Location._rawNewLatData._negative = _term[0] == _SOUTH;
					break;
				case 5:
					GPS.Location.SetLongitude(_term);
					break;
				case 6:
					GPS.Location._rawNewLngData._negative = _term[0] == _WEST;
					break;
				case 7:
					GPS.Speed.Set(_term);
					break;
				case 8:
					GPS.Course.Set(_term);
					break;
				case 9:
					GPS.Date.Set(_term);
					break;
				// Date and time always commit; location, speed and course commit only with a fix.
				case _END_OF_LINE:
					GPS.Date.Commit();
					GPS.Time.Commit();
					if (_sentenceHasFix)
					{
						GPS.Location.Commit();
						GPS.Speed.Commit();
						GPS.Course.Commit();
					}
					_endOf_RMC_Message(_msg);
					break;
			}
		}

		private void Unknown_NMEA_Message(uint argumentNumber)
		{
		}

		/// <summary>
		/// Returns true only for the byte that ends a checksum term whose value matches the parity.
		/// </summary>
		public bool Parse(byte ch)
		{
			bool isValidSentence = false;
			_encodedCharCount++;

			switch (ch)
			{
				case _COMMA:
				case _CR:
				case _LF:
				case _ASTERISK:
					if (ch != _CR && ch != _LF)
						_msg.Append(ch);
					// A comma is XORed here because this branch returns before the parity step in
					// default. '*', CR and LF are kept out of the parity.
					if (ch == _COMMA)
						_parity ^= ch;
					if (_term.Available > 0)
						isValidSentence = EndOfMessage();
					_curTermNumber++;
					_term.Clear();
					_isChecksumTerm = ch == _ASTERISK;
					return isValidSentence;

				case _DOLLAR:
					// A '$' starts a new sentence at any point and drops any partial one. Until
					// term 0 names a known sentence, fields go to the empty handler.
					_curTermNumber = 0;
					_parity = 0;
					_term.Clear();
					_msg.Clear();
					_msg.Append(ch);
					_processArgument = Unknown_NMEA_Message;
					_isChecksumTerm = false;
					_sentenceHasFix = false;
					return false;

				default:
					if (_term.Available > 0)
					{
						_term.Append(ch);
						_msg.Append(ch);
					}
					if (!_isChecksumTerm)
						_parity ^= ch;
					return false;
			}
		}

		private bool EndOfMessage()
		{
			if (_isChecksumTerm)
			{
				// Two hex digits form the checksum, so "4F" gives 16 * 4 + 15 = 79.
				byte checksum = (byte)(16 * Conversions.HexCharacterToInteger(_term[0]) + Conversions.HexCharacterToInteger(_term[1]));
				if (checksum == _parity)
				{
					_passedChecksumCount++;
					if (_sentenceHasFix)
						_sentencesWithFixCount++;
					_processArgument(_END_OF_LINE);
					return true;
				}
				else
				{
					_failedChecksumCount++;
					return false;
				}
			}
			else if (_curTermNumber == 0)
			{
				// Term 0 is the sentence id, and only GPRMC and GPGGA get a handler.
				if (_term == _GPRMC)
					_processArgument = Process_RMC;
				else if (_term == _GPGGA)
					_processArgument = Process_GGA;
				else
					_processArgument = Unknown_NMEA_Message;
				return false;
			}
			else
			{
				// Empty fields are skipped, so the pending value from an earlier sentence stays.
				if (_term.Length > 0)
					_processArgument(_curTermNumber);
				return false;
			}
		}

		public uint CharsProcessed()
		{
			return _encodedCharCount;
		}

		public uint SentencesWithFix()
		{
			return _sentencesWithFixCount;
		}

		public uint FailedChecksum()
		{
			return _failedChecksumCount;
		}

		public uint PassedChecksum()
		{
			return _passedChecksumCount;
		}
	}
}
