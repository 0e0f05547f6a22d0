/*
 * Reads one numeric field, ended by COMMA or CR, from a byte buffer starting at pos. It leaves pos
 * just after the terminator, so repeated calls walk through a comma-separated reply.
 */
namespace CPF
{
	public static class NumberParser
	{
		/// <summary>
		/// Skips BLANK bytes and takes one MINUS anywhere in the field. Any other non-digit,
		/// including a second MINUS, sets successful to false and returns 0. eol is set if CR ended
		/// the field or pos reached length, which also happens when COMMA is the last byte. For
		/// "-12,5" from pos 0 it returns -12 with pos 4 and eol false.
		/// </summary>
		public static int BytesToInt(byte[] s, int length, ref int pos, out bool eol, out bool successful)
		{
			int result = 0;
			byte ch = 0;
			bool negative = false;
			eol = false;
			successful = true;

			while (pos < length)
			{
				ch = s[pos++];

				if (ch == IridiumStrings.BLANK[0])
					continue;

				if (ch == IridiumStrings.COMMA[0])
					break;
				if (ch == IridiumStrings.CR[0])
					break;

				if (ch == IridiumStrings.MINUS[0] && !negative)
				{
					negative = true;
				}
				else if (IridiumStrings.ZERO[0] <= ch && ch <= IridiumStrings.NINE[0])
				{
					result *= 10;
					result += ch - IridiumStrings.ZERO[0];
				}
				else
				{
					successful = false;
					return 0;
				}
			}

			if (ch == IridiumStrings.CR[0] || pos == length)
				eol = true;

			return negative ? -result : result;
		}

		/// <summary>
		/// Works like BytesToInt but also allows one DOT, after which digits add 0.1, 0.01 and so
		/// on, so "12.34" gives 12 + 0.3 + 0.04.
		/// </summary>
		public static double BytesToDouble(byte[] s, int length, ref int pos, out bool eol, out bool successful)
		{
			byte ch = 0;
			bool negative = false;
			bool pastDecimal = false;
			double result = 0.0;
			double fraction = 0.1;
			eol = false;
			successful = true;

			while (pos < length)
			{
				ch = s[pos++];

				if (ch == IridiumStrings.BLANK[0])
					continue;

				if (ch == IridiumStrings.MINUS[0] && !negative)
				{
					negative = true;
				}
				else if (ch == IridiumStrings.DOT[0] && !pastDecimal)
				{
					pastDecimal = true;
				}
				else
				{
					if (ch == IridiumStrings.COMMA[0])
						break;
					if (ch == IridiumStrings.CR[0])
						break;

					if (IridiumStrings.ZERO[0] <= ch && ch <= IridiumStrings.NINE[0])
					{
						if (!pastDecimal)
						{
							result *= 10.0;
							result += ch - IridiumStrings.ZERO[0];
						}
						else
						{
							result += (ch - IridiumStrings.ZERO[0]) * fraction;
							fraction /= 10.0;
						}
					}
					else
					{
						successful = false;
						return 0.0;
					}
				}
			}

			if (ch == IridiumStrings.CR[0] || pos == length)
				eol = true;

			return negative ? -result : result;
		}
	}
}
