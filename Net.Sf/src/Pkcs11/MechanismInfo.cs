using Net.Sf.Pkcs11.Wrapper;

namespace Net.Sf.Pkcs11
{
    /// <summary>
    /// What the token tells of one mechanism (C_GetMechanismInfo).
    /// </summary>
    public class MechanismInfo
    {
        public MechanismInfo(CK_MECHANISM_INFO info)
        {
            MaxKeySize = (uint)info.ulMaxKeySize;
        }

        public uint MaxKeySize { get; private set; }
    }
}
