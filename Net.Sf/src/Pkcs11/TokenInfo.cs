/*
 * Turns a native CK_TOKEN_INFO into two managed values: whether the initialised flag bit is set,
 * and the model text.
 */
using System.Text;
using Net.Sf.Pkcs11.Wrapper;

namespace Net.Sf.Pkcs11
{
    /// <summary>
    /// What the token tells of itself (C_GetTokenInfo).
    /// </summary>
    public class TokenInfo
    {
        private const ulong CKF_TOKEN_INITIALIZED = 0x400;

        public TokenInfo(CK_TOKEN_INFO info)
        {
            TokenInitialized = (info.flags & CKF_TOKEN_INITIALIZED) != 0;
            // The model field is padded, so trailing blanks and NULs are dropped.
            Model = Encoding.UTF8.GetString(info.model).TrimEnd(' ', '\0');
        }

        public bool TokenInitialized { get; private set; }

        public string Model { get; private set; }
    }
}
