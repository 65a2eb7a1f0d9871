/*
 * Return codes that get names; Check in P11Module turns any other non-zero code into a
 * TokenException too, shown by number.
 */
namespace Net.Sf.Pkcs11.Wrapper
{
    /// <summary>
    /// PKCS#11 return values.
    /// </summary>
    public enum CKR : uint
    {
        OK = 0x0,
        ATTRIBUTE_SENSITIVE = 0x11,
        ATTRIBUTE_TYPE_INVALID = 0x12,
        FUNCTION_NOT_SUPPORTED = 0x54,
        PIN_INCORRECT = 0xA0,
        PIN_LOCKED = 0xA4,
        SESSION_HANDLE_INVALID = 0xB3,
        SIGNATURE_INVALID = 0xC0,
        TOKEN_NOT_RECOGNIZED = 0xE1,
        SO_PIN_LOCKED = 0x80000001
    }
}
