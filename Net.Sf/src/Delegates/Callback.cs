/*
 * The callbacks through which the token library asks for each document of a fast PKCS#7 signature
 * and hands back each signature.
 */
using System;
using System.Runtime.InteropServices;

namespace Net.Sf.Delegates.Callback
{
    /// <summary>
    /// Hands document <paramref name="index"/> to the library; a null data pointer ends the list.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate ulong CK_SOLRODOR_PKCS7_FAST_SIGN_INIT_CB(IntPtr pParameter, ulong index, out IntPtr pData, out ulong dataLen);

    /// <summary>
    /// Takes the signature of document <paramref name="index"/> back from the library.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate ulong CK_SOLRODOR_PKCS7_FAST_SIGN_FINISH_CB(IntPtr pParameter, ulong index, IntPtr pSignature, ulong signatureLen);
}
