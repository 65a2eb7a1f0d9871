/*
 * Three token model names, valued 0 to 2 in order.
 */
namespace Net.Sf.Pkcs11
{
    public enum TokenModel
    {
        Gost,
        Angara,
        Default
    }
}
