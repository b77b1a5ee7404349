/*
 * Administers a local RabbitMQ broker by running its rabbitmqctl.bat tool as a child process for
 * each action. The public methods check arguments and query state through list_users or
 * list_vhosts, then add, change or delete. Creating an existing user therefore resets its
 * password, and deleting a missing user or host does nothing. Every command goes through
 * ExecuteCommand, which quotes arguments, collects output and throws on failure. After an add, the
 * code polls once a second for up to a minute until the broker lists the new item.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Security;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

using Serilog;

namespace PasswordManagementServer
{
    [ExcludeFromCodeCoverage]
    internal class RabbitMqActions : IMessageQueueActions
    {
        /// <summary>
        /// Account name and password of the guest user that a fresh RabbitMQ install provides.
        /// </summary>
        public string DefaultUserName { get; } = "guest";

        public SecureString DefaultPassword { get; } = "guest".ToSecureString();

        /// <summary>
        /// Takes the last subdirectory enumerated under Program Files\RabbitMQ Server and appends
        /// sbin\rabbitmqctl.bat. It is evaluated on every command, and Last throws when no such
        /// subdirectory exists.
        /// </summary>
        private static string BatchFilePath => Path.Combine(Directory.EnumerateDirectories(
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "RabbitMQ Server")).Last(), "sbin", "rabbitmqctl.bat");

        public void ChangePassword(string username, SecureString password)
        {
            if (username == null)
            {
                throw new ArgumentNullException(nameof(username));
            }

            if (password == null)
            {
                throw new ArgumentNullException(nameof(password));
            }

            ExecuteCommand("change_password", username, password.Decrypt());
        }

        public void CreateUser(string userName, SecureString password, string virtualHost = null)
        {
            if (userName == null)
            {
                throw new ArgumentNullException(nameof(userName));
            }

            if (password == null)
            {
                throw new ArgumentNullException(nameof(password));
            }

            // An existing user is not an error; its password is reset instead, so repeated calls
            // update the credentials.
            if (UserExists(userName))
            {
                ChangePassword(userName, password);
            }
            else
            {
                ExecuteCommand("add_user", userName, password.Decrypt());
                // Blocks until list_users shows the new user, throwing TimeoutException after one
                // minute, so the tag and permission commands below run against a listed user.
                WaitForUserToExist(userName, TimeSpan.FromMinutes(1));
            }

            // With no virtual host, the user gets the administrator tag. Otherwise it gets the
            // ".*" configure, write and read patterns, which match every resource in that host,
            // plus the management tag.
            if (string.IsNullOrEmpty(virtualHost))
            {
                ExecuteCommand("set_user_tags", userName, "administrator");
            }
            else
            {
                ExecuteCommand("set_permissions", "-p", virtualHost, userName, ".*", ".*", ".*");
                ExecuteCommand("set_user_tags", userName, "management");
            }
        }

        public void CreateVirtualHost(string name)
        {
            if (name == null)
            {
                throw new ArgumentNullException(nameof(name));
            }

            // Nothing is done for a host that is already listed, so calling this again does not
            // fail.
            if (VirtualHostExists(name))
            {
                return;
            }

            ExecuteCommand("add_vhost", name);
            WaitForVirtualHostToExist(name, TimeSpan.FromMinutes(1));
        }

        public void DeleteUser(string userName)
        {
            if (userName == null)
            {
                throw new ArgumentNullException(nameof(userName));
            }

            if (UserExists(userName))
            {
                ExecuteCommand("delete_user", userName);
            }
        }

        public void DeleteVirtualHost(string name)
        {
            if (name == null)
            {
                throw new ArgumentNullException(nameof(name));
            }

            if (VirtualHostExists(name))
            {
                ExecuteCommand("delete_vhost", name);
            }
        }

        /// <summary>
        /// Starts the tool with the command and the quoted arguments. Stderr and stdout lines go
        /// into one list in arrival order, and that list is returned after the process exits.
        /// </summary>
        private static IEnumerable<string> ExecuteCommand(string command, params string[] arguments)
        {
            var results = new List<string>();

            using (var process = new Process())
            {
                var commandAndArguments = new List<string>() { command };
                commandAndArguments.AddRange(arguments.Select(QuoteArgument));

                process.StartInfo.Arguments = string.Join(" ", commandAndArguments);
                process.StartInfo.FileName = BatchFilePath;
                process.StartInfo.RedirectStandardError = true;
                process.StartInfo.RedirectStandardOutput = true;
                process.StartInfo.UseShellExecute = false;

                // The handlers run asynchronously. A null Data value marks the end of that stream,
                // so reading stops there.
                process.ErrorDataReceived += (sender, e) =>
                {
                    if (e.Data == null)
                    {
                        process.CancelErrorRead();
                    }
                    else
                    {
                        Log.Error(e.Data);
                        results.Add(e.Data);
                    }
                };
                process.OutputDataReceived += (sender, e) =>
                {
                    if (e.Data == null)
                    {
                        process.CancelOutputRead();
                    }
                    else
                    {
                        Log.Debug(e.Data);
                        results.Add(e.Data);
                    }
                };
                process.Start();

                process.BeginErrorReadLine();
                process.BeginOutputReadLine();

                // The parameterless WaitForExit also waits for the redirected streams to finish,
                // so results is complete before it is checked.
                process.WaitForExit();

                // A nonzero exit code throws, with the collected lines as the message and the code
                // wrapped in a Win32Exception. A zero exit still throws if any line contains
                // "Error:" in any letter case.
                if (process.ExitCode != 0)
                {
                    throw new ApplicationException(string.Join(Environment.NewLine, results), new Win32Exception(process.ExitCode));
                }
                else if (results.Any(e => e.IndexOf("Error:", StringComparison.OrdinalIgnoreCase) >= 0))
                {
                    throw new ApplicationException(string.Join(Environment.NewLine, results));
                }
            }

            return results;
        }

        /// <summary>
        /// Wraps the argument in double quotes and rejects null characters and line breaks.
        /// Backslashes are doubled only before a quote or the closing quote. For example, `c:\`
        /// becomes `"c:\\"`, `a\"b` becomes `"a\\""b"`, and `50%` becomes `"50%%cd:~,%"`.
        /// </summary>
        private static string QuoteArgument(string argument)
        {
            if (argument.IndexOfAny(new[] { '\0', '\r', '\n' }) >= 0)
            {
                throw new ArgumentException("Command-line arguments cannot contain line breaks or null characters.", nameof(argument));
            }

            var builder = new StringBuilder("\"");
            // Counts the run of backslashes just seen, so they can be doubled if a quote or the
            // end follows; any other character resets the count.
            var backslashes = 0;
            foreach (var c in argument)
            {
                if (c == '\\')
                {
                    backslashes++;
                }
                else
                {
                    if (c == '"')
                    {
                        builder.Append('\\', backslashes);
                        builder.Append('"');
                    }
                    else if (c == '%')
                    {
                        builder.Append("%%cd:~,");
                    }

                    backslashes = 0;
                }

                builder.Append(c);
            }

            builder.Append('\\', backslashes);
            builder.Append('"');
            return builder.ToString();
        }

        private static bool UserExists(string userName)
        {
            // Matches a line that starts, after optional whitespace, with the escaped name
            // followed by whitespace, ignoring case. The trailing \s keeps "bob" from matching a
            // "bobby" line.
            return ExecuteCommand("list_users", "-q").Any(e => Regex.IsMatch(e, "^\\s*" + Regex.Escape(userName) + @"\s", RegexOptions.IgnoreCase));
        }

        private static bool VirtualHostExists(string name)
        {
            // A host line must equal the name exactly, apart from letter case.
            return ExecuteCommand("list_vhosts", "-q").Any(e => e.Equals(name, StringComparison.OrdinalIgnoreCase));
        }

        private static void WaitForUserToExist(string userName, TimeSpan timeOut)
        {
            var start = DateTime.Now;
            // Each pass runs a full list command. Elapsed time is checked only between passes, so
            // a slow listing can run past the timeout before TimeoutException is thrown.
            while ((DateTime.Now - start) < timeOut)
            {
                if (UserExists(userName))
                {
                    return;
                }

                Thread.Sleep(TimeSpan.FromSeconds(1));
            }

            throw new TimeoutException();
        }

        private static void WaitForVirtualHostToExist(string name, TimeSpan timeOut)
        {
            var start = DateTime.Now;
            while ((DateTime.Now - start) < timeOut)
            {
                if (VirtualHostExists(name))
                {
                    return;
                }

                Thread.Sleep(TimeSpan.FromSeconds(1));
            }

            throw new TimeoutException();
        }
    }
}
