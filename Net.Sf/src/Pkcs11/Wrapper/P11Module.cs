/*
 * The calls into the token's PKCS#11 library: the standard C_* functions and the maker's SOLRODOR_*
 * extensions. Each method turns a CK_RV other than CKR_OK into a TokenException. CK_ULONG values are
 * marshalled as ulong (the C unsigned long of 64-bit Linux); buffers that the library allocates are
 * copied and given back through SOLRODOR_FreeBuffer.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security;
using System.Text;

namespace Net.Sf.Pkcs11.Wrapper
{
    /// <summary>
    /// Holds no state of its own: each method is a thin call into the library, and session, object
    /// and key handles cross the boundary as ulong but come back to callers cast to uint, keeping
    /// the low 32 bits. Under PKCS#11, Initialize must run before any other call here.
    /// </summary>
    public class P11Module
    {
        /// <summary>
        /// Resolved by the runtime's native-library probing, which adds the platform's prefix and
        /// suffix where needed.
        /// </summary>
        private const string Lib = "solrodor-pkcs11";
        /// <summary>
        /// Session flags for C_OpenSession; PKCS#11 requires CKF_SERIAL_SESSION on every open, and
        /// CKF_RW_SESSION is added only for read-write sessions.
        /// </summary>
        private const ulong CKF_RW_SESSION = 0x2;
        private const ulong CKF_SERIAL_SESSION = 0x4;
        /// <summary>
        /// CK_ULONG ~0, which C_GetAttributeValue writes into ulValueLen for an attribute that is
        /// sensitive or not present on the object.
        /// </summary>
        private const ulong CK_UNAVAILABLE_INFORMATION = ulong.MaxValue;
        /// <summary>
        /// Byte count of a token profile; SolrodorInitTokenProfile builds exactly this many bytes
        /// and SolrodorGetProfile reads indexes 0 to 16.
        /// </summary>
        private const int ProfileSize = 17;

        /// <summary>
        /// Shape of a length-query call used by Output: a null buffer asks for the size, a real one
        /// receives the data, and length is updated either way.
        /// </summary>
        private delegate ulong Fill(byte[] buffer, ref ulong length);

        #region Native functions

        /// <summary>
        /// byte[] arrays are blittable and passed pinned, so output buffers such as pSignature get
        /// the library's writes directly; byte parameters stand for CK_BBOOL.
        /// </summary>
        [DllImport(Lib)] private static extern ulong C_Initialize(IntPtr pInitArgs);
        [DllImport(Lib)] private static extern ulong C_GetSlotList(byte tokenPresent, ulong[] pSlotList, ref ulong pulCount);
        [DllImport(Lib)] private static extern ulong C_GetTokenInfo(ulong slotId, out CK_TOKEN_INFO pInfo);
        [DllImport(Lib)] private static extern ulong C_GetMechanismList(ulong slotId, ulong[] pMechanismList, ref ulong pulCount);
        [DllImport(Lib)] private static extern ulong C_GetMechanismInfo(ulong slotId, ulong type, out CK_MECHANISM_INFO pInfo);
        [DllImport(Lib)] private static extern ulong C_InitToken(ulong slotId, byte[] pPin, ulong ulPinLen, byte[] pLabel);
        [DllImport(Lib)] private static extern ulong C_OpenSession(ulong slotId, ulong flags, IntPtr pApplication, IntPtr notify, out ulong phSession);
        [DllImport(Lib)] private static extern ulong C_CloseSession(ulong hSession);
        /// <summary>
        /// pInfo is read as four CK_ULONG words, the layout of CK_SESSION_INFO: slotID, state,
        /// flags, ulDeviceError.
        /// </summary>
        [DllImport(Lib)] private static extern ulong C_GetSessionInfo(ulong hSession, [Out] ulong[] pInfo);
        [DllImport(Lib)] private static extern ulong C_Login(ulong hSession, ulong userType, byte[] pPin, ulong ulPinLen);
        [DllImport(Lib)] private static extern ulong C_Logout(ulong hSession);
        [DllImport(Lib)] private static extern ulong C_InitPIN(ulong hSession, byte[] pPin, ulong ulPinLen);
        [DllImport(Lib)] private static extern ulong C_SetPIN(ulong hSession, byte[] pOldPin, ulong ulOldLen, byte[] pNewPin, ulong ulNewLen);
        [DllImport(Lib)] private static extern ulong C_CreateObject(ulong hSession, CK_ATTRIBUTE[] pTemplate, ulong ulCount, out ulong phObject);
        [DllImport(Lib)] private static extern ulong C_DestroyObject(ulong hSession, ulong hObject);
        /// <summary>
        /// [In, Out] copies the library's writes to each ulValueLen back into the managed template.
        /// </summary>
        [DllImport(Lib)] private static extern ulong C_GetAttributeValue(ulong hSession, ulong hObject, [In, Out] CK_ATTRIBUTE[] pTemplate, ulong ulCount);
        [DllImport(Lib)] private static extern ulong C_SetAttributeValue(ulong hSession, ulong hObject, CK_ATTRIBUTE[] pTemplate, ulong ulCount);
        [DllImport(Lib)] private static extern ulong C_FindObjectsInit(ulong hSession, CK_ATTRIBUTE[] pTemplate, ulong ulCount);
        [DllImport(Lib)] private static extern ulong C_FindObjects(ulong hSession, [Out] ulong[] phObject, ulong ulMaxObjectCount, out ulong pulObjectCount);
        [DllImport(Lib)] private static extern ulong C_FindObjectsFinal(ulong hSession);
        [DllImport(Lib)] private static extern ulong C_SignInit(ulong hSession, ref CK_MECHANISM pMechanism, ulong hKey);
        [DllImport(Lib)] private static extern ulong C_Sign(ulong hSession, byte[] pData, ulong ulDataLen, byte[] pSignature, ref ulong pulSignatureLen);
        [DllImport(Lib)] private static extern ulong C_DigestInit(ulong hSession, ref CK_MECHANISM pMechanism);
        [DllImport(Lib)] private static extern ulong C_Digest(ulong hSession, byte[] pData, ulong ulDataLen, byte[] pDigest, ref ulong pulDigestLen);
        [DllImport(Lib)] private static extern ulong C_EncryptInit(ulong hSession, ref CK_MECHANISM pMechanism, ulong hKey);
        [DllImport(Lib)] private static extern ulong C_Encrypt(ulong hSession, byte[] pData, ulong ulDataLen, byte[] pEncrypted, ref ulong pulEncryptedLen);
        [DllImport(Lib)] private static extern ulong C_DecryptInit(ulong hSession, ref CK_MECHANISM pMechanism, ulong hKey);
        [DllImport(Lib)] private static extern ulong C_Decrypt(ulong hSession, byte[] pEncrypted, ulong ulEncryptedLen, byte[] pData, ref ulong pulDataLen);
        [DllImport(Lib)] private static extern ulong C_GenerateKey(ulong hSession, ref CK_MECHANISM pMechanism, CK_ATTRIBUTE[] pTemplate, ulong ulCount, out ulong phKey);
        [DllImport(Lib)] private static extern ulong C_GenerateKeyPair(ulong hSession, ref CK_MECHANISM pMechanism,
            CK_ATTRIBUTE[] pPublicKeyTemplate, ulong ulPublicKeyAttributeCount,
            CK_ATTRIBUTE[] pPrivateKeyTemplate, ulong ulPrivateKeyAttributeCount, out ulong phPublicKey, out ulong phPrivateKey);

        /// <summary>
        /// Releases a buffer the library handed out through an out IntPtr; only Take calls it.
        /// </summary>
        [DllImport(Lib)] private static extern void SOLRODOR_FreeBuffer(IntPtr p);
        [DllImport(Lib)] private static extern ulong SOLRODOR_InitToken(ulong slotId, byte[] soPin, ulong len, byte[] label, byte soTries, byte userTries);
        /// <summary>
        /// profile points at the 17-byte array built by SolrodorInitTokenProfile.
        /// </summary>
        [DllImport(Lib)] private static extern ulong SOLRODOR_InitTokenProfile(ulong slotId, byte[] soPin, ulong len, byte[] label, byte soTries, byte userTries, byte[] profile);
        [DllImport(Lib)] private static extern ulong SOLRODOR_GetProfile(ulong slotId, [Out] byte[] profile);
        [DllImport(Lib)] private static extern ulong SOLRODOR_CspFormat(ulong slotId, byte[] pin, ulong len);
        [DllImport(Lib)] private static extern ulong SOLRODOR_GetCryptoProInfo(ulong slotId, out IntPtr info, out ulong len);
        [DllImport(Lib)] private static extern ulong SOLRODOR_GetCryptoProCertificate(ulong slotId, byte[] name, ulong nameLen, out IntPtr cert, out ulong certLen);
        [DllImport(Lib)] private static extern ulong SOLRODOR_CheckSm(ulong slotId, out ulong result);
        [DllImport(Lib)] private static extern ulong SOLRODOR_Enroll(ulong hSession);
        [DllImport(Lib)] private static extern ulong SOLRODOR_GetHistory(ulong hSession, out IntPtr hist, out ulong len);
        [DllImport(Lib)] private static extern ulong SOLRODOR_LoadP12(ulong hSession, byte[] p12, ulong len, string password);
        [DllImport(Lib)] private static extern ulong SOLRODOR_CreateCSR(ulong hSession, ulong hPub, string[] dn, ulong dnCount, ulong hPriv,
            string[] attrs, ulong attrCount, string[] exts, ulong extCount, out IntPtr csr, out ulong csrLen);
        [DllImport(Lib)] private static extern ulong SOLRODOR_Pkcs7Sign(ulong hSession, byte[] data, ulong len, ulong hCert, ulong flags, out IntPtr sig, out ulong sigLen);
        [DllImport(Lib)] private static extern ulong SOLRODOR_Pkcs7SignFast(ulong hSession, ulong hCert, ulong flags, CK_ATTRIBUTE[] fastSignInfo, ulong count);
        /// <summary>
        /// crls holds unmanaged copies made by SolrodorPkcs7VerifyEx, with their sizes given
        /// separately in crlLens.
        /// </summary>
        [DllImport(Lib)] private static extern ulong SOLRODOR_Pkcs7VerifyEx(ulong hSession, byte[] p7, ulong len, byte[] data, ulong dataLen,
            IntPtr[] crls, ulong[] crlLens, ulong crlCount, byte offline);

        #endregion

        public void Initialize()
        {
            // A null pInitArgs passes no threading or locking arguments; a repeated call returns
            // CKR_CRYPTOKI_ALREADY_INITIALIZED, which CKR does not name, so the exception carries
            // the bare number.
            Check(C_Initialize(IntPtr.Zero));
        }

        public uint[] GetSlotList(bool tokenPresent)
        {
            ulong count = 0;
            // The first call with a null list only asks for the count; tokenPresent goes over as
            // CK_BBOOL 1 or 0.
            Check(C_GetSlotList((byte)(tokenPresent ? 1 : 0), null, ref count));
            var slots = new ulong[count];
            // If the count grew since the first call, the library returns CKR_BUFFER_TOO_SMALL and
            // Check throws.
            Check(C_GetSlotList((byte)(tokenPresent ? 1 : 0), slots, ref count));
            // The second call may report fewer slots, so only the first count entries are kept;
            // with 3 then 2, two ids come back.
            return slots.Take((int)count).Select(s => (uint)s).ToArray();
        }

        public CK_TOKEN_INFO GetTokenInfo(uint slotId)
        {
            CK_TOKEN_INFO info;
            Check(C_GetTokenInfo(slotId, out info));
            return info;
        }

        public CKM[] GetMechanismList(uint slotId)
        {
            ulong count = 0;
            Check(C_GetMechanismList(slotId, null, ref count));
            var list = new ulong[count];
            Check(C_GetMechanismList(slotId, list, ref count));
            // Same count-then-fill pattern as GetSlotList; codes with no CKM member still come
            // back as unnamed CKM values.
            return list.Take((int)count).Select(m => (CKM)m).ToArray();
        }

        public CK_MECHANISM_INFO GetMechanismInfo(uint slotId, CKM mechanism)
        {
            CK_MECHANISM_INFO info;
            Check(C_GetMechanismInfo(slotId, (ulong)mechanism, out info));
            return info;
        }

        public void InitToken(uint slotId, SecureString soPin, string label)
        {
            var pin = soPin.GetBytesAnsi();
            // Label turns the text into PKCS#11's 32-byte blank-padded, unterminated label field.
            Check(C_InitToken(slotId, pin, (ulong)pin.Length, Label(label)));
        }

        public uint OpenSession(uint slotId, uint application, bool readOnly)
        {
            ulong hSession;
            // readOnly false gives 0x4 | 0x2 = 0x6, true gives 0x4.
            var flags = CKF_SERIAL_SESSION | (readOnly ? 0 : CKF_RW_SESSION);
            // application becomes the opaque pApplication pointer and notify is null, so the
            // library makes no callbacks.
            Check(C_OpenSession(slotId, flags, new IntPtr(application), IntPtr.Zero, out hSession));
            return (uint)hSession;
        }

        public void CloseSession(uint hSession)
        {
            Check(C_CloseSession(hSession));
        }

        /// Returns the session's state (CKS).
        public uint GetSessionState(uint hSession)
        {
            var info = new ulong[4];
            Check(C_GetSessionInfo(hSession, info));
            // Index 1 is the state word; the other three are dropped.
            return (uint)info[1];
        }

        public void Login(uint hSession, UserType userType, SecureString pin)
        {
            var bytes = pin.GetBytesAnsi();
            Check(C_Login(hSession, (ulong)userType, bytes, (ulong)bytes.Length));
        }

        public void Logout(uint hSession)
        {
            Check(C_Logout(hSession));
        }

        public void InitPIN(uint hSession, SecureString pin)
        {
            var bytes = pin.GetBytesAnsi();
            Check(C_InitPIN(hSession, bytes, (ulong)bytes.Length));
        }

        public void SetPIN(uint hSession, SecureString oldPin, SecureString newPin)
        {
            var oldBytes = oldPin.GetBytesAnsi();
            var newBytes = newPin.GetBytesAnsi();
            Check(C_SetPIN(hSession, oldBytes, (ulong)oldBytes.Length, newBytes, (ulong)newBytes.Length));
        }

        public uint CreateObject(uint hSession, CK_ATTRIBUTE[] template)
        {
            ulong hObj;
            // pValue pointers in template must point to memory the caller keeps alive for the
            // call; the count passed is the whole array length.
            Check(C_CreateObject(hSession, template, (ulong)template.Length, out hObj));
            return (uint)hObj;
        }

        public void DestroyObject(uint hSession, uint hObj)
        {
            Check(C_DestroyObject(hSession, hObj));
        }

        /// Reads the values of the given attributes; null where the object has none or keeps it secret.
        public byte[][] GetAttributeValue(uint hSession, uint hObj, CKA[] types)
        {
            // Each entry starts with pValue zero and length zero, so the first call only reports
            // each value's length.
            var template = types.Select(t => new CK_ATTRIBUTE { type = (ulong)t }).ToArray();
            // Sensitive and unknown attributes don't fail the read: their entries come back with
            // ulValueLen set to CK_UNAVAILABLE_INFORMATION.
            CheckRead(C_GetAttributeValue(hSession, hObj, template, (ulong)template.Length));
            try
            {
                // Buffers go only to entries with a known length, one byte larger than it, so an
                // empty value still gets a non-empty allocation.
                foreach (var i in Enumerable.Range(0, template.Length).Where(i => template[i].ulValueLen != CK_UNAVAILABLE_INFORMATION))
                    template[i].pValue = Marshal.AllocHGlobal((int)template[i].ulValueLen + 1);
                // The second call writes into those buffers and sets each ulValueLen to the bytes
                // written; entries left without a buffer only get their length again.
                CheckRead(C_GetAttributeValue(hSession, hObj, template, (ulong)template.Length));
                return template.Select(a =>
                {
                    // For LABEL and a sensitive VALUE, the first call gives 7 and
                    // CK_UNAVAILABLE_INFORMATION; only LABEL gets an 8-byte buffer, and the result
                    // is 7 bytes and null.
                    if (a.pValue == IntPtr.Zero || a.ulValueLen == CK_UNAVAILABLE_INFORMATION)
                        return null;
                    var value = new byte[a.ulValueLen];
                    Marshal.Copy(a.pValue, value, 0, value.Length);
                    return value;
                }).ToArray();
            }
            finally
            {
                // Runs even when the second call throws, freeing every buffer set above; the
                // entries are structs in the array, so the pointers read here are the ones stored
                // into template.
                foreach (var a in template.Where(a => a.pValue != IntPtr.Zero))
                    Marshal.FreeHGlobal(a.pValue);
            }
        }

        public void SetAttributeValue(uint hSession, uint hObj, CK_ATTRIBUTE[] template)
        {
            // The caller owns the memory behind each pValue and keeps it valid through the call.
            Check(C_SetAttributeValue(hSession, hObj, template, (ulong)template.Length));
        }

        public void FindObjectsInit(uint hSession, CK_ATTRIBUTE[] template)
        {
            // Starts a search that FindObjects continues and FindObjectsFinal ends; PKCS#11 allows
            // one active search per session.
            Check(C_FindObjectsInit(hSession, template, (ulong)template.Length));
        }

        public uint[] FindObjects(uint hSession, int maxCount)
        {
            // maxCount sizes the buffer and caps the batch; a batch of 0 handles means the search
            // is exhausted.
            var found = new ulong[maxCount];
            ulong count;
            Check(C_FindObjects(hSession, found, (ulong)maxCount, out count));
            // With maxCount 10 and 3 matches left, count is 3 and three handles are returned.
            return found.Take((int)count).Select(h => (uint)h).ToArray();
        }

        public void FindObjectsFinal(uint hSession)
        {
            Check(C_FindObjectsFinal(hSession));
        }

        public void SignInit(uint hSession, CK_MECHANISM mechanism, uint hKey)
        {
            // mechanism is passed by ref as this frame's copy; any pParameter it carries must stay
            // valid until the call returns.
            Check(C_SignInit(hSession, ref mechanism, hKey));
        }

        public byte[] Sign(uint hSession, byte[] data)
        {
            // Output's first call with a null buffer only asks for the size, which PKCS#11 allows
            // without ending the operation; the second call completes it.
            return Output((byte[] b, ref ulong l) => C_Sign(hSession, data, (ulong)data.Length, b, ref l));
        }

        public void DigestInit(uint hSession, CK_MECHANISM mechanism)
        {
            Check(C_DigestInit(hSession, ref mechanism));
        }

        public byte[] Digest(uint hSession, byte[] data)
        {
            return Output((byte[] b, ref ulong l) => C_Digest(hSession, data, (ulong)data.Length, b, ref l));
        }

        public void EncryptInit(uint hSession, CK_MECHANISM mechanism, uint hKey)
        {
            Check(C_EncryptInit(hSession, ref mechanism, hKey));
        }

        public byte[] Encrypt(uint hSession, byte[] data)
        {
            return Output((byte[] b, ref ulong l) => C_Encrypt(hSession, data, (ulong)data.Length, b, ref l));
        }

        public void DecryptInit(uint hSession, CK_MECHANISM mechanism, uint hKey)
        {
            Check(C_DecryptInit(hSession, ref mechanism, hKey));
        }

        public byte[] Decrypt(uint hSession, byte[] encrypted)
        {
            // The first length reported for decryption can be an upper bound; Output trims to the
            // length the second call reports.
            return Output((byte[] b, ref ulong l) => C_Decrypt(hSession, encrypted, (ulong)encrypted.Length, b, ref l));
        }

        public uint GenerateKey(uint hSession, CK_MECHANISM mechanism, CK_ATTRIBUTE[] template)
        {
            ulong hKey;
            Check(C_GenerateKey(hSession, ref mechanism, template, (ulong)template.Length, out hKey));
            return (uint)hKey;
        }

        /// Returns the handles of the public and the private key.
        public uint[] GenerateKeyPair(uint hSession, CK_MECHANISM mechanism, CK_ATTRIBUTE[] publicTemplate, CK_ATTRIBUTE[] privateTemplate)
        {
            ulong hPublic, hPrivate;
            Check(C_GenerateKeyPair(hSession, ref mechanism, publicTemplate, (ulong)publicTemplate.Length,
                privateTemplate, (ulong)privateTemplate.Length, out hPublic, out hPrivate));
            return new[] { (uint)hPublic, (uint)hPrivate };
        }

        public void SolrodorInitToken(uint slotId, SecureString soPin, string label, byte soPinTryCount, byte userPinTryCount)
        {
            var pin = soPin.GetBytesAnsi();
            // Vendor initialisation with separate retry limits for the SO and user PIN, each
            // passed as one byte; the label is padded as for InitToken.
            Check(SOLRODOR_InitToken(slotId, pin, (ulong)pin.Length, Label(label), soPinTryCount, userPinTryCount));
        }

        public void SolrodorInitTokenProfile(uint slotId, SecureString soPin, string label, byte soPinTryCount,
                                             byte userPinTryCount, Profile profile)
        {
            var pin = soPin.GetBytesAnsi();
            // Byte order of the profile: SolrodorGetProfile reads the same positions, so changing
            // one side means changing the other; for example SoPinRc is byte 3 and UserPinRc byte
            // 4.
            var bytes = new[]
            {
                profile.VersionMajor, profile.VersionMinor, profile.Id, profile.SoPinRc, profile.UserPinRc,
                profile.DataFileSize, profile.DataFileCount, profile.CertFileSize, profile.CertFileCount,
                profile.PubFileSize, profile.PubFileCount, profile.PrFileSize, profile.PrFileCount,
                profile.SkFileSize, profile.SkFileCount, profile.Sm, profile.Conf
            };
            Check(SOLRODOR_InitTokenProfile(slotId, pin, (ulong)pin.Length, Label(label), soPinTryCount, userPinTryCount, bytes));
        }

        public Profile SolrodorGetProfile(uint slotId)
        {
            // Sized to ProfileSize, the same 17 positions SolrodorInitTokenProfile writes.
            var b = new byte[ProfileSize];
            Check(SOLRODOR_GetProfile(slotId, b));
            var profile = new Profile
            {
                Id = b[2], DataFileSize = b[5], DataFileCount = b[6], CertFileSize = b[7], CertFileCount = b[8],
                PubFileCount = b[10], PrFileCount = b[12], SkFileCount = b[14], Sm = b[15], Conf = b[16]
            };
            // Bytes 3, 4, 9, 11, 13, 0 and 1, the positions SolrodorInitTokenProfile fills from
            // SoPinRc, UserPinRc, PubFileSize, PrFileSize, SkFileSize, VersionMajor and
            // VersionMinor, go to LoadFromToken, whose result is returned.
            return profile.LoadFromToken(b[3], b[4], b[9], b[11], b[13], b[0], b[1]);
        }

        public void SolrodorCspFormat(uint slotId, SecureString pin)
        {
            var bytes = pin.GetBytesAnsi();
            Check(SOLRODOR_CspFormat(slotId, bytes, (ulong)bytes.Length));
        }

        /// The CryptoPro containers as a TLV list, or null when there is none.
        public byte[] SolrodorGetCryptoProInfo(uint slotId)
        {
            IntPtr info;
            ulong len;
            Check(SOLRODOR_GetCryptoProInfo(slotId, out info, out len));
            // Take copies and frees the library's buffer; a null pointer gives the null result.
            return Take(info, len);
        }

        public byte[] SolrodorGetCryptoProCertificate(uint slotId, byte[] containerName)
        {
            IntPtr cert;
            ulong len;
            Check(SOLRODOR_GetCryptoProCertificate(slotId, containerName, (ulong)containerName.Length, out cert, out len));
            return Take(cert, len);
        }

        public uint SolrodorCheckSm(uint slotId)
        {
            ulong result;
            Check(SOLRODOR_CheckSm(slotId, out result));
            return (uint)result;
        }

        public void SolrodorEnroll(uint hSession)
        {
            Check(SOLRODOR_Enroll(hSession));
        }

        public byte[] GetHistory(uint hSession)
        {
            IntPtr hist;
            ulong len;
            Check(SOLRODOR_GetHistory(hSession, out hist, out len));
            // A missing history becomes an empty array, so callers can enumerate it.
            return Take(hist, len) ?? new byte[0];
        }

        public void LoadP12Certificate(uint hSession, byte[] p12, string password)
        {
            Check(SOLRODOR_LoadP12(hSession, p12, (ulong)p12.Length, password));
        }

        public byte[] SolrodorCreateCsr(uint hSession, uint hPublicKey, string[] dn, uint hPrivateKey, string[] attributes, string[] extensions)
        {
            IntPtr csr;
            ulong len;
            Check(SOLRODOR_CreateCSR(hSession, hPublicKey, dn, (ulong)dn.Length, hPrivateKey, attributes, (ulong)attributes.Length,
                extensions, (ulong)extensions.Length, out csr, out len));
            // Take frees the library's CSR buffer after copying; with no buffer the result is
            // null.
            return Take(csr, len);
        }

        public byte[] SolrodorPkcs7Sign(uint hSession, byte[] data, uint hCertificate, uint flags)
        {
            IntPtr sig;
            ulong len;
            Check(SOLRODOR_Pkcs7Sign(hSession, data, (ulong)data.Length, hCertificate, flags, out sig, out len));
            // The signature is copied out and the library's buffer freed by Take.
            return Take(sig, len);
        }

        public void SolrodorPkcs7SignFast(uint hSession, uint hCertificate, uint flags, CK_ATTRIBUTE[] fastSignInfo)
        {
            Check(SOLRODOR_Pkcs7SignFast(hSession, hCertificate, flags, fastSignInfo, (ulong)fastSignInfo.Length));
        }

        public void SolrodorPkcs7VerifyEx(uint hSession, byte[] pkcs7Data, byte[] data, byte[][] crls, uint[] crlLengths, bool offline)
        {
            // A null CRL list becomes empty, giving no pointers and a count of 0.
            crls = crls ?? new byte[0][];
            // Each CRL gets its own unmanaged buffer of its array length.
            var pointers = crls.Select(c => Marshal.AllocHGlobal(c.Length)).ToArray();
            try
            {
                for (var i = 0; i < crls.Length; i++)
                    Marshal.Copy(crls[i], 0, pointers[i], crls[i].Length);
                // The lengths passed are crlLengths widened to ulong, not the CRL array sizes;
                // null becomes an empty array.
                var lengths = (crlLengths ?? new uint[0]).Select(l => (ulong)l).ToArray();
                // A null data goes over as a null pointer with length 0; offline becomes CK_BBOOL
                // 1 or 0.
                Check(SOLRODOR_Pkcs7VerifyEx(hSession, pkcs7Data, (ulong)pkcs7Data.Length, data, data == null ? 0 : (ulong)data.Length,
                    pointers, lengths, (ulong)crls.Length, (byte)(offline ? 1 : 0)));
            }
            finally
            {
                // Frees every CRL copy whether the verification passed or Check threw.
                foreach (var p in pointers)
                    Marshal.FreeHGlobal(p);
            }
        }

        #region Private Methods

        private static void Check(ulong rv)
        {
            // Any non-zero code throws, named in CKR or not; the cast keeps the low 32 bits.
            if (rv != (ulong)CKR.OK)
                throw new TokenException((CKR)rv);
        }

        /// C_GetAttributeValue still fills the other attributes when one is sensitive or unknown.
        private static void CheckRead(ulong rv)
        {
            // Only these two codes are let through; CKR_OK and every other code go to Check as
            // usual.
            if (rv != (ulong)CKR.ATTRIBUTE_SENSITIVE && rv != (ulong)CKR.ATTRIBUTE_TYPE_INVALID)
                Check(rv);
        }

        /// Asks for the output's length first, then for the output.
        private static byte[] Output(Fill fill)
        {
            // length 0 with a null buffer makes the call a size query.
            ulong length = 0;
            Check(fill(null, ref length));
            var buffer = new byte[length];
            Check(fill(buffer, ref length));
            // The real length can be below the first estimate: 256 reported then 11 written gives
            // an 11-byte result; equal lengths leave the array unchanged.
            Array.Resize(ref buffer, (int)length);
            return buffer;
        }

        /// Copies a buffer that the library allocated and gives it back.
        private static byte[] Take(IntPtr buffer, ulong length)
        {
            // A null pointer means the library returned nothing, so nothing is freed.
            if (buffer == IntPtr.Zero)
                return null;
            try
            {
                var bytes = new byte[length];
                Marshal.Copy(buffer, bytes, 0, bytes.Length);
                return bytes;
            }
            finally
            {
                // Frees the buffer even when the copy throws; a zero length still frees it and
                // returns an empty array.
                SOLRODOR_FreeBuffer(buffer);
            }
        }

        /// A token label: 32 bytes, padded with blanks.
        private static byte[] Label(string label)
        {
            // Starts as 32 blanks: "example" fills 7 bytes and leaves 25 blanks; null gives all
            // blanks.
            var bytes = Enumerable.Repeat((byte)' ', 32).ToArray();
            var text = Encoding.UTF8.GetBytes(label ?? string.Empty);
            // Text over 32 UTF-8 bytes is cut at byte 32, even inside a multi-byte character.
            Array.Copy(text, bytes, Math.Min(text.Length, bytes.Length));
            return bytes;
        }

        #endregion
    }
}
