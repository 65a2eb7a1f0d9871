/*
 * Serialises a WarningPnputilException with BinaryFormatter and reads it back, checking that both
 * the message and the type and message of the inner exception survive.
 */
using System;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using WixDorsarioExtension.InstallWudfDriver;
using Xunit;

namespace Security.Tests
{
    public class WarningPnputilExceptionTests
    {
        [Fact]
        public void BinarySerializationKeepsMessageAndInner()
        {
            var bf = new BinaryFormatter();
            using (var ms = new MemoryStream())
            {
                bf.Serialize(ms, new WarningPnputilException("warn", new InvalidOperationException("inner")));
                // The stream is rewound so that deserialisation reads from the start of what was
                // just written.
                ms.Position = 0;
                var e = (WarningPnputilException)bf.Deserialize(ms);
                Assert.Equal("warn", e.Message);
                Assert.IsType<InvalidOperationException>(e.InnerException);
                Assert.Equal("inner", e.InnerException.Message);
            }
        }
    }
}
