/*
 * Holds one unmanaged CBlowFish block that the constructor allocates with malloc and builds with
 * Module1.ConstructBlowFish. Every public method passes that pointer to the matching Module1
 * function. The finalizer tears down the inner arrays first and then frees the block itself.
 */
using System;
using System.Reflection;

namespace BlowFishCLR {
  public class CCLRBlowFish {

    unsafe CBlowFish* m_pBlowFish;

    unsafe public CCLRBlowFish() {
      CBlowFish* pBlowFish = (CBlowFish*)Module1.@new((uint)sizeof(CBlowFish));
      m_pBlowFish = Module1.ConstructBlowFish(pBlowFish);
    }
    unsafe ~CCLRBlowFish() {
      Module1.DestructBlowFish(m_pBlowFish);
      Module1.delete(m_pBlowFish);
    }

    unsafe public void Initialize(sbyte* strkey, int ikeybytes) {
      Module1.Initialize(m_pBlowFish, strkey, ikeybytes);
    }
    unsafe public uint GetOutputLength(uint dwInputLong) {
      return Module1.GetOutputLength(m_pBlowFish, dwInputLong);
    }
    unsafe public uint Encode(byte* pbyPlaintext, byte* pbyCiphertext, uint dwPlaintextSize) {
      return Module1.Encode(m_pBlowFish, pbyPlaintext, pbyCiphertext, dwPlaintextSize);
    }
    unsafe public void Decode(byte* pbyCiphertext, byte* pbyPlaintext, uint dwCipherSize) {
      Module1.Decode(m_pBlowFish, pbyCiphertext, pbyPlaintext, dwCipherSize);
    }
    public void Dispose() {
      System.GC.SuppressFinalize(this);
      // Runs the finalizer body at once through reflection; calling SuppressFinalize first stops
      // the garbage collector from running it a second time.
      typeof(CCLRBlowFish).GetMethod("Finalize", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(this, null);
    }
  }
}
