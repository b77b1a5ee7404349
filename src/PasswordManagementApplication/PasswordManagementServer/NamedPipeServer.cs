/*
 * Serves a named pipe in message mode. Each complete incoming message is passed to the message
 * processor, and the reply is written back on the same connection. Start launches one listening
 * task; when that task accepts a client it calls Start again, so a new server instance waits for
 * the next client while earlier ones serve theirs. All tasks share one cancellation token. Dispose
 * cancels it, waits for every recorded task, then releases the token.
 */
using PasswordManagementCommon;

using Serilog;

using System;
using System.Collections.Generic;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace PasswordManagementServer
{
    internal class NamedPipeServer : IDisposable
    {
        private readonly Encoding _encoding;
        private readonly IMessageProcessor _messageProcessor;
        private readonly string _pipeName;
        /// <summary>
        /// Every connection task ever started is added here so that Dispose can wait on it. Entries
        /// are never removed.
        /// </summary>
        private readonly ICollection<Task> _serverTasks = new List<Task>();
        private readonly CancellationTokenSource _tokenSource = new CancellationTokenSource();

        public NamedPipeServer(IMessageProcessor messageProcessor, string pipeName, Encoding encoding)
        {
            _messageProcessor = messageProcessor ?? throw new ArgumentNullException(nameof(messageProcessor));
            _pipeName = pipeName ?? throw new ArgumentNullException(nameof(pipeName));
            _encoding = encoding ?? throw new ArgumentNullException(nameof(encoding));
        }

        public void Dispose()
        {
            try
            {
                // Cancel can throw AggregateException from registered callbacks. It is swallowed
                // so the tasks are still waited on below.
                _tokenSource.Cancel();
            }
            catch (AggregateException)
            {
            }

            foreach (var task in _serverTasks)
            {
                // https://devblogs.microsoft.com/pfxteam/do-i-need-to-dispose-of-tasks/
                using (task)
                {
                    // Wait rethrows a task's failure wrapped in AggregateException. Cancellation
                    // and disposal exceptions are caught inside HandleConnection, so those tasks
                    // complete normally.
                    task.Wait();
                }
            }

            _tokenSource?.Dispose();
        }

        public void Start()
        {
            _serverTasks.Add(HandleConnection());
        }

        private async Task HandleConnection()
        {
            try
            {
                var pipeSecurity = new PipeSecurity();
                // Any user gets read/write access to the pipe, and the current user is then given
                // full control.
                var pipeAccessRule = new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.WorldSid, null), PipeAccessRights.ReadWrite, AccessControlType.Allow);

                pipeSecurity.AddAccessRule(pipeAccessRule);
                using (var identity = WindowsIdentity.GetCurrent())
                {
                    pipeAccessRule = new PipeAccessRule(identity.User ?? throw new InvalidOperationException(), PipeAccessRights.FullControl, AccessControlType.Allow);

                    // Allow the current user to have full control over the pipe
                    pipeSecurity.AddAccessRule(pipeAccessRule);
                }

                // MaxAllowedServerInstances lets many server streams share the pipe name, giving
                // each client its own stream. Zero buffer sizes leave buffer sizing to the system.
                using (var stream = new NamedPipeServerStream(_pipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances
                                                            , PipeTransmissionMode.Message, PipeOptions.Asynchronous, 0, 0, pipeSecurity))
                {
                    // Cancellation while waiting throws OperationCanceledException, which the
                    // handler below absorbs.
                    await stream.WaitForConnectionAsync(_tokenSource.Token);
                    if (_tokenSource.IsCancellationRequested)
                    {
                        return;
                    }

                    // start another task to handle the next connection
                    Start();

                    while (!_tokenSource.IsCancellationRequested)
                    {
                        using (var inputBuffer = new MessageBuffer(_encoding))
                        {
                            do
                            {
                                // A message longer than the buffer arrives in several reads, and
                                // the loop continues until IsMessageComplete. A zero-byte read
                                // means the client closed the pipe, so the task ends and the
                                // stream is disposed.
                                var readBytes = await stream.ReadAsync(inputBuffer.Buffer, 0, inputBuffer.Buffer.Length, _tokenSource.Token);
                                if (_tokenSource.IsCancellationRequested || readBytes == 0)
                                {
                                    return;
                                }

                                inputBuffer.AddToStream(readBytes);
                            }
                            while (!stream.IsMessageComplete);

                            // Empty messages get no reply, and the connection waits for the next
                            // one.
                            if (inputBuffer.Message.Length <= 0)
                            {
                                continue;
                            }

                            // JsonConvert.ToString logs the message as a quoted JSON literal, so
                            // tabs and other control characters show escaped.
                            Log.Verbose("Incoming message: {message}", Newtonsoft.Json.JsonConvert.ToString(inputBuffer.Message));
                            var outMessage = _messageProcessor.Process(inputBuffer.Message);
                            Log.Verbose("Outgoing message: {length} characters", outMessage.Length);
                            var output = _encoding.GetBytes(outMessage);
                            // The reply is written in one call, and the loop then reads the next
                            // message on the same connection.
                            await stream.WriteAsync(output, 0, output.Length, _tokenSource.Token);
                        }
                    }
                }
            }
            catch (ObjectDisposedException)
            {
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error creating server stream");
                // Other failures are logged and rethrown. This faults the task, which surfaces
                // when Dispose waits on it.
                throw;
            }
        }
    }
}
