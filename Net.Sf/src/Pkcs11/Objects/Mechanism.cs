/*
 * Builds a new CK_MECHANISM on each read with a null parameter pointer and length 0, so it owns no
 * native memory.
 */
using System;
using Net.Sf.Pkcs11.Wrapper;

namespace Net.Sf.Pkcs11.Objects
{
  /// <summary>
  /// A mechanism without parameters.
  /// </summary>
  public class Mechanism
  {
    public Mechanism(CKM ckm)
    {
      Ckm = ckm;
    }

    public CKM Ckm { get; private set; }

    internal CK_MECHANISM CK_MECHANISM
    {
      get { return new CK_MECHANISM { mechanism = (ulong)Ckm, pParameter = IntPtr.Zero, ulParameterLen = 0 }; }
    }
  }
}
