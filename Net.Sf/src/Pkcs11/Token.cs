/*
 * Wraps one PKCS#11 slot and its token: it opens at most one read-write session at a time, caches
 * token info, profile and history, and keeps in-memory lists of the data, key and certificate
 * objects found on the device. The refresh methods fill those lists through one object search on
 * the shared session. Create, delete, store and generate calls update the same lists in step with
 * the device, so the lists stay in sync only while all changes go through this class. Close
 * disposes the session and empties the lists and history. InitToken, SetPin and UnlockUserPin call
 * Close first, so callers must refresh afterwards. Login, LoginAsSo and the object search retry up
 * to five times, reopening the session when its handle is reported invalid.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using Net.Sf.Constants;
using Net.Sf.History;
using Net.Sf.Pkcs11.Objects;
using Net.Sf.Pkcs11.Wrapper;
using NLog;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.CryptoPro;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Math.EC;
using Org.BouncyCastle.Utilities.IO.Pem;
using Org.BouncyCastle.X509;
using System.IO;
using System.Security;

namespace Net.Sf.Pkcs11
{
    /// <summary>
    /// Dispose disposes the cached objects and then calls Close; Close on its own only clears the
    /// lists.
    /// </summary>
    public class Token : IDisposable
    {
        /// <summary>
        /// Source of the SlotId and Module used by every device call in this class.
        /// </summary>
        private readonly Slot slot_;
        /// <summary>
        /// The single shared session; null means none is open. Login, the object search, signing,
        /// verification and history reads open it on demand, the retry loops replace it after
        /// SESSION_HANDLE_INVALID, and Close disposes it and sets it to null.
        /// </summary>
        private Session session;

        public Slot Slot
        {
            get
            {
                return slot_;
            }
        }
        public Module Module
        {
            get
            {
                return slot_.Module;
            }
        }
        /// <summary>
        /// Makes a second Dispose call do nothing.
        /// </summary>
        private bool disposed = false;
        /// <summary>
        /// Filled on the first TokenInfo read. InitToken and SolrodorInitToken reset it to null so
        /// the next read queries the module again.
        /// </summary>
        private TokenInfo cachedTokenInfo;
        /// <summary>
        /// Cached profile; reset together with cachedTokenInfo after token initialization.
        /// </summary>
        private Profile tokenProfile;
        /// <summary>
        /// Null until the first IsRecognized read; after that the answer stays fixed for the life
        /// of this object.
        /// </summary>
        private bool? isRecognized = null;
        /// <summary>
        /// Null means not loaded. The History getter loads it, RefreshHistory replaces it, and
        /// Close and Logout clear it.
        /// </summary>
        private List<HistoryEntry> cachedHistory;

        /// <summary>
        /// The lists start empty and both refresh flags start true, because nothing has been read
        /// yet. CryptoProContainerNames stays null until RefreshCryptoProContainerNames runs.
        /// </summary>
        public Token(Slot slot)
        {
            slot_ = slot;
            DataObjects = new List<Data>();
            KeyObjects = new List<Key>();
            CertificateObjects = new List<X509PublicKeyCertificate>();
            NeedRefreshData = true;
            NeedRefreshKeysAndCertificates = true;
        }

        /// <summary>
        /// The cached objects are disposed before Close, because Close empties the lists; disposing
        /// afterwards would reach nothing.
        /// </summary>
        public void Dispose ()
        {
            if (disposed)
                return;
            foreach (var o in DataObjects)
                o.Dispose();
            foreach (var o in KeyObjects)
                o.Dispose();
            foreach (var o in CertificateObjects)
                o.Dispose();
            Close();
            disposed = true;
        }

        public uint TokenId { get { return slot_.SlotId; } }

        /// This is no good UI property. Just collecting token info in one place, Result is immutable.
        public TokenInfo TokenInfo
        {
            // The first read queries the module and wraps the result; later reads return the same
            // instance until an init method resets the cache.
            get
            {
                return cachedTokenInfo ??
                       (cachedTokenInfo = new TokenInfo(slot_.Module.P11Module.GetTokenInfo(slot_.SlotId)));
            }
        }

        public Profile Profile
        {
            // An uninitialized token yields null without asking the module for a profile, although
            // reading TokenInfo may itself query the module. Once fetched, the profile is kept
            // until an init method resets it.
            get
            {
                if (!TokenInfo.TokenInitialized)
                    return null;

                    return tokenProfile ??
                           (tokenProfile = Module.P11Module.SolrodorGetProfile(Slot.SlotId));
            }
        }

        public bool IsRecognized
        {
            // Assumes the token is recognized, then probes GetTokenInfo. Only TOKEN_NOT_RECOGNIZED
            // turns the answer to false, and any other TokenException is swallowed and leaves it
            // true. Because the flag is set before the try, a different exception type propagates
            // but still leaves true cached for later reads.
            get
            {
                if (!isRecognized.HasValue)
                {
                    isRecognized = true;
                    try
                    {
                        slot_.Module.P11Module.GetTokenInfo(slot_.SlotId);
                    }
                    catch (TokenException e)
                    {
                        if (e.ErrorCode == CKR.TOKEN_NOT_RECOGNIZED)
                            isRecognized = false;
                    }
                }
                return isRecognized.Value;
            }
        }

        public TokenModel Model
        {

            // Case-insensitive substring tests on the model string, with GOST tested first. A
            // model containing both words gives Gost, and one containing neither gives Default.
            get
            {
                if (TokenInfo.Model.IndexOf("GOST", 0, StringComparison.OrdinalIgnoreCase) >= 0)
                    return TokenModel.Gost;
                if (TokenInfo.Model.IndexOf("ANGARA", 0, StringComparison.OrdinalIgnoreCase) >= 0)
                    return TokenModel.Angara;
                return TokenModel.Default;
            }
        }

        /// <summary>
        /// True from construction and cleared by RefreshAllObjects and RefreshDataObjects. Nothing
        /// here sets it back to true, so callers set it through the public setter.
        /// </summary>
        public bool NeedRefreshData { get; set; }

        /// <summary>
        /// Cleared by RefreshAllObjects and RefreshKeysAndCertificates; like NeedRefreshData, it is
        /// only set again from outside. Close leaves both flags unchanged.
        /// </summary>
        public bool NeedRefreshKeysAndCertificates { get; set; }

        //cached objects
        public List<Data> DataObjects { get; private set; }

        public List<Key> KeyObjects { get; private set; }

        public List<X509PublicKeyCertificate> CertificateObjects { get; private set; }

        /// <summary>
        /// Null until a refresh that fills it runs. GetExpiringCertificatesIncludeCryptoPro
        /// enumerates it, so fill it before calling that method.
        /// </summary>
        public List<string> CryptoProContainerNames { get; private set; }

        /// <summary>
        /// Set when a refresh finds a PinPolicy among the data objects, or when CreateObject
        /// creates one. It is kept out of DataObjects and is not reset by Close.
        /// </summary>
        PinPolicy PinPolicyDataObject { get; set; }

        /// <summary>
        /// Becomes false after Close, because Close drops the session.
        /// </summary>
        public bool IsUserPinEntered
        {
            get { return session != null && session.IsAuthenticated; }
        }

        /// <summary>
        /// Set by both init methods and not reset anywhere in this class. While it is true, every
        /// user PIN policy property reports the policy as disabled.
        /// </summary>
        public bool IsAdminMode { get; private set; }

        /// Get mechanisms
        public CKM[] MechanismList { get { return Module.P11Module.GetMechanismList(TokenId); } }
        /// <summary>
        /// Identify if PIN policy is enabled for User PIN.
        /// </summary>
        public bool IsUserPinPolicyEnabled
        {
            // Needs a policy object loaded by a refresh or just created. In admin mode the policy
            // is ignored even if it exists.
            get { return PinPolicyDataObject != null && !IsAdminMode; }
        }
        /// <summary>
        /// Gets password change period for User PIN. Return zero if policy is disabled.
        /// </summary>
        public int UserPinChangePeriod
        {
            // Returns 0 when the policy is disabled.
            get
            {
                if (!IsUserPinPolicyEnabled)
                    return 0;
                return PinPolicyDataObject.PinChangePeriod;
            }
        }
        /// <summary>
        /// Gets date of last password change. Returns DateTime.MaxValue if PIN policy is disabled.
        /// </summary>
        public DateTime UserPinChangedDate
        {
            // Returns DateTime.MaxValue when the policy is disabled.
            get
            {
                if (!IsUserPinPolicyEnabled)
                    return DateTime.MaxValue;
                return PinPolicyDataObject.PinChangedDate;
            }
        }
        /// <summary>
        /// Gets days till expiration of User PIN. Returns double.MaxValue if PIN policy is disabled.
        /// </summary>
        public double DaysForUserPinExpiration
        {
            // Counts from the change date plus the period back to today. Example: a PIN changed 10
            // days ago with a 30-day period gives 20; changed 35 days ago it gives -5.
            get
            {
                if (!IsUserPinPolicyEnabled)
                    return double.MaxValue;
                return (UserPinChangedDate.AddDays(UserPinChangePeriod) - DateTime.Today).TotalDays;
            }
        }

        /// <summary>
        /// Identify if User PIN has been expired.
        /// </summary>
        public bool IsUserPinExpired
        {
            // Zero counts as expired. A PIN changed exactly one period ago gives 0 days, so it is
            // reported expired.
            get { return IsUserPinPolicyEnabled && DaysForUserPinExpiration <= 0; }
        }

        public List<HistoryEntry> History
        {
            // When GetHistory returns null, the cache stays null and every later read queries the
            // device again.
            get { return cachedHistory ?? (cachedHistory = GetHistory()); }
        }

        /// Get Mechanism Info
        public MechanismInfo GetMechanismInfo(CKM ckm)
        {
            // Builds a new wrapper on every call; nothing is cached.
            return new MechanismInfo(Module.P11Module.GetMechanismInfo(TokenId, ckm));
        }

        /// Init Token
        public void InitToken(SecureString soPin, String label)
        {
            // Close runs first, so the old session and cached object lists do not survive
            // initialization. Afterwards the token info and profile caches are dropped so they are
            // re-read from the initialized token.
            Close();
            Module.P11Module.InitToken(slot_.SlotId, soPin, label);
            cachedTokenInfo = null;
            tokenProfile = null;
            IsAdminMode = true;
        }

        /// <summary>
        /// The profile argument chooses which module init call runs. A PIN policy object is created
        /// only when canSetPinPolicy allows it. The caches are then reset and admin mode is set, as
        /// in InitToken.
        /// </summary>
        public void SolrodorInitToken(SecureString soPin, String label, byte soPinTryCount, byte userPinTryCount,
                                  int userPinChangePeriod, Profile profile = null)
        {
            Close();
            if (profile != null)
                Module.P11Module.SolrodorInitTokenProfile(slot_.SlotId, soPin, label, soPinTryCount, userPinTryCount,
                                                      profile);
            else
                Module.P11Module.SolrodorInitToken(slot_.SlotId, soPin, label, soPinTryCount, userPinTryCount);
            // For example, a period of 0 skips the policy, and so does a profile whose
            // IsDefaultPin returns true. A period of 30 with no profile creates a policy.
            if (canSetPinPolicy(userPinChangePeriod, profile))
                setPinPolicy(userPinChangePeriod);
            cachedTokenInfo = null;
            tokenProfile = null;
            IsAdminMode = true;
        }

        /// <summary>
        /// Passes the PIN straight to the module; the session and caches are left as they are.
        /// </summary>
        public void SolrodorCspFormat(SecureString pin)
        {
            Module.P11Module.SolrodorCspFormat(slot_.SlotId, pin);
        }

        /// <summary>
        /// The module returns a TLV blob, or null, which gives an empty list. For each top-level
        /// TLV, the value of its first child is decoded as code page 1251 text, giving one
        /// container name per entry.
        /// </summary>
        List<string> GetCryptoProContainerNames()
        {
            var info = Module.P11Module.SolrodorGetCryptoProInfo(slot_.SlotId);
            var result = new List<string>();

            if (info == null)
                return result;

            var tlvs = Tlv.Parse(info);

            var ruEncoding = System.Text.Encoding.GetEncoding(1251);
            result = tlvs.Select(c => ruEncoding.GetString(c.Children[0].Value)).ToList();
            return result;
        }

        /// <summary>
        /// The name is encoded with the same code page 1251 used to decode the names, so a name
        /// returned by GetCryptoProContainerNames maps back to the same bytes.
        /// </summary>
        public byte[] GetCryptoProCertificate(string containerName)
        {
            var containerNameBytes = System.Text.Encoding.GetEncoding(1251).GetBytes(containerName);
            return Module.P11Module.SolrodorGetCryptoProCertificate(slot_.SlotId, containerNameBytes);
        }

        /// Set PIN. Always log in.
        public void SetPin(SecureString oldPin, SecureString newPin, bool isSo)
        {
            // Starts from a fresh read-write session. The old PIN is used both to log in, as SO or
            // as user, and for the SetPIN call. The finally block closes the session, so every
            // cached list is empty after this call.
            Close();
            session = OpenSession(false);
            if (isSo)
                LoginAsSo(oldPin);
            else
                Login(oldPin);
            try
            {
                session.SetPIN(oldPin, newPin);
                //set Pin Policy, but not for SO PIN 
                if (!isSo && IsUserPinPolicyEnabled)
                {
                    // The policy is updated in memory and then written back through the still
                    // logged-in session. This has to happen before the Close in the finally block.
                    PinPolicyDataObject.HandlePinChange();
                    SaveObject(PinPolicyDataObject);
                }
            }
            finally
            {
                Close();
            }
        }

        public void UnlockUserPin(SecureString soPin, SecureString newUserPin)
        {
            // The SO logs in and InitPIN sets a new user PIN. The user PIN policy is refreshed
            // only when it is enabled, which never holds in admin mode. The finally block closes
            // the session and empties the caches.
            Close();
            session = OpenSession(false);
            LoginAsSo(soPin);
            try
            {
                session.InitPIN(newUserPin);
                //set Pin Policy 
                if (IsUserPinPolicyEnabled)
                {
                    PinPolicyDataObject.HandlePinChange();
                    SaveObject(PinPolicyDataObject);
                }
            }
            finally
            {
                Close();
            }
        }

        /// <summary>
        /// Disposes and drops the session, empties the object lists and clears the history. It does
        /// not dispose the listed objects, reset the refresh flags, forget PinPolicyDataObject or
        /// drop the token info cache.
        /// </summary>
        public void Close()
        {
            if (session != null)
                session.Dispose();
            session = null;
            DataObjects.Clear();
            KeyObjects.Clear();
            CertificateObjects.Clear();
            clearCachedHistory();
        }

        public void Login(SecureString pin)
        {
            try
            {
                // Up to five attempts. Each SESSION_HANDLE_INVALID discards the session so the
                // next pass opens a new one. Example: two invalid handles and then success means
                // three sessions are opened and the third is logged in. An existing session is
                // reused on the first pass.
                for (var trycount = 0; trycount < 5; trycount++)
                {
                    if (session == null)
                        session = OpenSession(false);

                    try
                    {
                        session.Login(UserType.USER, pin);
                        return;
                    }
                    catch (TokenException e)
                    {
                        if (e.ErrorCode == CKR.SESSION_HANDLE_INVALID)
                        {
                            // this.session may be null
                            session = null;
                            // The fifth consecutive invalid handle is rethrown instead of retried.
                            if (trycount == 4)
                                throw;
                        }
                        else if (e.ErrorCode == CKR.PIN_INCORRECT)
                        {
                            // A wrong PIN, like every code other than an invalid handle, ends the
                            // loop at once, so a bad PIN is submitted only once.
                            throw;
                        }
                        else
                            throw;
                    }
                }
            }
            catch (TokenException ex)
            {
                // Every TokenException leaving the loop is logged before being rethrown;
                // exceptions of other types pass unlogged.
                LogManager.GetCurrentClassLogger().Error(ex);
                throw;
            }
        }

        /// <summary>
        /// Uses the same retry scheme as Login but logs nothing. The loop always ends by break or
        /// by a throw, because the fifth invalid-handle failure rethrows.
        /// </summary>
        public void LoginAsSo (SecureString soPin)
        {
            for (var trycount = 0; trycount < 5; trycount++)
            {
                if (session == null)
                    session = OpenSession(false);

                try
                {
                    session.Login(UserType.SO, soPin);
                    break;
                }
                catch (TokenException e)
                {
                    if (e.ErrorCode == CKR.SESSION_HANDLE_INVALID)
                    {
                        // this.session may be null
                        session = null;
                        if (trycount == 4)
                            throw;
                    }
                    else if (e.ErrorCode == CKR.PIN_INCORRECT)
                    {
                        throw;
                    }
                    else if (e.ErrorCode == CKR.PIN_LOCKED)
                    {
                        // A locked PIN becomes a new TokenException with SO_PIN_LOCKED; the
                        // original exception is not attached.
                        throw new TokenException (CKR.SO_PIN_LOCKED);
                    }
                    else
                        throw;
                }
            }
        }

        public void Logout()
        {
            // Only an authenticated session is logged out. The session itself stays open, and the
            // history cache is dropped because it was read while logged in.
            if (session != null && session.IsAuthenticated)
            {
                session.Logout();
                // do not keep history in components and session!
                clearCachedHistory();
            }
        }

        /// <summary>
        /// Returns null without creating anything when no session is open; this method never opens
        /// one.
        /// </summary>
        public P11Object CreateObject(P11Object template)
        {
            if (session == null)
                return null;
            var o = session.CreateObject(template);
            // PinPolicy is a Data type (extractPinPolicyObject finds it in DataObjects), so this
            // test must come before the Data test. Otherwise the policy would be added to
            // DataObjects instead of being kept separately.
            if (o is PinPolicy) {
                return PinPolicyDataObject = (PinPolicy)o;
            }
            if (o is Data)
                DataObjects.Add((Data) o);
            if (o is Key)
                KeyObjects.Add((Key) o);
            if (o is X509PublicKeyCertificate)
                CertificateObjects.Add((X509PublicKeyCertificate) o);
            return o;
        }

        /// <summary>
        /// Does nothing without a session. The device object is destroyed before the list entry is
        /// removed, so a failed destroy leaves the lists unchanged. List.Remove uses equality, so
        /// pass the instance taken from the lists, as DeleteKeyPair does.
        /// </summary>
        public void DeleteObject(P11Object obj)
        {
            if (session == null)
                return;
            session.DestroyObject(obj);

            if (obj is Data)
                DataObjects.Remove((Data) obj);
            if (obj is Key)
                KeyObjects.Remove((Key) obj);
            if (obj is X509PublicKeyCertificate)
                CertificateObjects.Remove((X509PublicKeyCertificate) obj);
        }

        public void SaveObject (P11Object obj)
        {
            // Requires an open session. Writes the object's current in-memory attributes to the
            // device.
            session.SaveObjectAttributes (obj);
        }

        /// <summary>
        /// A single search with no class filter returns every visible object, and the result is
        /// split by type. The PIN policy is pulled out right after DataObjects is filled. Objects
        /// of other types are dropped. Container names and history are then reloaded, and both
        /// refresh flags are cleared.
        /// </summary>
        public void RefreshAllObjects()
        {
            //better reload only once
            var objects = GetObjects();
            DataObjects.Clear();
            DataObjects.AddRange(objects.Where(o => o is Data).Cast<Data>());
            extractPinPolicyObject();
            KeyObjects.Clear();
            KeyObjects.AddRange(objects.Where(o => o is Key).Cast<Key>());
            CertificateObjects.Clear();
            CertificateObjects.AddRange(objects.Where(o => o is X509PublicKeyCertificate).Cast<X509PublicKeyCertificate>());
            RefreshCryptoProContainerNames();
            NeedRefreshData = false;
            NeedRefreshKeysAndCertificates = false;
            RefreshHistory();
        }

        /// <summary>
        /// Searches for the data class only. Cast requires every returned object to be a Data
        /// instance, or it throws InvalidCastException. Keys, certificates and history are
        /// untouched.
        /// </summary>
        public void RefreshDataObjects()
        {
            DataObjects.Clear();
            DataObjects.AddRange(
                GetObjects(new ObjectClassAttribute(CKO.DATA))
                    .Cast<Data>());
            extractPinPolicyObject();
            NeedRefreshData = false;
        }

        /// <summary>
        /// Refreshes keys, then certificates, then container names; data objects and history are
        /// left alone.
        /// </summary>
        public void RefreshKeysAndCertificates()
        {
            RefreshKeyObjects();
            RefreshCertificateObjects();
            RefreshCryptoProContainerNames();
            NeedRefreshKeysAndCertificates = false;
        }

        /// <summary>
        /// Three separate searches, so the list holds secret keys first, then public keys, then
        /// private keys. Each search may reopen the session through the retry loop.
        /// </summary>
        public void RefreshKeyObjects()
        {
            KeyObjects.Clear();
            KeyObjects.AddRange(
                GetObjects(new ObjectClassAttribute(CKO.SECRET_KEY)).Cast<Key>());
            KeyObjects.AddRange(
                GetObjects(new ObjectClassAttribute(CKO.PUBLIC_KEY)).Cast<Key>());
            KeyObjects.AddRange(
                GetObjects(new ObjectClassAttribute(CKO.PRIVATE_KEY))
                    .Cast<Key>());
        }

        /// <summary>
        /// Cast requires every certificate object found to be an X509PublicKeyCertificate.
        /// </summary>
        public void RefreshCertificateObjects()
        {
            CertificateObjects.Clear();
            CertificateObjects.AddRange(
                GetObjects(new ObjectClassAttribute(CKO.CERTIFICATE))
                    .Cast<X509PublicKeyCertificate>());
        }

        public void RefreshCryptoProContainerNames()
        {
            CryptoProContainerNames = GetCryptoProContainerNames();
        }

        /// <summary>
        /// Удаляет сертификаты из хранилища Windows.
        /// Без этого использование сертификатов на токене может
        /// вызывать ошибки при создании контейнеров.
        /// </summary>
        public void RemoveAllCertificatesFromWindowsStore()
        {
            // On Unix and macOS this returns without touching any store. Otherwise it works from
            // the cached CertificateObjects, so refresh them first.
            if(KernelUtil.IsUnix || KernelUtil.IsMacOs)
            {
                return;
            }

            var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadWrite | OpenFlags.IncludeArchived);
            try
            {
                // Each cached certificate's DER bytes are turned into an X509Certificate2 and
                // removed from the current user's personal store. The first failure is logged and
                // ends the loop, so the remaining certificates stay in the store.
                foreach (var certificate in CertificateObjects)
                {
                    store.Remove(new X509Certificate2(certificate.Value.Value));
                }
            }
            catch (Exception ex)
            {
                LogManager.GetCurrentClassLogger().Error(ex);
            }
            finally
            {
                store.Close();
            }
        }

        /// <param name="dn">Distinguished Name of the certificate subject.</param>
        /// <param name="keyUsage">Key Usage of the certificate.</param>
        /// <param name="keyPair">Key pair to be certified. Generate it before calling the method.</param>
        /// <param name="additionalExtensions">Additional extensions to be added to the certificate.</param>
        /// <param name="additionalAttributes">Additional attributes to be added to the certificate.</param>
        /// <param name="isPem">Whether or not to PEM encode the request.</param>
        /// <exception cref="ArgumentNullException">If <code>dn</code> is null.</exception>
        /// <exception cref="ArgumentException">
        /// Email address can not be null.
        /// </exception>
        /// <returns>Returns the CertificateRequest (PKCS #10) structure.</returns>
        public byte[] CreateCertificateRequest(DistinguishedName dn, KeyUsage keyUsage,
            KeyPair keyPair, IList<CertificateExtension> additionalExtensions,
            IList<string> additionalAttributes, bool isPem)
        {
            // Extensions go to the session as a flat list of triples: name or OID, value, and a
            // critical flag of "1" or "0". Key usage comes first and is marked critical. The
            // result is either raw DER or PEM text returned as UTF-8 bytes.
            if (dn == null)
            {
                throw new ArgumentNullException("dn");
            }

            if (string.IsNullOrEmpty(dn.Email))
            {
                throw new ArgumentException("Email address can not be null.");
            }

            // The GOST branch is chosen from the private key's type alone.
            var isGost = keyPair.PrivateKey is GostPrivateKey;

            var extensions = new List<String>();
            var attributes = new List<String>();

            AddKeyUsagesToExtensions(extensions, keyUsage);

            if (isGost)
            {
                extensions.Add("1.2.643.100.111");
                // The token's model string is DER-encoded as a UTF8String, and its hex form is
                // sent as a non-critical extension. The GOST branch never adds the email
                // subjectAltName.
                var tokenType = new DerUtf8String(session.Token.TokenInfo.Model).GetDerEncoded();
                extensions.Add(String.Format("DER:{0}", Utils.ToHexString(tokenType)));
                extensions.Add("0");
            }
            else if (additionalExtensions == null || additionalExtensions.Count == 0 ||
                     additionalExtensions.All(
                         e => e.Oid.Id != X509Extensions.SubjectAlternativeName.Id))
            {
                extensions.Add("subjectAltName");
                extensions.Add("email: " + dn.Email);
                // Critical when the subject has no common name. An empty CommonName gives "1", and
                // a set one gives "0".
                extensions.Add(String.IsNullOrEmpty(dn.CommonName) ? "1" : "0");
            }

            int requesterType;
            // Only an IdentificationKind that parses as an integer is added, DER-encoded as an
            // INTEGER. For example, "3" encodes as the bytes 02 01 03. A non-numeric value is
            // silently left out.
            if (dn.IdentificationKind != null && int.TryParse(dn.IdentificationKind, out requesterType))
            {
                extensions.Add("1.2.643.100.114");
                var requesterTypeEncoded = new DerInteger(requesterType).GetDerEncoded();
                extensions.Add(String.Format("DER:{0}", Utils.ToHexString(requesterTypeEncoded)));
                extensions.Add("0");
            }

            if (additionalExtensions != null)
            {
                foreach (var ext in additionalExtensions)
                {
                    extensions.Add(ext.Oid.Id);
                    // Each caller extension is re-encoded to DER and sent as hex with its own
                    // critical flag.
                    extensions.Add(String.Format("DER:{0}", Utils.ToHexString(ext.Value.GetDerEncoded())));
                    extensions.Add(ext.IsCritical ? "1" : "0");
                }
            }

            if (additionalAttributes != null)
                attributes.AddRange(additionalAttributes);

            var request = session.CreateCertificateRequest(keyPair.PublicKey, keyPair.PrivateKey, dn.ToArray(),
                attributes.ToArray(), extensions.ToArray());

            if (!isPem)
            {
                return request;
            }

            // The request bytes are wrapped under the "CERTIFICATE REQUEST" label. Closing the
            // writer flushes into the StringWriter, whose ToString still works after Close.
            using (var writer = new StringWriter())
            {
                var pemWriter = new PemWriter(writer);
                var pemObj = new PemObject("CERTIFICATE REQUEST", request);
                pemWriter.WriteObject(pemObj);
                pemWriter.Writer.Close();
                return System.Text.Encoding.UTF8.GetBytes(writer.ToString());
            }
        }

        /// Sign given data 
        public byte[] SignHash(byte[] hash, PrivateKey privateKey)
        {
            // Returns null when no session is open. GOST keys sign with the GOST R 34.10 mechanism
            // and all other keys with RSA_PKCS. Under PKCS#11, RSA_PKCS pads the given bytes but
            // does not hash them, so the caller supplies the exact bytes to sign.
            if (session == null)
                return null;

            var isGost = privateKey is GostPrivateKey;
            
            session.SignInit(new Mechanism(isGost ? (CKM)CryptoProMechanisms.CKM_GOSTR3410 : CKM.RSA_PKCS), privateKey);
            return session.Sign(hash);
        }

        public byte[] GetHash (byte[] data, Mechanism mech)
        {
            // Returns null without a session. Each call starts a new single-part digest.
            if (session == null)
                return null;
            session.DigestInit (mech);
            return session.Digest (data);
        }

        public void StoreKey(Mechanism mech, byte[] key, byte[] gostParams = null, bool extractable = false, bool modifiable = false)
        {
            SecretKey sk;
            // The mechanism only chooses the key class. Any other mechanism returns silently
            // without storing anything. For GOST 28147, null parameters fall back to a fixed
            // parameter set.
            switch (mech.Ckm)
            {
                case CKM.DES_KEY_GEN:
                    sk = new DesSecretKey();
                    break;
                case CKM.DES2_KEY_GEN:
                    sk = new Des2SecretKey();
                    break;
                case CKM.DES3_KEY_GEN:
                    sk = new Des3SecretKey();
                    break;
                case CKM.AES_KEY_GEN:
                    sk = new AesSecretKey();
                    break;
                case CKM.GOST28147_KEY_GEN:
                    sk = new GostSecretKey()
                    {
                        Params = { Value = gostParams ?? PKCS11Constants.Gost28147_89_CryptoPro_A_ParamSet}
                    };
                    break;
                default:
                    return;
            }
            // The key value and length come from the given bytes; for example, a 32-byte key gives
            // ValueLen 32.
            sk.Value.Value = key;
            sk.ValueLen.Value = (uint) key.Length;
            sk.Token.Value = true;
            sk.Modifiable.Value = modifiable;
            sk.Private.Value = true;
            sk.Encrypt.Value = true;
            sk.Decrypt.Value = true;
            sk.Sensitive.Value = false;
            sk.Extractable.Value = extractable;
            sk.Wrap.Value = true;
            sk.Unwrap.Value = true;
            sk.Derive.Value = true;
            // The label is a random lower-case GUID and the Id holds that same text as UTF-8, so a
            // 36-character label gives a 36-byte Id.
            sk.Label.Value = Guid.NewGuid().ToString().ToLower().ToCharArray();
            sk.Id.Value = System.Text.Encoding.UTF8.GetBytes(sk.Label.StringValue);
            P11Object obj;
            // The template is disposed whether or not the store succeeds. Only a stored object is
            // added to KeyObjects.
            try
            {
                obj = session.StoreKey(sk);
            }
            finally
            {
                sk.Dispose();
            }
            KeyObjects.Add((Key)obj);
        }

        /// <summary>
        /// Needs an open session.
        /// </summary>
        SecretKey GenerateKey(Mechanism mech, P11Object template)
        {
            return session.GenerateKey(mech, template);
        }

        /// 
        /// <remarks>
        /// <code>ulAESKeyLength</code> metadata parameter of <code>CK_GENERATE_KEY</code> structure
        /// should only be set to 128, 192 or 256.Any other value results to request the maximal
        /// value from <code>CKA_VALUE_LEN</code> attribute of key template being used.
        /// </remarks>
        public SecretKey GenerateKey(Mechanism mech, uint? aesKeyLength, byte[] gostParams = null, bool extractable = false, bool modifiable = false)
        {
            // Returns null for an unsupported mechanism. Unlike StoreKey, no key value is set, and
            // wrap and unwrap are enabled only for GOST keys. Derive is left unset.
            SecretKey sk;
            switch (mech.Ckm)
            {
                case CKM.DES_KEY_GEN:
                    sk = new DesSecretKey();
                    break;
                case CKM.DES2_KEY_GEN:
                    sk = new Des2SecretKey();
                    break;
                case CKM.DES3_KEY_GEN:
                    sk = new Des3SecretKey();
                    break;
                case CKM.AES_KEY_GEN:
                {
                    // A null length asks the mechanism info for its maximum key size; that is one
                    // extra module call.
                    sk = new AesSecretKey()
                        {
                            ValueLen = {Value = aesKeyLength ?? GetMechanismInfo(CKM.AES_KEY_GEN).MaxKeySize}
                        };
                    break;
                }
                case CKM.GOST28147_KEY_GEN:
                    sk = new GostSecretKey()
                    {
                        Params = { Value = gostParams ?? PKCS11Constants.Gost28147_89_CryptoPro_A_ParamSet },
                        Wrap = { Value = true },
                        Unwrap = { Value = true }
                    };
                    break;
                default:
                    return null;
            }
            sk.Token.Value = true;
            sk.Modifiable.Value = modifiable;
            sk.Private.Value = true;
            sk.Encrypt.Value = true;
            sk.Decrypt.Value = true;
            sk.Sensitive.Value = false;
            sk.Extractable.Value = extractable;
            // Label and Id follow the same scheme as in StoreKey, and the template is disposed
            // after generation. The generated key is added to KeyObjects and returned.
            sk.Label.Value = Guid.NewGuid().ToString().ToLower().ToCharArray();
            sk.Id.Value = System.Text.Encoding.UTF8.GetBytes(sk.Label.StringValue);
            P11Object obj;
            try
            {
                obj = GenerateKey(mech, sk);
            }
            finally
            {
                sk.Dispose();
            }
            KeyObjects.Add((Key)obj);
            return (SecretKey)obj;
        }

        public KeyPair GenerateKeyPair(Mechanism mech, uint keySize, byte[] gostParams = null)
        {
            // The first switch builds the templates and throws NotSupportedException before any
            // device call. Only RSA uses keySize, as the modulus bit count.
            Net.Sf.Pkcs11.Objects.PublicKey pub;
            PrivateKey prv;
            switch (mech.Ckm)
            {
                case CKM.RSA_PKCS_KEY_PAIR_GEN:
                    pub = new RSAPublicKey();
                    prv = new RSAPrivateKey();
                    ((RSAPublicKey)pub).ModulusBits.Value = keySize;
                    break;  
                case CKM.GOSTR3410_KEY_PAIR_GEN:
                case CKM.GOSTR3410_2001_KEY_PAIR_GEN:
                case CKM.GOSTR3410_512_KEY_PAIR_GEN:
                    pub = new GostPublicKey();
                    prv = new GostPrivateKey();
                    // Null GOST parameters leave the parameter attribute unset on both templates.
                    if (gostParams != null)
                    {
                        ((GostPublicKey) pub).Params.Value = gostParams;
                        ((GostPrivateKey) prv).Params.Value = gostParams;
                    }
                    break;
                case CKM.EC_KEY_PAIR_GEN:
                    pub = new GostEcDsaPublicKey();
                    prv = new GostEcDsaPrivateKey();
                    break;
                default:
                    throw new NotSupportedException("Mechanism is not supported: " + mech.Ckm);
            }
            
            // The second switch sets the hash parameters per mechanism. For the 2001 mechanism,
            // the 94 hash parameters are chosen first and then the mechanism is swapped for
            // GOSTR3410_KEY_PAIR_GEN, so the device receives the base mechanism.
            switch (mech.Ckm)
            {
                case CKM.GOSTR3410_KEY_PAIR_GEN:
                    ((GostPublicKey) pub).HashParams.Value = PKCS11Constants.GostR3411_12_256_ParamSet;
                    break;
                case CKM.GOSTR3410_512_KEY_PAIR_GEN:
                    ((GostPublicKey) pub).HashParams.Value = PKCS11Constants.GostR3411_12_512_ParamSet;
                    break;
                case CKM.GOSTR3410_2001_KEY_PAIR_GEN:
                    ((GostPublicKey) pub).HashParams.Value = PKCS11Constants.GostR3411_94_CryptoProParamSet;
                    mech = new Mechanism(CKM.GOSTR3410_KEY_PAIR_GEN);
                    break;
            }
            
            // Both halves share one GUID as label and Id. ImportCertificate copies a matched key's
            // Id and label onto a certificate, which ties the three objects together.
            var guid = Guid.NewGuid();
            pub.Label.Value = guid.ToString().ToLower().ToCharArray();
            pub.Id.Value = System.Text.Encoding.UTF8.GetBytes(pub.Label.StringValue);
            prv.Label.Value = guid.ToString().ToLower().ToCharArray();
            prv.Id.Value = System.Text.Encoding.UTF8.GetBytes(prv.Label.StringValue);
            pub.Token.Value = true;
            prv.Token.Value = true;
            // Both generated keys are added to KeyObjects, public key first.
            var keyPair = GenerateKeyPair(mech, pub, prv);
            KeyObjects.Add(keyPair.PublicKey);
            KeyObjects.Add(keyPair.PrivateKey);
            return keyPair;
        }

        KeyPair GenerateKeyPair(Mechanism mech, P11Object pubTemplate, P11Object privTemplate)
        {
            return session.GenerateKeyPair(mech, pubTemplate, privTemplate);
        }

        /// Decrypt single block of data with RSA private key
        public byte[] RsaDecrypt(RSAPrivateKey key, byte[] encrypted)
        {
            // Uses only the key's object handle.
            return session.RsaDecrypt(key.HObj, encrypted);
        }

        /// Encrypt single block of data 
        public byte[] Encrypt(Mechanism mech, SecretKey key, byte[] message)
        {
            // Each call runs its own init, then a single-part encrypt.
            session.EncryptInit(mech, key);
            return session.Encrypt(message);
        }

        /// Decrypt single block of data
        public byte[] Decrypt(Mechanism mech, SecretKey key, byte[] encrypted)
        {
            // Each call runs its own init, then a single-part decrypt.
            session.DecryptInit(mech, key);
            return session.Decrypt(encrypted);
        }

        /// <summary>
        /// Builds a public, non-modifiable certificate template from the parsed certificate. It
        /// then searches the token's public keys for the matching one, so the certificate can take
        /// that key's Id and label. The certificate is created through the native module and
        /// wrapped as a cached object.
        /// </summary>
        void ImportCertificate(byte[] certificateBytes, bool isTrusted)
        {
            var x509Parser = new X509CertificateParser();
            var cert = x509Parser.ReadCertificate(certificateBytes);
            if (cert == null)
                throw new Exception("Incorrect certificate file");
            uint hObj;
            X509PublicKeyCertificate obj;
            using (var certificateTemplate = new X509PublicKeyCertificate())
            {
                certificateTemplate.Token.Value = true;
                certificateTemplate.Private.Value = false;
                certificateTemplate.Modifiable.Value = false;
                certificateTemplate.SerialNumber.Value = cert.SerialNumber.ToByteArray();
                certificateTemplate.Subject.Value = cert.SubjectDN.GetEncoded();
                certificateTemplate.Value.Value = cert.GetEncoded();
                certificateTemplate.Label.Value = Guid.NewGuid().ToString().ToCharArray();
                certificateTemplate.Issuer.Value = cert.IssuerDN.GetEncoded();
                if (isTrusted)
                {
                    certificateTemplate.Trusted.Value = true;
                    // A trusted import also gets certificate category 0.
                    certificateTemplate.CertificateCategory.Value = 0;
                }
                var algName = cert.CertificateStructure.SubjectPublicKeyInfo.AlgorithmID.ObjectID;
                AsymmetricKeyParameter pk;
                byte[] locPublicX = null;
                byte[] locPublicY = null;
                // The defaults are a 256-bit GOST key; only the 512-bit OID changes both values.
                var xLen = 256;
                var keyType = CKK.GOST3410;
                // Both GOST 2012 OIDs are decoded by GetGostR3410x2012_PublicKey, which also
                // returns the raw coordinates. When that helper returns null, pk is null, and the
                // certificate is rejected as unsupported further down.
                if (algName.Id.Equals(CryptoProOids.GostR3410x2012_256.Id))
                {
                    keyType = CKK.GOST3410;
                    pk = GetGostR3410x2012_PublicKey(cert.CertificateStructure.SubjectPublicKeyInfo, xLen, out locPublicX, out locPublicY);
                }
                else if (algName.Id.Equals(CryptoProOids.GostR3410x2012_512.Id))
                {
                    keyType = CKK.GOST3410_512;
                    xLen = 512;
                    pk = GetGostR3410x2012_PublicKey(cert.CertificateStructure.SubjectPublicKeyInfo, xLen, out locPublicX, out locPublicY);
                }
                else
                {
                    pk = cert.GetPublicKey();
                }
                if (pk is RsaKeyParameters)
                {
                    var rsaPubKey = pk as RsaKeyParameters;
                    var modulus = rsaPubKey.Modulus.ToByteArrayUnsigned();
                    // KeyObjects is reloaded from the device before matching, which needs an open
                    // session and replaces the cached key list.
                    RefreshKeyObjects();
                    var matchedKeys = KeyObjects.Where(k => k is RSAPublicKey && ((RSAPublicKey)k).Modulus.Value.SequenceEqual(modulus)).ToArray();
                    // The modulus is compared byte for byte with each RSA public key. Without a
                    // match, the Id becomes the UTF-8 text of the decimal serial number; for
                    // example, serial 4660 gives the bytes of "4660".
                    certificateTemplate.Id.Value = matchedKeys.Length == 0 ? System.Text.Encoding.UTF8.GetBytes(cert.SerialNumber.ToString()) : matchedKeys[0].Id.Value;
                }
                else if (pk is ECPublicKeyParameters)
                {
                    var ecPubKey = pk as ECPublicKeyParameters;
                    Key[] matchedKeys = null;
                    RefreshKeyObjects();
                    // Raw coordinates exist only on the GOST 2012 paths.
                    if (locPublicX != null && locPublicX.Length != 0)
                    {
                        int xFieldSize, yFieldSize;

                        if (locPublicX != null && locPublicX.Length != 0)
                        {
                            // Field size in bytes: 256 bits gives 32, and 512 gives 64.
                            xFieldSize = xLen / 8;
                            yFieldSize = xLen / 8;
                        }
                        else
                        {
                            if (ecPubKey == null || ecPubKey.AlgorithmName != "ECGOST3410")
                                throw new UnsupportedCertificateException();
                            locPublicX = ecPubKey.Q.XCoord.ToBigInteger().ToByteArrayUnsigned();
                            locPublicY = ecPubKey.Q.YCoord.ToBigInteger().ToByteArrayUnsigned();
                            xFieldSize = ecPubKey.Q.XCoord.FieldSize / 8;
                            yFieldSize = ecPubKey.Q.YCoord.FieldSize / 8;
                        }
                        // Both coordinates pass through AddLeadingZeroes with the field size
                        // before matching.
                        locPublicX = Utils.AddLeadingZeroes(locPublicX, xFieldSize);
                        locPublicY = Utils.AddLeadingZeroes(locPublicY, yFieldSize);
                        matchedKeys = getMatchedGostKeys(keyType, locPublicX, locPublicY);
                        if (matchedKeys.Length == 0)
                        {
                            // If the byte order taken from the certificate finds nothing, both
                            // arrays are reversed in place and matched again.
                            Array.Reverse(locPublicX);
                            Array.Reverse(locPublicY);
                            matchedKeys = getMatchedGostKeys(keyType, locPublicX, locPublicY);
                        }
                    }
                    else
                    {
                        //non-CryptoPro certificates
                        matchedKeys = getMatchedGostEcDsaKeys(ecPubKey.Q.GetEncoded());
                        if(matchedKeys == null || matchedKeys.Length < 1)
                        {
                            matchedKeys = getMatchedGostEcDsaKeys(ecPubKey.Q.GetEncoded(true));
                        }
                    }

                    // A match whose Id is null falls back to the serial number Id, just like no
                    // match.
                    if (matchedKeys != null && matchedKeys.Length > 0 && matchedKeys[0].Id.Value != null)
                    {
                        certificateTemplate.Id.Value = matchedKeys [0].Id.Value;
                        certificateTemplate.Label.Value = matchedKeys [0].Label.Value;
                    }
                    else
                        certificateTemplate.Id.Value = System.Text.Encoding.UTF8.GetBytes(cert.SerialNumber.ToString());
                }
                else
                {
                    throw new UnsupportedCertificateException();
                }

                // The template is passed to the native module with the current session's handle.
                // GC.KeepAlive keeps the template reachable until the native call returns.
                hObj = Module.P11Module.CreateObject(session.HSession,
                                                     P11Object.GetAssignedAttributes(certificateTemplate));
                GC.KeepAlive(certificateTemplate);
            }
            // Reads the new handle back as an object and adds it to the cached certificate list.
            var creator = new P11ObjectCreator<X509PublicKeyCertificate>(session, hObj);
            obj = creator.Create();
            CertificateObjects.Add(obj);
        }

        /// <summary>
        /// Извлекает из ключа openssl X и Y компоненты публичного ключа.
        /// </summary>
        /// <param name="keyInfo">Информация из сертификата в формате openssl</param>
        /// <param name="privKeyLengthBits">Длина приватного ключа в битах</param>
        /// <param name="x">Возвращает x компоненту публичного ключа.</param>
        /// <param name="y">Возвращает y компоненту публичного ключа.</param>
        /// <returns>Возвращает ECPublicKeyParameters, из которого можно вытащить информацию о public key.</returns>
        ECPublicKeyParameters GetGostR3410x2012_PublicKey(SubjectPublicKeyInfo keyInfo, int privKeyLengthBits, out byte[] x, out byte[] y)
        {
            // Only an IOException from parsing is turned into an ArgumentException. Content that
            // is not an octet string fails the cast.
            Asn1OctetString publicKeyOctets;
            try
            {
                publicKeyOctets = (Asn1OctetString)keyInfo.ParsePublicKey();
            }
                
            catch (IOException)
            {
                throw new ArgumentException("invalid info structure in GOST3410 public key");
            }

            // The octet string holds X and then Y, each bits/8 bytes long; for 256 bits that is 32
            // + 32 bytes. Too short a buffer makes BlockCopy throw.
            var keyLengthBytes = privKeyLengthBits / 8;
            var publicKeyBytes = publicKeyOctets.GetOctets();
            x= new byte[keyLengthBytes];
            y = new byte[keyLengthBytes];
            Buffer.BlockCopy(publicKeyBytes,0,x,0,x.Length);
            Buffer.BlockCopy(publicKeyBytes,x.Length, y, 0, y.Length);

            var publicKeyParameters = Gost3410PublicKeyAlgParameters.GetInstance(keyInfo.AlgorithmID.Parameters);
            
            var paramSet = publicKeyParameters.PublicKeyParamSet;
            var ecP = ECGost3410NamedCurves.GetByOidX9(paramSet);
            // An unknown parameter set returns null, but x and y have already been filled.
            if (ecP == null)
                return null;

            // The coordinates are read as little-endian: each is reversed before building a
            // positive BigInteger.
            var xCoordinate = new BigInteger(1, x.Reverse().ToArray());
            var yCoordinate = new BigInteger(1, y.Reverse().ToArray());
            var q = ecP.Curve.CreatePoint(xCoordinate, yCoordinate);

            return new ECPublicKeyParameters("ECGOST3410", q, paramSet);
        }

        Key[] getMatchedGostKeys (CKK keyType, byte[] x, byte[] y)
        {
            // Matches against the concatenation X then Y; for example, two 32-byte coordinates
            // form a 64-byte value. Only cached public keys of the given key type are searched.
            var val = new byte[x.Length + y.Length];
            Buffer.BlockCopy(x, 0, val, 0, x.Length);
            Buffer.BlockCopy(y, 0, val, x.Length, y.Length);
            var matchedKeys = KeyObjects.Where(k => k is GostPublicKey
                                                    && k.KeyType.KeyType == keyType
                                                    && ((GostPublicKey)k).Value.Value.SequenceEqual(val)).ToArray();
            return matchedKeys;
        }

        Key[] getMatchedGostEcDsaKeys(byte[] val)
        {
            // Compares the whole encoding with the ValueBytes of each cached EC public key of key
            // type EC.
            var matchedKeys = KeyObjects.Where(k =>
            {
                var key = k as GostEcDsaPublicKey;
                return key != null &&
                       key.KeyType.KeyType == CKK.EC &&
                       key.ValueBytes.SequenceEqual(val);
            }
            ).ToArray();
            return matchedKeys;
        }
        /// Import certificate 
        public void ImportCertificate(string certificateFileName, bool isTrusted)
        {
            // Reads the whole file and passes its bytes to the byte overload.
            ImportCertificate(File.ReadAllBytes(certificateFileName), isTrusted);
        }

        public void ImportP12Certificates(string certificateFileName, string password)
        {
            // Requires an open session. The cached lists are not updated, so refresh afterwards to
            // see the imported objects.
            Module.P11Module.LoadP12Certificate(session.HSession,
                File.ReadAllBytes(certificateFileName),
                password);
        }

        public X509PublicKeyCertificate[] GetExpiringCertificates(TimeSpan expirationThreshold)
        {
            // Works on the cached list. Certificates that have already expired give a negative
            // span, so they are always included. Example: with a 30-day threshold, a certificate
            // ending in 10 days is returned.
            return
                CertificateObjects.Where(
                    c => new X509Certificate2(c.Value.Value).NotAfter - DateTime.Today <= expirationThreshold)
                    .ToArray();
        }

        public IEnumerable<X509PublicKeyCertificate> GetExpiringCertificatesIncludeCryptoPro(TimeSpan expirationThreshold)
        {
            // An iterator: nothing runs until enumeration, and the container certificates are
            // fetched from the module during enumeration. Token certificates count as expiring by
            // their own validity or by their private key usage period.
            foreach(var c in CertificateObjects.Where(c =>
                    {
                        var cert = new X509Certificate2(c.Value.Value);
                        return IsCertificateExpiring(cert, expirationThreshold) ||
                               IsPrivKeyExpiring(cert, expirationThreshold);
                    }
                ))
            {
                yield return c; 
            }

            // Requires CryptoProContainerNames to have been filled. Containers with no certificate
            // are skipped.
            foreach (var containerName in CryptoProContainerNames)
            {
                var cert = GetCryptoProCertificate(containerName);

                if (cert == null)
                    continue;

                var c = new X509Certificate2(cert);
                if (IsCertificateExpiring(c, expirationThreshold) || IsPrivKeyExpiring(c, expirationThreshold))
                {
                    // The returned wrapper is a new object holding only the certificate bytes; it
                    // is not stored on the token.
                    var xC = new X509PublicKeyCertificate ();
                    xC.Value.Value = cert;
                    yield return xC;
                }
            }
        }

        public void DeleteKeyPair(KeyPair pair)
        {            
            if (pair != null)
            {
                P11Object obj;
                if (pair.PublicKey != null)
                {
                    // Single throws unless the handle appears exactly once in the cache, for
                    // example after Close has emptied the lists. The public key is deleted before
                    // the private key is looked up, so a failure on the private key leaves the
                    // public key already gone.
                    obj = KeyObjects.Single(d => d.HObj == pair.PublicKey.HObj);
                    DeleteObject(obj);
                }
                    
                if (pair.PrivateKey != null)
                {
                    obj = KeyObjects.Single(d => d.HObj == pair.PrivateKey.HObj);
                    DeleteObject(obj);
                }
            }
        }

        public void DeleteContainer(KeyPair pair, Certificate certificate)
        {
            // The key pair is removed before the certificate, and each lookup uses Single on the
            // cache.
            DeleteKeyPair(pair);
            if (certificate != null)
            {
                var obj =
                    CertificateObjects.Single(
                        d => d.HObj == certificate.HObj);
                DeleteObject(obj);
            }
        }

        public void RenameContainer(KeyPair pair, Certificate certificate, string newLabel)
        {
            // The private key, public key and certificate are each renamed and saved in turn. A
            // failed save restores only that object's in-memory label and rethrows; objects saved
            // earlier keep the new label on the device.
            if (pair != null)
            {
                if (pair.PrivateKey != null)
                {
                    var pk = KeyObjects.Single(k => k.HObj == pair.PrivateKey.HObj);
                    var oldLabel = pk.Label.Value;
                    pk.Label.Value = newLabel.ToCharArray();
                    try
                    {
                        SaveObject(pk);
                    }
                    catch
                    {
                        pk.Label.Value = oldLabel;
                        throw;
                    }
                }
                if (pair.PublicKey != null)
                {
                    var pk = KeyObjects.Single(k => k.HObj == pair.PublicKey.HObj);
                    var oldLabel = pk.Label.Value;
                    pk.Label.Value = newLabel.ToCharArray();
                    try
                    {
                        SaveObject(pk);
                    }
                    catch
                    {
                        pk.Label.Value = oldLabel;
                        throw;
                    }
                }
            }
            if (certificate != null)
            {
                var cert =
                    CertificateObjects.Single(
                        c => c.HObj == certificate.HObj);
                var oldLabel = cert.Label.Value;
                cert.Label.Value = newLabel.ToCharArray();
                try
                {
                    SaveObject(cert);
                }
                catch
                {
                    cert.Label.Value = oldLabel;
                    throw;
                }
            }
        }

        public byte[] Pkcs7Sign (byte[] data, Certificate certificate, uint flags)
        {
            // Opens a session if none exists but does not log in.
            if (session == null)
                session = OpenSession (false);
            return session.Pkcs7Sign(data, certificate, flags);
        }

        public ICollection<byte[]> Pkcs7FastSign(ICollection<byte[]> data, Certificate certificate, uint flags)
        {
            if (session == null)
                session = OpenSession (false);
            return session.Pkcs7FastSign(data, certificate, flags);
        }

        public void SolrodorPkcs7VerifyEx(byte[] pkcs7Data, byte[] data, string crlDirectoryPath)
        {
            byte[][] crls = null;
            uint[] crlLengths = null;
            // An empty or null path means offline verification with no CRLs passed.
            var offline = string.IsNullOrEmpty(crlDirectoryPath);

            // Online verification needs an existing directory that contains at least one .crl
            // file. Each file is read whole into crls, with its length at the same index in
            // crlLengths; for example, two files give two-element arrays.
            if (!offline)
            {
                if(!Directory.Exists(crlDirectoryPath))
                {
                    throw new DirectoryNotFoundException(crlDirectoryPath);
                }
                var directoryInfo = new DirectoryInfo(crlDirectoryPath);
                var files = directoryInfo.GetFiles("*.crl");
                if (files.Length == 0)
                {
                    throw new FileNotFoundException(String.Format("No CRL files found in given directory: {0}", crlDirectoryPath));
                }
                crlLengths = new uint[files.Length];
                crls = new byte[files.Length][];
                for (var i = 0; i < files.Length; i++)
                {
                    using(FileStream stream = files[i].OpenRead())
                    {
                        crlLengths[i] = (uint)stream.Length;
                        crls[i] = new byte[stream.Length];
                        stream.Read(crls[i], 0, (int)stream.Length);
                    }
                }
            }

            if (session == null)
                session = OpenSession(false);

            Module.P11Module.SolrodorPkcs7VerifyEx(session.HSession, pkcs7Data, data, crls, crlLengths, offline);
        }

        public bool IsSmSupported()
        {
            // Any nonzero result means supported.
            return Module.P11Module.SolrodorCheckSm(slot_.SlotId) != 0;
        }

        public void SolrodorEnroll()
        {
            if (session == null)
                session = OpenSession(false);
            Module.P11Module.SolrodorEnroll(session.HSession);
        }

        public List<HistoryEntry> GetHistory()
        {
            // Opens a session if needed. The raw buffer is cut into fixed-size records; for
            // example, a buffer three records long gives three entries. A null buffer returns
            // null, not an empty list.
            if (session == null)
                session = OpenSession(false);
            var rawHistory = Module.P11Module.GetHistory(session.HSession);
            List<HistoryEntry> result = null;

            if (rawHistory != null)
            {
                result = new List<HistoryEntry>(rawHistory.Length / HistoryEntry.RawHistoryEntrySize);
                for (int i = 0; i < rawHistory.Length; )
                {
                    result.Add(new HistoryEntry(Utils.SubArray(rawHistory, i, HistoryEntry.RawHistoryEntrySize)));
                    i += HistoryEntry.RawHistoryEntrySize;
                }
            }
            return result;
        }

        public void RefreshHistory()
        {
            // The old list is cleared in place, so anyone holding it sees it empty before the
            // reference is replaced.
            if(cachedHistory != null)
            {
                cachedHistory.Clear();
            }
            cachedHistory = GetHistory();
        }

        #region Private Methods

        private Session OpenSession(bool readOnly)
        {
            // Every caller in this class passes false, so the session is always read-write. The
            // session is given this Token, which CreateCertificateRequest reads back through
            // session.Token.
            return new Session(this, slot_.Module.P11Module.OpenSession(slot_.SlotId, 0, readOnly));
        }

        IEnumerable<P11Object> GetObjects(params P11Attribute[] objectClasses)
        {
            var all = new List<P11Object>();
            // workaround for hasp token: 
            // session is invalidated after first failed login,
            // we open another session here to check if we are
            // already logged in
            for (var trycount = 0; trycount < 5; trycount++)
            {
                if (session == null)
                    session = OpenSession(false);

                try
                {
                    session.FindObjectsInit(objectClasses);
                    break;
                }
                catch (TokenException e)
                {
                    if (e.ErrorCode == CKR.SESSION_HANDLE_INVALID)
                    {
                        // this.session may be null
                        session = null;
                    }
                    if (trycount == 4)
                        throw;
                }
            }

            P11Object[] objs;
            // Objects are fetched one at a time until an empty batch ends the search; null entries
            // are skipped. The search state lives on the shared session, so FindObjectsFinal must
            // run before another search starts.
            do
            {
                objs = session.FindObjects(1);
                all.AddRange(objs.Where(o => o != null));
            } while (objs.Length != 0);
            session.FindObjectsFinal();
            return all;
        }

        private void AddKeyUsagesToExtensions(List<String> extensions, KeyUsage keyUsage)
        {
            // A null usage adds nothing. Otherwise the set bits become names joined by ", "; for
            // example, DigitalSignature plus NonRepudiation gives "digitalSignature,
            // nonRepudiation". The triple is added even when no bit is set, with an empty value.
            if (keyUsage != null)
            {
                List<String> keyUsages = new List<string>();
                if ((keyUsage.IntValue & KeyUsage.DigitalSignature) == KeyUsage.DigitalSignature)
                {
                    keyUsages.Add("digitalSignature");
                }
                if ((keyUsage.IntValue & KeyUsage.NonRepudiation) == KeyUsage.NonRepudiation)
                {
                    keyUsages.Add("nonRepudiation");
                }
                if ((keyUsage.IntValue & KeyUsage.KeyEncipherment) == KeyUsage.KeyEncipherment)
                {
                    keyUsages.Add("keyEncipherment");
                }
                if ((keyUsage.IntValue & KeyUsage.DataEncipherment) == KeyUsage.DataEncipherment)
                {
                    keyUsages.Add("dataEncipherment");
                }
                if ((keyUsage.IntValue & KeyUsage.KeyAgreement) == KeyUsage.KeyAgreement)
                {
                    keyUsages.Add("keyAgreement");
                }
                if ((keyUsage.IntValue & KeyUsage.KeyCertSign) == KeyUsage.KeyCertSign)
                {
                    keyUsages.Add("keyCertSign");
                }
                if ((keyUsage.IntValue & KeyUsage.CrlSign) == KeyUsage.CrlSign)
                {
                    keyUsages.Add("cRLSign");
                }
                if ((keyUsage.IntValue & KeyUsage.EncipherOnly) == KeyUsage.EncipherOnly)
                {
                    keyUsages.Add("encipherOnly");
                }
                if ((keyUsage.IntValue & KeyUsage.DecipherOnly) == KeyUsage.DecipherOnly)
                {
                    keyUsages.Add("decipherOnly");
                }
                extensions.Add("keyUsage");
                extensions.Add(String.Join(", ", keyUsages.ToArray()));
                extensions.Add("1");
            }
        }

        bool canSetPinPolicy(int pinChangePeriod, Profile profile)
        {
            // A period of zero or less never creates a policy.
            if (pinChangePeriod <= 0)
                return false;
            
            return profile == null || !profile.IsDefaultPin();
        }
        
        void setPinPolicy(int pinChangePeriod)
        {
            // Logs in with a fixed PIN literal. The change date is set to today minus the period,
            // so right away DaysForUserPinExpiration is 0 and the PIN counts as expired; for
            // example, a 30-day period gives a date 30 days back plus 30, which is today. Logout
            // runs in the finally block, but the session stays open.
            Login(Utils.GetSecureString("12345678"));
            try
            {
                CreateObject(new PinPolicy(pinChangePeriod, DateTime.Today.AddDays(-pinChangePeriod)));
            }
            finally
            {
                Logout();
            }
        }
        //Helper function to extract PIN Policy Object from cached data objects
        void extractPinPolicyObject()
        {
            //try to find PIN policy object
            PinPolicyDataObject = DataObjects.FirstOrDefault(o => o is PinPolicy) as PinPolicy;
            //and remove it from the list
            if (PinPolicyDataObject != null)
                DataObjects.Remove(PinPolicyDataObject);
        }

        private void clearCachedHistory()
        {
            // Clears the list's contents as well as the reference, so holders of the old list see
            // it empty.
            if (cachedHistory != null)
            {
                cachedHistory.Clear();
                cachedHistory = null;
            }
        }

        static bool IsCertificateExpiring (X509Certificate2 cert, TimeSpan expirationThreshold)
        {
            // Measured from local today's midnight; a certificate that has already expired gives a
            // negative span and counts as expiring.
            return cert.NotAfter - DateTime.Today <= expirationThreshold;
        }

        /// <summary>
        /// A certificate without the private key usage period extension is never reported.
        /// Otherwise the period's NotAfter is compared with today in the same way as
        /// IsCertificateExpiring.
        /// </summary>
        static bool IsPrivKeyExpiring (X509Certificate2 cert, TimeSpan expirationThreshold)
        {
            //Проверяем privateKeyUsagePeriod
            var e = cert.Extensions[X509Extensions.PrivateKeyUsagePeriod.Id];
            if (e == null)
                return false;
            var p = PrivateKeyUsagePeriod.GetInstance(
                Asn1Object.FromByteArray(e.RawData));
            var privKeyExpired = p.NotAfter.ToDateTime() - DateTime.Today <= expirationThreshold;
            return privKeyExpired;
        }
        #endregion
    }
}
