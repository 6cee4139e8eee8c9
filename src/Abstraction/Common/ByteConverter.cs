/*
 * Converts between hex text and byte arrays through two 256-entry lookup tables that are built
 * once when the class is first used. Encoding packs both uppercase hex characters for a byte into
 * one uint. Decoding maps each character code below 256 to its nibble value and accepts both upper
 * and lower case.
 */
using System;
namespace MobileThinClient.Abstraction.Common
{
	public static class ByteConverter
	{
		#region Lookup tables

		private const uint INVALID_CHAR = 0xffffffff;

		private static uint[] CreateByteToHexLookup()
		{
			uint[] result = new uint[256];
			for (int i = 0; i < 256; i++)
			{
				string item = i.ToString("X2");
				// Byte 0xAB gives "AB": 'A' goes in the low 16 bits and 'B' in the high 16 bits,
				// which is the order ToHexString unpacks.
				result[i] = item[0] + ((uint)item[1] << 16);
			}
			return result;
		}

		private static readonly uint[] byteToHexLookup = CreateByteToHexLookup();

		private static uint[] CreateHexToNibbleLookup()
		{
			uint[] result = new uint[256];
			for (int i = 0; i < 256; i++)
			{
				// Every code starts out invalid, so only the 22 characters 0-9, A-F and a-f map to
				// a value.
				result[i] = INVALID_CHAR;
			}

			for (uint i = 0; i < 16; i++)
			{
				char c = (i.ToString("X").ToCharArray()[0]);
				result[char.ToUpper(c)] = i;
				result[char.ToLower(c)] = i;
			}

			return result;
		}

		private static readonly uint[] hexToNibbleLookup = CreateHexToNibbleLookup();

		#endregion


		public static byte[] GetBytes(this string hex)
		{
			if (hex == null)
			{
				hex = "";
			}
			if (hex.Length % 2 == 1)
			{
				throw new ArgumentException("Hex data an odd number of digits");
			}

			// A null input is treated as empty and yields an empty array, while "0aFF" yields two
			// bytes, 0x0A and 0xFF.
			byte[] arr = new byte[hex.Length >> 1];

			for (int i = 0; i < (hex.Length >> 1); i++)
			{
				// The character at the even index gives the high nibble and the next character
				// gives the low nibble, so "3c" becomes (3 << 4) + 12 = 0x3C.
				arr[i] = (byte)((HexCharToInt(hex[i << 1]) << 4) + (HexCharToInt(hex[(i << 1) + 1])));
			}

			return arr;
		}

		public static string ToHexString(this byte[] bytes)
		{
			uint[] lookup = byteToHexLookup;
			// The output always uses uppercase digits, even when the bytes came from lowercase
			// input.
			char[] result = new char[bytes.Length * 2];
			for (int i = 0; i < bytes.Length; i++)
			{
				uint val = lookup[bytes[i]];
				result[2 * i] = (char)val;
				result[2 * i + 1] = (char)(val >> 16);
			}
			return new string(result);
		}

		private static uint HexCharToInt(char hex)
		{
			// This check keeps the character inside the table's 256 entries, so a character such
			// as 'é' (above 255) or 'g' fails as invalid.
			if (hex > 255)
			{
				throw new ArgumentException("Invalid hex character");
			}

			uint value = hexToNibbleLookup[hex % 256];
			if (value == INVALID_CHAR)
			{
				throw new ArgumentException("Invalid hex character");
			}
			return value;
		}
	}
}
