/*
 * Computes the Blowfish start tables from pi when the type loads, then keys them in place inside a
 * native object whose two table pointers are read by offset. Initialize must run before
 * EncipherBlock or DecipherBlock: it XORs the cycled key into the P-array, copies the S-boxes,
 * then overwrites every entry by enciphering a running block with the tables it is rewriting.
 */
using System;
using System.Numerics;
using System.Runtime.InteropServices;

// The native class that CCLRBlowFish.m_pBlowFish points to: ConstructBlowFish stores the P-array
// pointer at offset 0 and the S-box pointer at offset IntPtr.Size.
[StructLayout(LayoutKind.Sequential)]
internal unsafe struct CBlowFish
{
	private uint* PArray;
	private uint* SBoxes;
}

internal partial class Module1
{
	// The standard initial P-array (18 words) followed by the four S-boxes (4 x 256 words): the
	// fractional part of pi in hexadecimal, 32 bits to a word.
	private static readonly uint[] PiWords = GetPiWords(18 + 1024);

	private static uint[] GetPiWords(int count)
	{
		// The 64 guard bits beyond the words that are kept absorb the truncation from every
		// integer division in the series.
		int bits = count * 32 + 64;
		BigInteger one = BigInteger.One << bits;
		// This is pi times one, minus 3 times one, which leaves only the fraction scaled by
		// 2^bits.
		BigInteger fraction = 16 * ArcTanInverse(5, one) - 4 * ArcTanInverse(239, one) - 3 * one;
		uint[] words = new uint[count];
		for (int i = 0; i < count; i++)
		{
			words[i] = (uint)((fraction >> (bits - 32 * (i + 1))) & uint.MaxValue);
		}
		return words;
	}

	// arctan(1 / x) times one, by its series; pi = 16 arctan(1/5) - 4 arctan(1/239).
	private static BigInteger ArcTanInverse(int x, BigInteger one)
	{
		BigInteger term = one / x;
		BigInteger sum = term;
		for (int n = 3; !term.IsZero; n += 2)
		{
			term /= x * x;
			// The term holds one / x^n. Signs alternate: for n = 3, n % 4 is 3, so the term is
			// subtracted; for n = 5 it is added. The loop stops once the term truncates to zero.
			sum += (n % 4 == 1) ? term / n : -(term / n);
		}
		return sum;
	}

	private unsafe static uint* GetPArray(CBlowFish* pThis)
	{
		return (uint*)*(IntPtr*)pThis;
	}

	private unsafe static uint* GetSBoxes(CBlowFish* pThis)
	{
		return (uint*)*(IntPtr*)((IntPtr)pThis + IntPtr.Size);
	}

	internal unsafe static void Initialize(CBlowFish* pThis, sbyte* key, int keyBytes)
	{
		uint* pArray = GetPArray(pThis);
		uint* sBoxes = GetSBoxes(pThis);
		int keyIndex = 0;
		for (int i = 0; i < 18; i++)
		{
			uint data = 0u;
			for (int k = 0; k < 4; k++)
			{
				// The byte cast keeps a negative sbyte such as 0x80 from sign-extending into the
				// upper 24 bits.
				data = (data << 8) | (byte)key[keyIndex];
				// The key cycles: with key bytes 1, 2, 3 the first word is 0x01020301 and the
				// second is 0x02030102. A keyBytes of zero throws DivideByZeroException here.
				keyIndex = (keyIndex + 1) % keyBytes;
			}
			pArray[i] = PiWords[i] ^ data;
		}
		for (int i = 0; i < 1024; i++)
		{
			sBoxes[i] = PiWords[18 + i];
		}
		uint datal = 0u;
		uint datar = 0u;
		// The running block carries over from call to call, and each call already uses the entries
		// replaced before it. This order, and doing P before S, fix the result.
		for (int i = 0; i < 18; i += 2)
		{
			EncipherBlock(pThis, &datal, &datar);
			pArray[i] = datal;
			pArray[i + 1] = datar;
		}
		for (int i = 0; i < 1024; i += 2)
		{
			EncipherBlock(pThis, &datal, &datar);
			sBoxes[i] = datal;
			sBoxes[i + 1] = datar;
		}
	}

	private unsafe static uint Round(uint* sBoxes, uint x)
	{
		// The four S-boxes sit back to back at offsets 0, 256, 512 and 768. Each is indexed by one
		// byte of x, high byte first, and the uint sums wrap modulo 2^32.
		return ((sBoxes[x >> 24] + sBoxes[256u + ((x >> 16) & 0xFFu)]) ^ sBoxes[512u + ((x >> 8) & 0xFFu)]) + sBoxes[768u + (x & 0xFFu)];
	}

	internal unsafe static void EncipherBlock(CBlowFish* pThis, uint* xl, uint* xr)
	{
		uint* pArray = GetPArray(pThis);
		uint* sBoxes = GetSBoxes(pThis);
		uint left = *xl;
		uint right = *xr;
		// Each pass does two rounds without swapping halves; the final swap is folded into which
		// half each output word takes.
		for (int i = 0; i < 16; i += 2)
		{
			left ^= pArray[i];
			right ^= Round(sBoxes, left);
			right ^= pArray[i + 1];
			left ^= Round(sBoxes, right);
		}
		*xl = right ^ pArray[17];
		*xr = left ^ pArray[16];
	}

	internal unsafe static void DecipherBlock(CBlowFish* pThis, uint* xl, uint* xr)
	{
		uint* pArray = GetPArray(pThis);
		uint* sBoxes = GetSBoxes(pThis);
		uint left = *xl;
		uint right = *xr;
		// Runs the same rounds with the P entries in reverse, from 17 down to 2, then undoes the
		// outer whitening with P0 and P1.
		for (int i = 17; i > 1; i -= 2)
		{
			left ^= pArray[i];
			right ^= Round(sBoxes, left);
			right ^= pArray[i - 1];
			left ^= Round(sBoxes, right);
		}
		*xl = right ^ pArray[0];
		*xr = left ^ pArray[1];
	}
}
