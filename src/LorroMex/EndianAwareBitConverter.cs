/*
 * Converts numbers to and from bytes in a requested byte order, whatever the machine's own order.
 * BitConverter yields host-order bytes, and Order reverses them when host and requested order
 * differ. ByteExtensions reads and sets single bits of a byte.
 */
using System;

namespace LorroMex
{
	public enum Endianness
	{
		Little,
		Big,
		/// <summary>
		/// An alias: LittleEndian has the same value as Little.
		/// </summary>
		LittleEndian = Little
	}

	public static class EndianAwareBitConverter
	{
		public static byte[] GetBytes(this int value, Endianness endianness = Endianness.Little)
		{
			return Order(BitConverter.GetBytes(value), endianness);
		}

		public static byte[] GetBytes(this long value, Endianness endianness = Endianness.Little)
		{
			return Order(BitConverter.GetBytes(value), endianness);
		}

		public static byte[] GetBytes(this double value, Endianness endianness = Endianness.Little)
		{
			return Order(BitConverter.GetBytes(value), endianness);
		}

		public static long ToInt64(byte[] value, int startIndex, Endianness endianness = Endianness.Little)
		{
			var bytes = new byte[8];
			// Copying the 8 bytes first means the reversal never alters the caller's array. Fewer
			// than 8 bytes from startIndex makes Array.Copy throw.
			Array.Copy(value, startIndex, bytes, 0, 8);
			return BitConverter.ToInt64(Order(bytes, endianness), 0);
		}

		private static byte[] Order(byte[] bytes, Endianness endianness)
		{
			if (BitConverter.IsLittleEndian != (endianness == Endianness.Little)) Array.Reverse(bytes);
			return bytes;
		}
	}

	public static class ByteExtensions
	{
		public static bool IsBitSet(this byte value, byte index)
		{
			return (value & (1 << index)) != 0;
		}

		public static byte SetBit(this byte value, byte index, bool set)
		{
			// Bit 0 is the lowest: SetBit(0x05, 1, true) gives 0x07, and SetBit(0x05, 0, false)
			// gives 0x04.
			return (byte)(set ? value | (1 << index) : value & ~(1 << index));
		}
	}
}
