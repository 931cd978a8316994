/*
 * FNV-1a hashing of a byte sequence: start at the offset basis and, for each byte, xor it in, then
 * multiply by the prime. Both sizes return little-endian bytes.
 */
using System.Collections.Generic;
using System.Numerics;

namespace LorroMex.Core
{
	public static class FnvHash
	{
		private const uint OffsetBasis32 = 2166136261;
		private const uint Prime32 = 16777619;
		private static readonly BigInteger OffsetBasis128 = BigInteger.Parse("144066263297769815596495629667062367629");
		private static readonly BigInteger Prime128 = BigInteger.Parse("309485009821345068724781371");
		private static readonly BigInteger Mask128 = (BigInteger.One << 128) - 1;

		public static byte[] Compute32(this IEnumerable<byte> data)
		{
			var hash = OffsetBasis32;
			foreach (var b in data)
			{
				hash ^= b;
				// In an unchecked context the uint product wraps modulo 2^32, which keeps the hash
				// at 32 bits.
				hash *= Prime32;
			}
			return EndianAwareBitConverter.GetBytes((int)hash, Endianness.Little);
		}

		public static byte[] Compute128(IEnumerable<byte> data)
		{
			var hash = OffsetBasis128;
			foreach (var b in data)
			{
				hash ^= b;
				hash = (hash * Prime128) & Mask128;
			}
			var bytes = new byte[16];
			var raw = hash.ToByteArray();
			// ToByteArray is little-endian and may add a 17th sign byte or come out shorter than
			// 16 bytes. Copying at most 16 drops that sign byte, and short results stay
			// zero-padded at the high end.
			System.Array.Copy(raw, bytes, System.Math.Min(raw.Length, 16));
			return bytes;
		}
	}
}
