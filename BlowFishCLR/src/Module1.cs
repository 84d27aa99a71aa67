/*
 * Provides the native helpers behind CCLRBlowFish: new and delete call libc malloc and free,
 * ConstructBlowFish and DestructBlowFish manage the two arrays inside a CBlowFish, and Encode and
 * Decode walk buffers in 8-byte blocks. Each block goes to EncipherBlock or DecipherBlock as two
 * 32-bit halves. Encode zero-pads the last partial block up to the length from GetOutputLength.
 * Both work in place when the input and output pointers are equal; otherwise they copy each block
 * to the output first.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security;

internal partial class Module1
{
	[DllImport("libc", EntryPoint="free", CallingConvention=CallingConvention.Cdecl, SetLastError=true), SuppressUnmanagedCodeSecurity, MethodImpl(MethodImplOptions.Unmanaged)]
	public static extern unsafe void delete(void* pBlock);
	[DllImport("libc", EntryPoint="malloc", CallingConvention=CallingConvention.Cdecl, SetLastError=true), SuppressUnmanagedCodeSecurity, MethodImpl(MethodImplOptions.Unmanaged)]
	public static extern unsafe void* @new(uint dwSize);

	internal unsafe static CBlowFish* ConstructBlowFish(CBlowFish* pThis)
	{
		// Room for 18 32-bit words; its pointer is stored in the first pointer-sized slot of the
		// object.
		uint* pArray = (uint*)@new(18u * 4u);
		*(IntPtr*)pThis = (IntPtr)pArray;
		// 4096 bytes, enough for four tables of 256 words, stored in the second slot.
		uint* sBoxes = (uint*)@new(4u * 1024u);
		*(IntPtr*)((IntPtr)pThis + IntPtr.Size) = (IntPtr)sBoxes;
		return pThis;
	}

	/// <summary>
	/// Frees only the two arrays; the caller must release the CBlowFish block itself with delete.
	/// </summary>
	internal unsafe static void DestructBlowFish(CBlowFish* pThis)
	{
		delete((void*)*(IntPtr*)pThis);
		delete((void*)*(IntPtr*)((IntPtr)pThis + IntPtr.Size));
	}

	internal unsafe static uint GetOutputLength(CBlowFish* pThis, uint lInputLong)
	{
		uint result;
		// Rounds up to a multiple of 8: 13 gives remainder 5 and a result of 16, while 16 and 0
		// stay unchanged.
		uint remainder = lInputLong % 8u;
		if (remainder != 0u)
		{
			result = lInputLong + 8u - remainder;
		}
		else
		{
			result = lInputLong;
		}
		return result;
	}

	internal unsafe static uint Encode(CBlowFish* pThis, byte* pbyPlaintext, byte* pbyCiphertext, uint dwPlaintextSize)
	{
		int sameBuffer;
		if (pbyPlaintext == pbyCiphertext)
		{
			sameBuffer = 1;
		}
		else
		{
			sameBuffer = 0;
		}
		uint outputSize = GetOutputLength(pThis, dwPlaintextSize);
		for (uint offset = 0u; offset < outputSize; offset += 8u)
		{
			if (sameBuffer != 0)
			{
				if (offset + 7u < dwPlaintextSize)
				{
					EncipherBlock(pThis, (uint*)pbyPlaintext, (uint*)(pbyPlaintext + 4));
				}
				else
				{
					// pbyPlaintext already points at this block, so ptr lands just past the input;
					// for 13 bytes, 3 zeros are written here, so the buffer must hold outputSize
					// bytes.
					byte* ptr = pbyPlaintext + (dwPlaintextSize - offset);
					int padCount = (int)(outputSize - dwPlaintextSize);
					for (int i = 0; i < padCount; i++)
					{
						*ptr = 0;
						ptr++;
					}
					EncipherBlock(pThis, (uint*)pbyPlaintext, (uint*)(pbyPlaintext + 4));
				}
				pbyPlaintext += 8;
			}
			else
			{
				if (offset + 7u < dwPlaintextSize)
				{
					byte* source = pbyPlaintext;
					byte* target = pbyCiphertext;
					for (int i = 0; i < 8; i++)
					{
						*target = *source;
						target++;
						source++;
					}
					EncipherBlock(pThis, (uint*)pbyCiphertext, (uint*)(pbyCiphertext + 4));
				}
				else
				{
					uint remaining = dwPlaintextSize - offset;
					byte* target = pbyCiphertext;
					int copied = 0;
					for (; copied < (int)remaining; copied++)
					{
						*target = *pbyPlaintext;
						target++;
						pbyPlaintext++;
					}
					for (int padded = copied; padded < 8; padded++)
					{
						*target = 0;
						target++;
					}
					EncipherBlock(pThis, (uint*)pbyCiphertext, (uint*)(pbyCiphertext + 4));
				}
				pbyPlaintext += 8;
				pbyCiphertext += 8;
			}
		}
		return outputSize;
	}

	internal unsafe static void Decode(CBlowFish* pThis, byte* pbyCiphertext, byte* pbyPlaintext, uint dwCipherSize)
	{
		int sameBuffer;
		if (pbyCiphertext == pbyPlaintext)
		{
			sameBuffer = 1;
		}
		else
		{
			sameBuffer = 0;
		}
		// Each pass transforms a full 8 bytes, so the size is expected to be a multiple of 8, as
		// Encode returns.
		for (uint offset = 0u; offset < dwCipherSize; offset += 8u)
		{
			if (sameBuffer != 0)
			{
				DecipherBlock(pThis, (uint*)pbyCiphertext, (uint*)(pbyCiphertext + 4));
				pbyCiphertext += 8;
			}
			else
			{
				byte* source = pbyCiphertext;
				byte* target = pbyPlaintext;
				for (int i = 0; i < 8; i++)
				{
					*target = *source;
					target++;
					source++;
				}
				DecipherBlock(pThis, (uint*)pbyPlaintext, (uint*)(pbyPlaintext + 4));
				pbyCiphertext += 8;
				pbyPlaintext += 8;
			}
		}
	}
}
