/*
 * Runs a NamedPipeServer over a MessageProcessor and talks to it as a client: each message goes
 * out as a line ending in a newline, and each reply is read back as one line. The first test
 * checks the version, password and unknown-command replies on one connection. The second checks
 * that disposing the server finishes while a client is still connected.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using PasswordManagementCommon;

using System;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading.Tasks;

using Xunit;

// The tests share the service's userinfo.json and servers, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PasswordManagementServer.Tests
{
    public class NamedPipeServerTests
    {
        [Fact]
        public void AnswersMessagesOnItsPipe()
        {
            const string pipeName = "PasswordManagementServerTests";
            using (var server = new NamedPipeServer(new MessageProcessor(), pipeName, Constants.PIPE_ENCODING))
            {
                server.Start();
                using (var client = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut))
                {
                    client.Connect(10000);
                    var reader = new StreamReader(client, Constants.PIPE_ENCODING);
                    // UTF8Encoding(false) writes no byte-order mark; Encoding.UTF8 would put one
                    // in front of the first message.
                    var writer = new StreamWriter(client, new UTF8Encoding(false)) { AutoFlush = true };
                    string Send(string message)
                    {
                        writer.Write(message + "\n");
                        return reader.ReadLine();
                    }

                    var version = Send("GetVersion\tMariaDb").Split('\t');
                    Assert.Equal("True", version[0]);
                    Assert.Equal("Brimerel Password Management Engine", version[1]);
                    Assert.True(Version.Parse(version[2]) > new Version(0, 0));

                    var store = JObject.Parse(File.ReadAllText(MessageProcessor.PasswordFilePath));
                    // The expected reply is built from the password file itself: True, a tab, then
                    // the stored password as a JSON string literal.
                    Assert.Equal("True\t" + JsonConvert.ToString((string) store["RabbitMq"]["guest"]), Send("GetPassword\tRabbitMq\tguest"));

                    // The misspelled command must fail with a serialized ArgumentException in the
                    // second field, and the next message on the same connection must still get an
                    // answer.
                    var unknown = Send("GetPasword\tRabbitMq\tguest").Split('\t');
                    Assert.Equal("False", unknown[0]);
                    Assert.Equal("System.ArgumentException", (string) JObject.Parse(unknown[1])["ClassName"]);
                    Assert.StartsWith("True\t", Send("GetVersion\tRabbitMq"));
                }
            }
        }

        [Fact]
        public void StopsWhileAClientIsConnected()
        {
            const string pipeName = "PasswordManagementServerTests";
            // The server is not in a using block: the test disposes it on another task and fails
            // if that takes more than ten seconds, so a hang in shutdown fails the test instead of
            // blocking it.
            var server = new NamedPipeServer(new MessageProcessor(), pipeName, Constants.PIPE_ENCODING);
            server.Start();
            using (var client = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut))
            {
                client.Connect(10000);
                var writer = new StreamWriter(client, new UTF8Encoding(false)) { AutoFlush = true };
                writer.Write("GetVersion\tMariaDb\n");
                // Waiting for the reply ensures the server is serving this connection before it is
                // disposed.
                new StreamReader(client, Constants.PIPE_ENCODING).ReadLine();

                Assert.True(Task.Run(() => server.Dispose()).Wait(10000));
            }
        }
    }
}
