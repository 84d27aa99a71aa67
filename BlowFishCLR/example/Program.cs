/*
 * Turns the two arguments into UTF-8 key and text, encodes the text into a buffer padded out to
 * whole blocks, decodes that buffer back, and prints the ciphertext as hex and the recovered text.
 */
using System;
using System.Text;
using BlowFishCLR;

// Encodes a text with a key, prints the ciphertext in hex, then decodes it and prints the text.
class Program {
  unsafe static int Main(string[] args) {
    if (args.Length != 2) {
      Console.WriteLine("Usage: BlowFishExample.exe KEY TEXT");
      return 1;
    }
    byte[] key = Encoding.UTF8.GetBytes(args[0]);
    byte[] text = Encoding.UTF8.GetBytes(args[1]);
    CCLRBlowFish objBlowFish = new CCLRBlowFish();
    byte[] cipher = new byte[objBlowFish.GetOutputLength((uint)text.Length)];
    byte[] plain = new byte[cipher.Length];
    fixed (byte* pKey = key, pText = text, pCipher = cipher, pPlain = plain) {
      objBlowFish.Initialize((sbyte*)pKey, key.Length);
      objBlowFish.Encode(pText, pCipher, (uint)text.Length);
      objBlowFish.Decode(pCipher, pPlain, (uint)cipher.Length);
    }
    objBlowFish.Dispose();
    Console.WriteLine(BitConverter.ToString(cipher).Replace("-", ""));
    // Only the first text.Length bytes are turned back into text, which drops the zero padding
    // that filled out the last block.
    Console.WriteLine(Encoding.UTF8.GetString(plain, 0, text.Length));
    return 0;
  }
}
