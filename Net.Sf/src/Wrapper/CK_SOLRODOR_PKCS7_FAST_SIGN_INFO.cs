/*
 * Lays out the fast-sign info as four pointer-sized fields: each delegate marshals as a native
 * function pointer, followed by the IntPtr parameter passed with it.
 */
using System;
using System.Runtime.InteropServices;
using Net.Sf.Delegates.Callback;

namespace Net.Sf.Wrapper
{
    /// <summary>
    /// Value of the CKA_SOLRODOR_PKCS7_FAST_SIGN_INFO attribute.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct CK_SOLRODOR_PKCS7_FAST_SIGN_INFO
    {
        public CK_SOLRODOR_PKCS7_FAST_SIGN_INIT_CB InitCb;
        public IntPtr pParameterInitCb;
        public CK_SOLRODOR_PKCS7_FAST_SIGN_FINISH_CB FinishCb;
        public IntPtr pParameterFinishCb;
    }
}
