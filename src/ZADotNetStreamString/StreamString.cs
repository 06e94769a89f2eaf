using System.IO;
using System.Text;

namespace ZADotNetStreamString
{
    // Defines the data protocol for reading and writing strings on our stream.
    public class StreamString
    {
        private Stream ioStream;
        private UnicodeEncoding streamEncoding;

        public StreamString(Stream ioStream)
        {
            this.ioStream = ioStream;
            streamEncoding = new UnicodeEncoding();
        }

        public string ReadString()
        {
            // Length prefix is two bytes, high byte first, counting bytes rather than characters;
            // a 300-byte payload arrives as 1 then 44.
            // A stream that ends before the prefix is complete yields null.
            int high = ioStream.ReadByte();
            int low = ioStream.ReadByte();
            if (high < 0 || low < 0)
            {
                return null;
            }
            int len = high * 256 + low;
            var inBuffer = new byte[len];
            // A stream may deliver the payload in several reads.
            int offset = 0, count;
            while (offset < len && (count = ioStream.Read(inBuffer, offset, len - offset)) > 0)
            {
                offset += count;
            }

            return streamEncoding.GetString(inBuffer);
        }

        public int WriteString(string outString)
        {
            byte[] outBuffer = streamEncoding.GetBytes(outString);
            int len = outBuffer.Length;
            // Two bytes cannot hold more than 65535, so longer payloads are cut to that size.
            if (len > ushort.MaxValue)
            {
                len = ushort.MaxValue;
            }
            ioStream.WriteByte((byte)(len / 256));
            ioStream.WriteByte((byte)(len & 255));
            ioStream.Write(outBuffer, 0, len);
            ioStream.Flush();

            return len + 2;
        }
    }
}
