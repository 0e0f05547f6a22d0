/*
 * Holds a position from NMEA sentences in two stages. SetLatitude and SetLongitude parse text into
 * the pending RawDegrees, and the parser then sets the hemisphere sign on them. Commit copies
 * pending to current, records the commit time and sets valid and updated. Every reader clears
 * updated.
 */
namespace CPF
{
	public class NMEA_Location
	{
		private const byte _PERIOD = 46;
		private const byte _ZERO = 48;

		private bool _valid;
		private bool _updated;
		public RawDegrees _rawLatData;
		public RawDegrees _rawLngData;
		public RawDegrees _rawNewLatData;
		public RawDegrees _rawNewLngData;
		private long _lastCommitTime;

		public NMEA_Location()
		{
			_valid = false;
			_updated = false;
			_lastCommitTime = 0;
			_rawLatData = new RawDegrees();
			_rawLngData = new RawDegrees();
			_rawNewLatData = new RawDegrees();
			_rawNewLngData = new RawDegrees();
		}

		public void SetLatitude(ByteString s)
		{
			ParseDegrees(s, ref _rawNewLatData);
		}

		public void SetLongitude(ByteString s)
		{
			ParseDegrees(s, ref _rawNewLngData);
		}

		public void Commit()
		{
			_rawLatData = _rawNewLatData;
			_rawLngData = _rawNewLngData;
			_lastCommitTime = Utils.MillisecondsSinceLastReboot();
			_valid = true;
			_updated = true;
		}

		public bool IsValid()
		{
			return _valid;
		}

		public bool IsUpdated()
		{
			return _updated;
		}

		/// <summary>
		/// Gives milliseconds since the last Commit, or MAX_SIGNED if Commit has never run.
		/// </summary>
		public long Age()
		{
			return _valid ? Utils.MillisecondsSinceLastReboot() - _lastCommitTime : Conversions.MAX_SIGNED;
		}

		public RawDegrees RawLat()
		{
			_updated = false;
			return _rawLatData;
		}

		public RawDegrees RawLng()
		{
			_updated = false;
			return _rawLngData;
		}

		public double Lat()
		{
			_updated = false;
			double degrees = _rawLatData._deg + _rawLatData._billionths / 1e9;
			return _rawLatData._negative ? -degrees : degrees;
		}

		public double Lng()
		{
			_updated = false;
			double degrees = _rawLngData._deg + _rawLngData._billionths / 1e9;
			return _rawLngData._negative ? -degrees : degrees;
		}

		/// <summary>
		/// Splits ddmm.mmmm into whole degrees and minutes in ten-millionths, then converts the
		/// minutes to billionths of a degree by multiplying by 5/3 (100/60). For "4916.45" this
		/// gives deg 49, minutes 164,500,000 and billionths 822,500,001 / 3 = 274,166,667.
		/// </summary>
		public void ParseDegrees(ByteString s, ref RawDegrees d)
		{
			uint leftOfDecimal = (uint)Conversions.ByteStringToInteger(s);
			uint minutes = leftOfDecimal % 100;
			uint multiplier = 10000000;
			long tenMillionthsOfMinutes = minutes * multiplier;

			d._deg = leftOfDecimal / 100;

			while (Conversions.IsDigit(s.Deref()))
				s.Advance(1);

			if (s.Deref() == _PERIOD)
			{
				// Each fraction digit is worth a tenth of the one before. After the seventh digit
				// the multiplier is 0, so further digits add nothing.
				while (Conversions.IsDigit(s.DerefPreInc()))
				{
					multiplier /= 10;
					tenMillionthsOfMinutes += (s.Deref() - _ZERO) * multiplier;
				}
			}

			d._billionths = (uint)(5 * tenMillionthsOfMinutes + 1) / 3;
			// The parser's hemisphere field comes after the coordinate field and sets the sign
			// afterwards.
			d._negative = false;
		}
	}
}
