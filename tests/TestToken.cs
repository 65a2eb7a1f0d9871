using System;
using System.IO;
using System.Linq;
using System.Text;
using Net.Sf.Pkcs11;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Security.Tests
{
    /// SoftHSM2 behind the stand-in library, on a token folder of the test run's own; each test takes a new token.
    static class TestToken
    {
        public const string SoPin = "87654321";
        public const string UserPin = "12345678";
        static readonly string dir = Path.Combine(Path.GetTempPath(), "security-tests-" + Guid.NewGuid().ToString("N"));
        static readonly Lazy<Module> module = new Lazy<Module>(() =>
        {
            Directory.CreateDirectory(Path.Combine(dir, "tokens"));
            File.WriteAllText(Path.Combine(dir, "softhsm2.conf"),
                "directories.tokendir = " + Path.Combine(dir, "tokens") + "\nobjectstore.backend = file\nlog.level = ERROR\n");
            Environment.SetEnvironmentVariable("SOFTHSM2_CONF", Path.Combine(dir, "softhsm2.conf"));
            Environment.SetEnvironmentVariable("SOLRODOR_STATE_DIR", Path.Combine(dir, "state"));
            return Module.GetInstance();
        });

        public static Module Module { get { return module.Value; } }

        /// The stand-in's folder for the token's vendor state.
        public static string StateDir(Token token)
        {
            var serial = Encoding.ASCII.GetString(Module.P11Module.GetTokenInfo(token.TokenId).serialNumber).Trim();
            return Path.Combine(dir, "state", serial);
        }

        /// A token that is not initialised yet.
        public static Token Blank()
        {
            return new Token(Module.GetSlotList(true).First(s => !new Token(s).TokenInfo.TokenInitialized));
        }

        /// An initialised token with the user PIN set, logged in as the user.
        public static Token LoggedIn()
        {
            var token = Blank();
            token.InitToken(SoPin.GetSecureString(), "test");
            token.UnlockUserPin(SoPin.GetSecureString(), UserPin.GetSecureString());
            token.Login(UserPin.GetSecureString());
            return token;
        }
    }
}
