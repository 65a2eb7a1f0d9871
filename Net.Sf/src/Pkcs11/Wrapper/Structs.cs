/*
 * Native PKCS#11 structures. CK_ULONG is the platform's C unsigned long, 8 bytes on 64-bit Linux, so it
 * is marshalled as ulong here; the managed API keeps uint.
 */
using System;
using System.Runtime.InteropServices;

namespace Net.Sf.Pkcs11.Wrapper
{
    /// <summary>
    /// Layout matches the C struct: type, pointer, length, 24 bytes on 64-bit; pValue memory
    /// belongs to whoever fills the template.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct CK_ATTRIBUTE
    {
        public ulong type;
        public IntPtr pValue;
        public ulong ulValueLen;
    }

    /// <summary>
    /// For mechanisms without a parameter, pParameter is zero and ulParameterLen 0.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct CK_MECHANISM
    {
        public ulong mechanism;
        public IntPtr pParameter;
        public ulong ulParameterLen;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct CK_MECHANISM_INFO
    {
        public ulong ulMinKeySize;
        public ulong ulMaxKeySize;
        public ulong flags;
    }

    /// <summary>
    /// Text fields are fixed-size arrays inline in the struct, blank-padded rather than
    /// null-terminated, which is why TokenInfo trims them.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct CK_TOKEN_INFO
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)] public byte[] label;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)] public byte[] manufacturerID;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)] public byte[] model;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)] public byte[] serialNumber;
        /// <summary>
        /// TokenInfo tests bit 0x400 of this word for CKF_TOKEN_INITIALIZED.
        /// </summary>
        public ulong flags;
        public ulong ulMaxSessionCount;
        public ulong ulSessionCount;
        public ulong ulMaxRwSessionCount;
        public ulong ulRwSessionCount;
        public ulong ulMaxPinLen;
        public ulong ulMinPinLen;
        public ulong ulTotalPublicMemory;
        public ulong ulFreePublicMemory;
        public ulong ulTotalPrivateMemory;
        public ulong ulFreePrivateMemory;
        /// <summary>
        /// Each CK_VERSION is two bytes, major then minor.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2)] public byte[] hardwareVersion;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2)] public byte[] firmwareVersion;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)] public byte[] utcTime;
    }
}
