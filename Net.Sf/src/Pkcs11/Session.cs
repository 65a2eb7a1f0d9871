/*
 * A session with the token: logins, objects, and the cryptographic operations. Objects that it creates
 * or finds come back typed, read from the token.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security;
using Net.Sf.Delegates.Callback;
using Net.Sf.Objects;
using Net.Sf.Pkcs11.Objects;
using Net.Sf.Pkcs11.Wrapper;

namespace Net.Sf.Pkcs11
{
    /// <summary>
    /// Wraps a session handle; every operation passes HSession to the process-wide P11Module, and
    /// Dispose closes the session once.
    /// </summary>
    public class Session : IDisposable
    {
        /// <summary>
        /// PKCS#11 session states that mean a logged-in user or SO; the public states 0 and 2 are
        /// not listed, so they count as unauthenticated.
        /// </summary>
        private const uint CKS_RO_USER_FUNCTIONS = 1;
        private const uint CKS_RW_USER_FUNCTIONS = 3;
        private const uint CKS_RW_SO_FUNCTIONS = 4;
        private bool disposed;

        public Session(Token token, uint hSession)
        {
            Token = token;
            HSession = hSession;
        }

        public Token Token { get; private set; }

        public uint HSession { get; private set; }

        private P11Module Module
        {
            get { return Token.Module.P11Module; }
        }

        /// A user or the SO is logged in.
        public bool IsAuthenticated
        {
            get
            {
                // Asks the library on every read rather than tracking Login and Logout here, so
                // the answer follows the token's own state.
                var state = Module.GetSessionState(HSession);
                return state == CKS_RO_USER_FUNCTIONS || state == CKS_RW_USER_FUNCTIONS || state == CKS_RW_SO_FUNCTIONS;
            }
        }

        public void Login(UserType userType, SecureString pin)
        {
            Module.Login(HSession, userType, pin);
        }

        public void Logout()
        {
            Module.Logout(HSession);
        }

        public void SetPIN(SecureString oldPin, SecureString newPin)
        {
            Module.SetPIN(HSession, oldPin, newPin);
        }

        public void InitPIN(SecureString newPin)
        {
            Module.InitPIN(HSession, newPin);
        }

        public P11Object CreateObject(P11Object template)
        {
            // GetAssignedAttributes puts each assigned value into native memory owned by the
            // template's attributes; KeepAlive holds the template until the library has used it.
            var hObj = Module.CreateObject(HSession, P11Object.GetAssignedAttributes(template));
            GC.KeepAlive(template);
            // The new object is read back from the token as a typed object; it is null when its
            // kind has no class in P11ObjectCreator.
            return new P11ObjectCreator<P11Object>(this, hObj).Create();
        }

        public P11Object StoreKey(SecretKey key)
        {
            return CreateObject(key);
        }

        public void DestroyObject(P11Object obj)
        {
            Module.DestroyObject(HSession, obj.HObj);
        }

        /// Writes back the attributes that the caller changed since the object was read or saved.
        public void SaveObjectAttributes(P11Object obj)
        {
            var changed = obj.GetChangedAttributes();
            // Nothing changed means no library call and no new baseline.
            if (changed.Length == 0)
                return;
            Module.SetAttributeValue(HSession, obj.HObj, changed);
            GC.KeepAlive(obj);
            // The baseline moves only after a successful write; if SetAttributeValue throws, the
            // changes stay pending for the next save.
            obj.Saved();
        }

        public void FindObjectsInit(P11Attribute[] attributes)
        {
            // Starts a search that FindObjects continues and FindObjectsFinal ends before another
            // search can start in this session; the template holds only the attributes given.
            Module.FindObjectsInit(HSession, attributes.Select(a => a.CK_ATTRIBUTE).ToArray());
            GC.KeepAlive(attributes);
        }

        public P11Object[] FindObjects(int maxCount)
        {
            // Each handle becomes a typed object read from the token; kinds without a class come
            // back as null entries.
            return Module.FindObjects(HSession, maxCount).Select(h => new P11ObjectCreator<P11Object>(this, h).Create()).ToArray();
        }

        public void FindObjectsFinal()
        {
            Module.FindObjectsFinal(HSession);
        }

        public void SignInit(Mechanism mechanism, PrivateKey key)
        {
            // SignInit must precede Sign, which completes the operation; the same pairing holds
            // for the digest, encrypt and decrypt calls below.
            Module.SignInit(HSession, mechanism.CK_MECHANISM, key.HObj);
        }

        public byte[] Sign(byte[] data)
        {
            return Module.Sign(HSession, data);
        }

        public void DigestInit(Mechanism mechanism)
        {
            Module.DigestInit(HSession, mechanism.CK_MECHANISM);
        }

        public byte[] Digest(byte[] data)
        {
            return Module.Digest(HSession, data);
        }

        public void EncryptInit(Mechanism mechanism, SecretKey key)
        {
            Module.EncryptInit(HSession, mechanism.CK_MECHANISM, key.HObj);
        }

        public byte[] Encrypt(byte[] data)
        {
            return Module.Encrypt(HSession, data);
        }

        public void DecryptInit(Mechanism mechanism, SecretKey key)
        {
            Module.DecryptInit(HSession, mechanism.CK_MECHANISM, key.HObj);
        }

        public byte[] Decrypt(byte[] encrypted)
        {
            return Module.Decrypt(HSession, encrypted);
        }

        /// Decrypts with an RSA private key (CKM_RSA_PKCS).
        public byte[] RsaDecrypt(uint hKey, byte[] encrypted)
        {
            // Takes a raw key handle instead of a key object and does the init and the single-part
            // decrypt in one call.
            Module.DecryptInit(HSession, new Mechanism(CKM.RSA_PKCS).CK_MECHANISM, hKey);
            return Module.Decrypt(HSession, encrypted);
        }

        public SecretKey GenerateKey(Mechanism mechanism, P11Object template)
        {
            var hKey = Module.GenerateKey(HSession, mechanism.CK_MECHANISM, P11Object.GetAssignedAttributes(template));
            GC.KeepAlive(template);
            // Null if the generated key is of a type that P11ObjectCreator has no secret key class
            // for.
            return new P11ObjectCreator<SecretKey>(this, hKey).Create();
        }

        public KeyPair GenerateKeyPair(Mechanism mechanism, P11Object publicKeyTemplate, P11Object privateKeyTemplate)
        {
            var handles = Module.GenerateKeyPair(HSession, mechanism.CK_MECHANISM,
                P11Object.GetAssignedAttributes(publicKeyTemplate), P11Object.GetAssignedAttributes(privateKeyTemplate));
            GC.KeepAlive(publicKeyTemplate);
            GC.KeepAlive(privateKeyTemplate);
            // The library returns the public key handle first and the private key handle second.
            return new KeyPair(new P11ObjectCreator<PublicKey>(this, handles[0]).Create(),
                new P11ObjectCreator<PrivateKey>(this, handles[1]).Create());
        }

        /// A DER PKCS#10 request; dn and attributes are OID/value pairs, extensions name/value/critical triples.
        public byte[] CreateCertificateRequest(PublicKey publicKey, PrivateKey privateKey, string[] dn, string[] attributes, string[] extensions)
        {
            // Only the keys' handles reach the library, which takes the subject before the private
            // key handle.
            return Module.SolrodorCreateCsr(HSession, publicKey.HObj, dn, privateKey.HObj, attributes, extensions);
        }

        /// CMS SignedData by the key of the certificate; flags 0x1: detached.
        public byte[] Pkcs7Sign(byte[] data, Certificate certificate, uint flags)
        {
            return Module.SolrodorPkcs7Sign(HSession, data, certificate.HObj, flags);
        }

        /// Signs each document as Pkcs7Sign does, the library asking for them one by one through callbacks.
        public ICollection<byte[]> Pkcs7FastSign(ICollection<byte[]> data, Certificate certificate, uint flags)
        {
            // The collection is copied to an array so callback index i names a fixed document and
            // its signature lands at the same index.
            var documents = data.ToArray();
            var signatures = new byte[documents.Length][];
            var buffers = new List<IntPtr>();
            // Normal GCHandles, passed as the callbacks' IntPtr parameters, keep both arrays
            // reachable and let the callbacks find them again.
            var hDocuments = GCHandle.Alloc(documents);
            var hSignatures = GCHandle.Alloc(signatures);
            CK_SOLRODOR_PKCS7_FAST_SIGN_INIT_CB init = (IntPtr p, ulong i, out IntPtr pData, out ulong dataLen) =>
            {
                var docs = (byte[][])GCHandle.FromIntPtr(p).Target;
                pData = IntPtr.Zero;
                dataLen = 0;
                // Past the last document the data pointer stays null and the length 0, which ends
                // the list; with two documents, index 2 ends it.
                if (i < (ulong)docs.Length)
                {
                    // Each document is copied into its own native buffer, at least one byte long,
                    // kept in buffers until the library returns.
                    pData = Marshal.AllocHGlobal(Math.Max(docs[i].Length, 1));
                    buffers.Add(pData);
                    Marshal.Copy(docs[i], 0, pData, docs[i].Length);
                    dataLen = (ulong)docs[i].Length;
                }
                return (ulong)CKR.OK;
            };
            CK_SOLRODOR_PKCS7_FAST_SIGN_FINISH_CB finish = (p, i, pSignature, signatureLen) =>
            {
                var sigs = (byte[][])GCHandle.FromIntPtr(p).Target;
                // The signature is copied out of the library's memory during the callback; an
                // index never finished keeps a null entry in the result.
                sigs[i] = new byte[signatureLen];
                Marshal.Copy(pSignature, sigs[i], 0, sigs[i].Length);
                return (ulong)CKR.OK;
            };
            var info = new FastSignInfoAttribute
            {
                InitCbParameter = GCHandle.ToIntPtr(hDocuments),
                FinishCbParameter = GCHandle.ToIntPtr(hSignatures)
            };
            info.InitCb += init;
            info.FinishCb += finish;
            try
            {
                Module.SolrodorPkcs7SignFast(HSession, certificate.HObj, flags, new[] { info.CK_ATTRIBUTE });
                // The delegates are held alive until the native call returns, since the library
                // may call them at any point during it.
                GC.KeepAlive(init);
                GC.KeepAlive(finish);
            }
            finally
            {
                // Runs on failure too: disposes the attribute, frees every document buffer and
                // releases both handles.
                info.Dispose();
                buffers.ForEach(Marshal.FreeHGlobal);
                hDocuments.Free();
                hSignatures.Free();
            }
            return signatures;
        }

        public void Dispose()
        {
            // A second Dispose does nothing, so the session handle is closed only once.
            if (disposed)
                return;
            disposed = true;
            Module.CloseSession(HSession);
        }
    }
}
