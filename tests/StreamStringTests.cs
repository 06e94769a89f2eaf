/*
 * Tests StreamString, which frames each string as a two-byte, high-byte-first payload length
 * followed by the payload. The tests cover a handshake over a named pipe, the prefix layout,
 * reading when a stream hands back short chunks, and cutting of oversized payloads.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Threading.Tasks;
using Xunit;
using ZADotNetStreamString;

namespace Tests
{
    public class StreamStringTests
    {
        // Hands out at most 7 bytes a read, as a pipe may.
        private class ChunkedStream : MemoryStream
        {
            public ChunkedStream(byte[] bytes) : base(bytes) { }

            /// <summary>
            /// ReadString must keep reading until the full payload has arrived, or the chunked
            /// round trip below fails.
            /// </summary>
            public override int Read(byte[] buffer, int offset, int count) => base.Read(buffer, offset, Math.Min(count, 7));
        }

        [Fact]
        public async Task ClickReportCrossesThePipeAfterTheHandshake()
        {
            // A fresh GUID keeps each run's pipe name unique.
            string name = "ToastTestPipe" + Guid.NewGuid().ToString("N");
            using (var server = new NamedPipeServerStream(name, PipeDirection.InOut))
            {
                // WaitForConnection blocks until a client connects, so the server runs on a worker
                // thread.
                Task<string> serverSide = Task.Run(() =>
                {
                    server.WaitForConnection();
                    var strm = new StreamString(server);
                    // The server writes first and the client reads first, so neither side waits on
                    // the other.
                    strm.WriteString("{E05951AE-422B-4e96-8FF5-CBCEF49C0E5F}");
                    return strm.ReadString();
                });

                using (var client = new NamedPipeClientStream(".", name, PipeDirection.InOut, PipeOptions.None, System.Security.Principal.TokenImpersonationLevel.Impersonation))
                {
                    client.Connect(15000);
                    var strm = new StreamString(client);
                    Assert.Equal("{E05951AE-422B-4e96-8FF5-CBCEF49C0E5F}", strm.ReadString());
                    strm.WriteString("<Toast>;<Analyze>;0123456789abcdef0123456789abcdef");
                }

                Assert.Equal("<Toast>;<Analyze>;0123456789abcdef0123456789abcdef", await serverSide);
            }
        }

        [Fact]
        public void LengthPrefixIsTwoBytesHighFirst()
        {
            var stream = new MemoryStream();
            string text = new string('a', 150);

            // 150 chars become 300 payload bytes, two per char, plus 2 prefix bytes gives the 302
            // returned.
            Assert.Equal(302, new StreamString(stream).WriteString(text));

            byte[] bytes = stream.ToArray();
            Assert.Equal(302, bytes.Length);
            // 300 = 1 × 256 + 44.
            Assert.Equal(new byte[] { 1, 44 }, bytes.Take(2));

            // Rewind so the reader starts at the prefix.
            stream.Position = 0;
            Assert.Equal(text, new StreamString(stream).ReadString());
            Assert.Equal(text, new StreamString(new ChunkedStream(bytes)).ReadString());
        }

        [Fact]
        public void PayloadOver65535BytesIsCut()
        {
            var stream = new MemoryStream();

            // 35000 chars would be 70000 bytes; the payload is cut to 65535, plus 2 prefix bytes
            // gives 65537.
            Assert.Equal(65537, new StreamString(stream).WriteString(new string('a', 35000)));

            byte[] bytes = stream.ToArray();
            Assert.Equal(65537, bytes.Length);
            Assert.Equal(new byte[] { 255, 255 }, bytes.Take(2));
        }
    }
}
