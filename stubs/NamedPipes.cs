// Stand-in for Windows named pipes, compiled where the OS is not Windows: Mono on Linux has no message mode
// and no WindowsIdentity. NamedPipeServerStream here runs over Mono's own pipe stream in byte mode (a Unix
// socket at /tmp/CoreFxPipe_<pipe name>) with one message a line; pipe security and buffer sizes have no
// meaning there. Name lookup in namespace PasswordManagementServer finds these before System.IO.Pipes.
using System;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;

namespace PasswordManagementServer
{
    internal sealed class NamedPipeServerStream : IDisposable
    {
        public const int MaxAllowedServerInstances = System.IO.Pipes.NamedPipeServerStream.MaxAllowedServerInstances;

        private readonly byte[] _received = new byte[4096];
        private readonly System.IO.Pipes.NamedPipeServerStream _stream;
        private int _start;
        private int _end;

        public NamedPipeServerStream(string pipeName, PipeDirection direction, int maxNumberOfServerInstances, PipeTransmissionMode transmissionMode,
                                     PipeOptions options, int inBufferSize, int outBufferSize, PipeSecurity pipeSecurity)
        {
            // Byte mode is always used, and pipe security and buffer sizes are ignored. The
            // System.IO.Pipes constructor applies all of these.
            _stream = new System.IO.Pipes.NamedPipeServerStream(pipeName, direction, maxNumberOfServerInstances, PipeTransmissionMode.Byte, options);
        }

        public bool IsMessageComplete { get; private set; }

        public void Dispose()
        {
            _stream.Dispose();
        }

        /// <summary>
        /// Hands back bytes of the current line, without its '\n'; IsMessageComplete is true once the line is used up.
        /// </summary>
        public async Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
        {
            if (_start == _end)
            {
                _start = 0;
                _end = await _stream.ReadAsync(_received, 0, _received.Length, cancellationToken);
            }

            var lineEnd = Array.IndexOf(_received, (byte) '\n', _start, _end - _start);
            var read = Math.Min(count, (lineEnd < 0 ? _end : lineEnd) - _start);
            Buffer.BlockCopy(_received, _start, buffer, offset, read);
            _start += read;
            IsMessageComplete = _start == lineEnd;
            if (IsMessageComplete)
            {
                _start++;
            }

            return read;
        }

        /// <summary>
        /// Mono's pipe looks at the token only before it starts to wait; here a cancellation closes the pipe.
        /// </summary>
        public async Task WaitForConnectionAsync(CancellationToken cancellationToken)
        {
            using (cancellationToken.Register(_stream.Dispose))
            {
                try
                {
                    await _stream.WaitForConnectionAsync(cancellationToken);
                }
                catch (Exception) when (cancellationToken.IsCancellationRequested)
                {
                    throw new OperationCanceledException(cancellationToken);
                }
            }
        }

        public async Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
        {
            var line = new byte[count + 1];
            Buffer.BlockCopy(buffer, offset, line, 0, count);
            // Every write gets a '\n' appended, which a real message-mode write does not add.
            line[count] = (byte) '\n';
            await _stream.WriteAsync(line, 0, line.Length, cancellationToken);
        }
    }

    internal sealed class WindowsIdentity : IDisposable
    {
        /// <summary>
        /// The SID of the Unix user that the process runs as.
        /// </summary>
        public SecurityIdentifier User { get; } = new SecurityIdentifier("S-1-22-1-" + getuid());

        public static WindowsIdentity GetCurrent()
        {
            return new WindowsIdentity();
        }

        public void Dispose()
        {
        }

        [DllImport("libc")]
        private static extern uint getuid();
    }
}
