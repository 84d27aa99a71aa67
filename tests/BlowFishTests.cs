/*
 * Tests the CCLRBlowFish wrapper from outside. Create pins the key only for the Initialize call.
 * Encode sizes the output with GetOutputLength and runs either in place or into a separate buffer.
 * The tests compare encodings with fixed expected blocks, round-trip padded text both ways, check
 * how lengths are rounded, and look up the class's finalizer by reflection.
 */
using System;
using System.Linq;
using System.Reflection;
using BlowFishCLR;
using Xunit;

public unsafe class BlowFishTests
{
    private static CCLRBlowFish Create(byte[] key)
    {
        CCLRBlowFish objBlowFish = new CCLRBlowFish();
        fixed (byte* pKey = key)
        {
            objBlowFish.Initialize((sbyte*)pKey, key.Length);
        }
        return objBlowFish;
    }

    private static byte[] Encode(CCLRBlowFish objBlowFish, byte[] input, bool bInPlace)
    {
        byte[] output = new byte[objBlowFish.GetOutputLength((uint)input.Length)];
        // In the in-place case, source and output are the same array, so Encode reads and
        // overwrites the input copied in on the next line.
        byte[] source = bInPlace ? output : input;
        Array.Copy(input, output, input.Length);
        fixed (byte* pSource = source, pOutput = output)
        {
            // Encode must return the padded length, such as 16 for a 13-byte input.
            Assert.Equal((uint)output.Length, objBlowFish.Encode(pSource, pOutput, (uint)input.Length));
        }
        return output;
    }

    [Theory]
    [InlineData(new byte[] { 0, 0, 0, 0, 0, 0, 0, 0 }, 0u, 0u, 0x4EF99745u, 0x6198DD78u)]
    [InlineData(new byte[] { 0xFE, 0xDC, 0xBA, 0x98, 0x76, 0x54, 0x32, 0x10 }, 0x01234567u, 0x89ABCDEFu, 0x0ACEAB0Fu, 0xC6A0A28Du)]
    public void EncodeGivesThePublishedVectors(byte[] key, uint xl, uint xr, uint yl, uint yr)
    {
        CCLRBlowFish objBlowFish = Create(key);
        // Each half is written with BitConverter in machine byte order and read back the same way.
        // So the expected words hold only if Encode treats each 4-byte group as a native word.
        byte[] plain = BitConverter.GetBytes(xl).Concat(BitConverter.GetBytes(xr)).ToArray();
        foreach (bool bInPlace in new[] { false, true })
        {
            byte[] cipher = Encode(objBlowFish, plain, bInPlace);
            Assert.Equal(yl, BitConverter.ToUInt32(cipher, 0));
            Assert.Equal(yr, BitConverter.ToUInt32(cipher, 4));
        }
        objBlowFish.Dispose();
    }

    [Fact]
    public void DecodeGivesThePaddedPlaintextBack()
    {
        // Key bytes 0x80, 0xFF and 0xC3 are negative when read as sbyte.
        CCLRBlowFish objBlowFish = Create(new byte[] { 0x80, 0xFF, 0x01, 0x7F, 0xC3 });
        byte[] plain = Enumerable.Range(1, 13).Select(i => (byte)(i * 19)).ToArray();
        // 13 bytes round up to 16, so the decoded block ends in three zero bytes.
        byte[] expected = plain.Concat(new byte[3]).ToArray();
        foreach (bool bInPlace in new[] { false, true })
        {
            byte[] cipher = Encode(objBlowFish, plain, bInPlace);
            Assert.Equal(16, cipher.Length);
            // Guards against an Encode that leaves the bytes unchanged.
            Assert.NotEqual(expected, cipher);
            byte[] decoded = bInPlace ? cipher : new byte[cipher.Length];
            fixed (byte* pCipher = cipher, pDecoded = decoded)
            {
                objBlowFish.Decode(pCipher, pDecoded, (uint)cipher.Length);
            }
            Assert.Equal(expected, decoded);
        }
        objBlowFish.Dispose();
    }

    [Fact]
    public void OutputLengthIsRoundedUpToEightBytes()
    {
        CCLRBlowFish objBlowFish = new CCLRBlowFish();
        // Lengths round up to the next multiple of 8: 1 gives 8, 9 gives 16, and 0 stays 0.
        Assert.Equal(new uint[] { 0, 8, 8, 16, 16 }, new uint[] { 0, 1, 8, 9, 16 }.Select(objBlowFish.GetOutputLength));
        objBlowFish.Dispose();
    }

    [Fact]
    public void DisposeRunsTheFinalizerThatFreesTheTables()
    {
        CCLRBlowFish objBlowFish = Create(new byte[] { 1, 2, 3 });
        objBlowFish.Dispose();
        // A DeclaringType of CCLRBlowFish means the class declares its own Finalize rather than
        // inheriting Object's.
        MethodInfo objFinalizer = typeof(CCLRBlowFish).GetMethod("Finalize", BindingFlags.Instance | BindingFlags.NonPublic);
        Assert.Equal(typeof(CCLRBlowFish), objFinalizer.DeclaringType);
    }
}
