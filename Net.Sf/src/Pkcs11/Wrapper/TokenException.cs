using System;

namespace Net.Sf.Pkcs11.Wrapper
{
    /// <summary>
    /// A PKCS#11 call returned something other than CKR_OK.
    /// </summary>
    public class TokenException : Exception
    {
        public CKR ErrorCode { get; private set; }

        public TokenException(CKR errorCode)
            : base(string.Format("PKCS#11 error {0} (0x{1:X})", errorCode, (uint)errorCode))
        {
            ErrorCode = errorCode;
        }
    }
}
