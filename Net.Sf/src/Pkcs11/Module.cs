/*
 * Keeps one initialised P11Module per process behind a lock: the first GetInstance creates and
 * initialises it, later calls return the same Module, and GetSlotList wraps the library's slot ids
 * into Slot objects bound to this module.
 */
using System;
using System.Linq;
using Net.Sf.Pkcs11.Wrapper;

namespace Net.Sf.Pkcs11
{
    /// <summary>
    /// The token's PKCS#11 library, initialised once for the process.
    /// </summary>
    public class Module
    {
        private static Module instance;
        private static readonly object sync = new object();

        private Module(P11Module p11Module)
        {
            P11Module = p11Module;
        }

        public P11Module P11Module { get; private set; }

        /// <exception cref="SmartCardServiceException">The token library can't be reached.</exception>
        public static Module GetInstance()
        {
            lock (sync)
            {
                if (instance == null)
                {
                    var p11Module = new P11Module();
                    try
                    {
                        p11Module.Initialize();
                    }
                    catch (Exception e)
                    {
                        // A missing library, a missing entry point or a token error becomes
                        // SmartCardServiceException; instance stays null, so the next call tries
                        // to initialise again.
                        if (e is DllNotFoundException || e is EntryPointNotFoundException || e is TokenException)
                            throw new SmartCardServiceException(e);
                        throw;
                    }
                    instance = new Module(p11Module);
                }
                return instance;
            }
        }

        public Slot[] GetSlotList(bool tokenPresent)
        {
            return P11Module.GetSlotList(tokenPresent).Select(id => new Slot(this, id)).ToArray();
        }
    }
}
