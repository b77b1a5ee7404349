/*
 * Drives MessageProcessor and RabbitMqActions against a local RabbitMQ broker and checks the
 * results with the broker's own rabbitmqctl, run as the rabbitmq user. The constructor sets the
 * working directory to the repository's stubs folder before building the processor. Dispose puts
 * ERLANG_HOME back to the value read at construction, then deletes the test user and virtual host.
 * Rabbitmqctl reports success by exit code and returns standard output split into lines.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security;

using Xunit;

namespace PasswordManagementServer.Tests
{
    public class RabbitMqTests : IDisposable
    {
        private const string User = "pms_test_user";
        private const string VirtualHost = "pms_test_vhost";
        private readonly string _erlangHome = Environment.GetEnvironmentVariable("ERLANG_HOME");
        private readonly MessageProcessor _processor;

        public RabbitMqTests()
        {
            // stubs/ plays C:\Program Files, where RabbitMqActions finds "RabbitMQ Server".
            var directory = AppDomain.CurrentDomain.BaseDirectory;
            // Walks up from the test binaries' folder until a parent has stubs; past the root,
            // Path.GetDirectoryName returns null and Path.Combine throws.
            while (!Directory.Exists(Path.Combine(directory, "stubs")))
            {
                directory = Path.GetDirectoryName(directory);
            }

            Directory.SetCurrentDirectory(Path.Combine(directory, "stubs"));
            _processor = new MessageProcessor();
        }

        public void Dispose()
        {
            // Restored first, so the cleanup messages below run with the ERLANG_HOME the test
            // started with, even after SetErlangHome.
            Environment.SetEnvironmentVariable("ERLANG_HOME", _erlangHome);
            _processor.Process($"DeleteUser\tRabbitMq\t{User}");
            _processor.Process($"DeleteResource\tRabbitMq\t{VirtualHost}");
            _processor.Dispose();
        }

        [Fact]
        public void CreatesChangesAndDeletesAUserOfItsOwnVirtualHost()
        {
            Assert.Equal("True", _processor.Process($"CreateResource\tRabbitMq\t{VirtualHost}"));
            var created = MariaDbTests.Password(_processor.Process($"CreateUser\tRabbitMq\t{User}\t{VirtualHost}"));
            Assert.True(Rabbitmqctl(out _, "authenticate_user", User, created));
            Rabbitmqctl(out var permissions, "list_permissions", "-q", "-p", VirtualHost);
            // list_permissions prints user, configure, write and read patterns separated by tabs;
            // the test user must have .* for all three on its virtual host.
            Assert.Contains($"{User}\t.*\t.*\t.*", permissions);

            Assert.Equal("True", _processor.Process($"Change\tRabbitMq\t{User}"));
            var changed = MariaDbTests.Password(_processor.Process($"GetPassword\tRabbitMq\t{User}"));
            Assert.True(Rabbitmqctl(out _, "authenticate_user", User, changed));
            // Once Change has run, the old password must no longer authenticate.
            Assert.False(Rabbitmqctl(out _, "authenticate_user", User, created));

            Assert.Equal("True", _processor.Process($"DeleteUser\tRabbitMq\t{User}"));
            Assert.Equal("True", _processor.Process($"DeleteResource\tRabbitMq\t{VirtualHost}"));
            Rabbitmqctl(out var users, "list_users", "-q");
            // list_users -q prints each user followed by a tab and its tags, so a prefix match
            // finds the user.
            Assert.DoesNotContain(users, line => line.StartsWith(User + "\t"));
            Rabbitmqctl(out var virtualHosts, "list_vhosts", "-q");
            Assert.DoesNotContain(VirtualHost, virtualHosts);
        }

        [Fact]
        public void APasswordWithPercentSignsReachesRabbitMqAsItWasMade()
        {
            // %cd% and $HOME are variable syntax in cmd and Unix shells; the assert shows the
            // password reaches the broker unexpanded.
            const string password = "100%%sure%cd%$HOME";
            // The reply is not checked and no virtual host is given, since only the user's
            // password matters here.
            _processor.Process($"CreateUser\tRabbitMq\t{User}");

            // Sets a chosen password by calling RabbitMqActions directly rather than through a
            // message.
            new RabbitMqActions().ChangePassword(User, password.ToSecureString());

            Assert.True(Rabbitmqctl(out _, "authenticate_user", User, password));
        }

        [Fact]
        public void SetErlangHomeAppliesToTheRabbitMqMessagesThatFollow()
        {
            // With ERLANG_HOME set to /tmp, the next RabbitMQ message must fail with the error
            // text quoted below, so the setting takes effect at once.
            Assert.Equal("True", _processor.Process("SetErlangHome\tRabbitMq\t/tmp"));
            var reply = _processor.Process($"CreateResource\tRabbitMq\t{VirtualHost}");
            Assert.StartsWith("False\t", reply);
            Assert.Contains("ERLANG_HOME not set correctly.", reply);

            Assert.Equal("True", _processor.Process("SetErlangHome\tRabbitMq\t/usr/lib/erlang"));
            Assert.Equal("True", _processor.Process($"CreateResource\tRabbitMq\t{VirtualHost}"));
        }

        /// <summary>
        /// Runs RabbitMQ's own rabbitmqctl as the rabbitmq user, past the stand-in for rabbitmqctl.bat.
        /// </summary>
        private static bool Rabbitmqctl(out string[] output, params string[] arguments)
        {
            // Each argument is wrapped in double quotes so passwords containing spaces or percent
            // signs stay a single argument.
            var startInfo = new ProcessStartInfo("runuser", "-u rabbitmq -- /usr/lib/rabbitmq/bin/rabbitmqctl " + string.Join(" ", arguments.Select(a => "\"" + a + "\"")))
            {
                RedirectStandardOutput = true,
                UseShellExecute = false
            };
            using (var process = Process.Start(startInfo))
            {
                // Output is read to the end before WaitForExit so that a full output pipe cannot
                // stall the child process.
                output = process.StandardOutput.ReadToEnd().Split('\n');
                process.WaitForExit();
                // Exit code 0 means success; authenticate_user exits non-zero for a wrong
                // password, which the assertions above rely on.
                return process.ExitCode == 0;
            }
        }
    }
}
