/*
 * Converts between ASCII byte text and numbers for the NMEA code: it tests bytes for digits and
 * spaces, gives hex digit values, writes a signed int as decimal text, and reads decimal text as a
 * long or as a value scaled by 100.
 */
namespace CPF
{
	internal class Conversions
	{
		public const uint MAX_SIGNED = 2147483647;

		private const byte _PERIOD = 46;
		private const byte _UPPER_CASE_A = 65;
		private const byte _UPPER_CASE_F = 70;
		private const byte _LOWER_CASE_A = 97;
		private const byte _LOWER_CASE_F = 102;
		private const byte _ZERO = 48;
		private const byte _NINE = 57;
		private const byte _MINUS = 45;
		private const byte _PLUS = 43;
		private const byte _SPACE = 32;

		public static readonly byte[] Digits = System.Text.Encoding.UTF8.GetBytes("0123456789");

		public static bool IsDigit(byte ch)
		{
			return ch >= _ZERO && ch <= _NINE;
		}

		public static bool IsSpace(byte ch)
		{
			return ch == _SPACE;
		}

		/// <summary>
		/// A to F and a to f map to 10 to 15, and any other byte is treated as a decimal digit, so
		/// '7' gives 7.
		/// </summary>
		public static byte HexCharacterToInteger(byte ch)
		{
			if (ch >= _UPPER_CASE_A && ch <= _UPPER_CASE_F)
				return (byte)(ch - _UPPER_CASE_A + 10);
			else if (ch >= _LOWER_CASE_A && ch <= _LOWER_CASE_F)
				return (byte)(ch - _LOWER_CASE_A + 10);
			else
				return (byte)(ch - _ZERO);
		}

		/// <summary>
		/// Writes the digits of value at dstOffset, then a 0 byte, and returns the byte count
		/// including any minus but not the 0. For example, -42 writes '-', '4', '2', 0 and returns
		/// 3.
		/// </summary>
		public static int IntegerToByteString(ref ByteString dst, int dstOffset, int value)
		{
			int offset = 0;
			if (value < 0)
			{
				dst[dstOffset + offset++] = _MINUS;
				value = -value;
			}

			// This pass only counts digits, so the next loop can fill them from the last place
			// backwards.
			int remaining = value;
			do
			{
				offset++;
				remaining /= 10;
			} while (remaining != 0);

			int length = offset;
			dst[dstOffset + offset] = 0;

			do
			{
				dst[dstOffset + --offset] = Digits[value % 10];
				value /= 10;
			} while (value != 0);

			return length;
		}

		/// <summary>
		/// Skips spaces, takes one optional sign, then reads digits up to the first non-digit. With
		/// no digits the result is 0, so "  -17x" gives -17.
		/// </summary>
		public static long ByteStringToInteger(ByteString s)
		{
			long result = 0;

			while (IsSpace(s.Deref()))
				s.Advance(1);

			bool negative = s.Deref() == _MINUS;
			if (negative || s.Deref() == _PLUS)
				s.Advance(1);

			for (byte ch = s.Deref(); IsDigit(ch); ch = s.Deref())
			{
				result = 10 * result + (uint)(ch - _ZERO);
				s.Advance(1);
			}

			return negative ? -result : result;
		}

		/// <summary>
		/// The result is in hundredths and keeps at most two fraction digits: "123.45" gives 12345,
		/// "1.5" gives 150 and "7" gives 700.
		/// </summary>
		public static int ParseDecimal(ByteString s)
		{
			bool negative = s.Deref() == _MINUS;
			if (negative)
				s.Advance(1);

			int result = 100 * (int)ByteStringToInteger(s);

			if (s[0] == _PERIOD && IsDigit(s[1]))
			{
				result += 10 * (s[1] - _ZERO);
				if (IsDigit(s[2]))
					result += s[2] - _ZERO;
			}

			return negative ? -result : result;
		}
	}
}
