using System;
using System.IO;
using System.Text;

namespace PasswordManagementCommon
{
    /// <summary>
    /// Gathers the bytes of one pipe message, read a buffer at a time, and gives them back as a string.
    /// </summary>
    public sealed class MessageBuffer : IDisposable
    {
        private readonly Encoding _encoding;
        private readonly MemoryStream _stream = new MemoryStream();

        public MessageBuffer(Encoding encoding)
        {
            _encoding = encoding ?? throw new ArgumentNullException(nameof(encoding));
        }

        public byte[] Buffer { get; } = new byte[4096];

        /// <summary>
        /// GetBuffer returns the whole backing array, which can be longer than the data, so only
        /// Length bytes are decoded. Decoding everything at once keeps intact a character split
        /// between two reads.
        /// </summary>
        public string Message => _encoding.GetString(_stream.GetBuffer(), 0, (int) _stream.Length);

        public void AddToStream(int count)
        {
            _stream.Write(Buffer, 0, count);
        }

        public void Dispose()
        {
            _stream.Dispose();
        }
    }
}
