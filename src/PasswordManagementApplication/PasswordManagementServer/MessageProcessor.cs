/*
 * Turns tab-separated text commands into credential operations against a database server and a
 * message queue. Every stored password lives in a JSON file that maps each target to user names
 * and their passwords. The constructor loads that file, or seeds it with each backend's default
 * account. Each operation that adds, removes or changes a stored password rewrites the whole file.
 * Process parses the command and target, runs the matching operation under one lock, and replies
 * with "True" plus any payload, or "False" plus the serialized exception.
 */
using Client.Utilities;

using Newtonsoft.Json;

using PasswordManagementCommon;

using Serilog;

using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.IO.Abstractions;
using System.Linq;
using System.Security;
using System.Security.Cryptography;

namespace PasswordManagementServer
{
    internal class MessageProcessor : IMessageProcessor, IDisposable
    {
        /// <summary>
        /// Disposing the dictionary disposes each stored password and skips null entries.
        /// </summary>
        protected internal class UserPasswordDictionary : Dictionary<string, SecureString>, IDisposable
        {
            public void Dispose()
            {
                foreach (var value in Values)
                {
                    value?.Dispose();
                }
            }
        }

        /// <summary>
        /// Disposing cascades to each per-target user dictionary, so one Dispose call releases
        /// every password held.
        /// </summary>
        protected internal class TargetUsersDictionary : Dictionary<Target, UserPasswordDictionary>, IDisposable
        {
            public void Dispose()
            {
                foreach (var value in Values)
                {
                    value.Dispose();
                }
            }
        }

        private const int PASSWORD_LENGTH = 64;
        /// <summary>
        /// Static, so every instance reads and writes the same file. The file sits under the
        /// machine-wide application data folder.
        /// </summary>
        protected internal static readonly string PasswordFilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Brimerel Scientific", "userinfo.json");
        private readonly TargetUsersDictionary _currentValues;
        private readonly IDatabaseActions _databaseActions;
        private readonly IFileSystem _fileSystem;
        /// <summary>
        /// Process holds this lock around every operation. Lookups, backend calls and file writes
        /// for one message therefore never interleave with another's.
        /// </summary>
        private readonly object _classLock = new object();
        private readonly IGetVersionInfo _getVersionInfo;
        private readonly IMessageQueueActions _messageQueueActions;

        [ExcludeFromCodeCoverage]
        public MessageProcessor()
            : this(new FileSystem(), new MariaDBDatabaseActions(), new RabbitMqActions(), new GetInstallerVersion())
        {
        }

        /// <summary>
        /// The file system, database, queue and version source are injected. The public constructor
        /// supplies the real implementations.
        /// </summary>
        protected internal MessageProcessor(IFileSystem fileSystem, IDatabaseActions databaseActions, IMessageQueueActions rabbitMqActions, IGetVersionInfo getVersionInfo)
        {
            _fileSystem = fileSystem ?? throw new ArgumentNullException(nameof(fileSystem));
            _databaseActions = databaseActions ?? throw new ArgumentNullException(nameof(databaseActions));
            _messageQueueActions = rabbitMqActions ?? throw new ArgumentNullException(nameof(rabbitMqActions));
            _getVersionInfo = getVersionInfo ?? throw new ArgumentNullException(nameof(getVersionInfo));

            if (_fileSystem.File.Exists(PasswordFilePath))
            {
                var fileContents = _fileSystem.File.ReadAllText(PasswordFilePath);
                _currentValues = JsonConvert.DeserializeObject<TargetUsersDictionary>(fileContents, new SecureStringJsonConverter());
                // An existing file is patched so the database admin entry is present. The queue
                // default user is not re-added here, and the patch is only persisted by a later
                // write.
                if (!_currentValues.TryGetValue(Target.MariaDb, out var dbUsers))
                {
                    _currentValues.Add(Target.MariaDb, new UserPasswordDictionary {{_databaseActions.AdminUserName, _databaseActions.DefaultAdminPassword}});
                }
                else if (!dbUsers.ContainsKey(_databaseActions.AdminUserName))
                {
                    dbUsers.Add(_databaseActions.AdminUserName, _databaseActions.DefaultAdminPassword);
                }

                return;
            }

            // With no file present, each target is seeded with its default account. The file is
            // written immediately, so the next start takes the load path above.
            _currentValues = new TargetUsersDictionary
                {
                    {Target.MariaDb, new UserPasswordDictionary {{_databaseActions.AdminUserName, _databaseActions.DefaultAdminPassword}}},
                    {Target.RabbitMq, new UserPasswordDictionary {{_messageQueueActions.DefaultUserName, _messageQueueActions.DefaultPassword}}}
                };
            WriteValuesToDisk();
        }

        public string Process(string incomingMessage)
        {
            if (incomingMessage == null)
            {
                throw new ArgumentNullException(nameof(incomingMessage));
            }

            try
            {
                // The layout is command, target, then arguments, separated by tabs. For example,
                // "CreateUser\tMariaDb\tapp\tappdb" yields command CreateUser, target MariaDb and
                // arguments ["app","appdb"]. Both enum names are parsed case-insensitively. A
                // message with fewer than two fields throws IndexOutOfRangeException, which the
                // catch below turns into a failure reply.
                var items = incomingMessage.Split("\t".ToCharArray());
                if (!Enum.TryParse<Command>(items[0], true, out var command))
                {
                    throw new ArgumentException(nameof(incomingMessage));
                }

                if (!Enum.TryParse(items[1], true, out Target target))
                {
                    throw new ArgumentException(nameof(incomingMessage));
                }

                // Dropping command and target leaves items[0] as the first argument.
                items = items.Skip(2).ToArray();

                lock (_classLock)
                {
                    switch (command)
                    {
                        case Command.Change:
                            // A missing required argument makes items[0] throw, which produces a
                            // failure reply rather than an escaped exception.
                            ChangePassword(target, items[0]);
                            return true.ToString();
                        case Command.CreateUser:
                            var returnItem = CreateUser(target, items[0], items.Length > 1 ? items[1] : null);
                            // string.Join renders true as "True", giving a reply such as
                            // "True\t\"<password>\"" where the password is a JSON string.
                            return string.Join("\t", true, returnItem);
                        case Command.CreateResource:
                            CreateResource(target, items[0]);
                            return true.ToString();
                        case Command.DeleteResource:
                            DeleteResource(target, items[0]);
                            return true.ToString();
                        case Command.DeleteUser:
                            DeleteUser(target, items[0], items.Length > 1 ? items[1] : null);
                            return true.ToString();
                        case Command.GetPassword:
                            returnItem = GetPasswordForUser(target, items[0]);
                            return string.Join("\t", true, returnItem);
                        case Command.GetVersion:
                            GetVersion(out var displayName, out var version);
                            return string.Join("\t", true, displayName, version);
                        case Command.SetErlangHome:
                            // The variable is set for this process only. With no argument it is
                            // set to null, which removes it.
                            Environment.SetEnvironmentVariable("ERLANG_HOME", items.Length >= 1 ? items[0] : null);
                            return true.ToString();
                        default:
                            throw new ArgumentOutOfRangeException();
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error processing message");
                // Every failure inside the try is logged and answered as "False", a tab, and the
                // exception serialized as JSON using its runtime type. Only the null check above
                // throws out of Process.
                return string.Join("\t", false, JsonConvert.SerializeObject(ex, ex.GetType(), null));
            }
        }

        /// <summary>
        /// The file is read again and the same dictionary object is refilled in place, so the
        /// reference in _currentValues does not change.
        /// </summary>
        protected internal void ReloadValues()
        {
            _currentValues.Clear();
            var fileContents = _fileSystem.File.ReadAllText(PasswordFilePath);
            foreach (var item in JsonConvert.DeserializeObject<TargetUsersDictionary>(fileContents, new SecureStringJsonConverter()))
            {
                _currentValues.Add(item.Key, item.Value);
            }
        }

        protected internal void ChangePassword(Target target, string userName)
        {
            if (userName == null)
            {
                throw new ArgumentNullException(nameof(userName));
            }

            if (target == Target.INVALID)
            {
                throw new NotSupportedException();
            }

            // These lookups throw KeyNotFoundException for a target or user with no stored entry.
            // The current password is needed to log into the database as that user.
            var users = _currentValues[target];
            var currentPassword = users[userName];
            // The stored password is swapped only after the backend call returns. A failing
            // backend call leaves the stored password and the file unchanged.
            var password = GeneratePassword(PASSWORD_LENGTH);
            switch (target)
            {
                case Target.MariaDb:
                    _databaseActions.ChangePassword(userName, currentPassword, password);
                    break;
                case Target.RabbitMq:
                    _messageQueueActions.ChangePassword(userName, password);
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(target), target, null);
            }

            users[userName] = password;
            // The old secure string is disposed only after the dictionary stops referring to it.
            currentPassword?.Dispose();
            WriteValuesToDisk();
        }

        protected internal void CreateResource(Target target, string resourceName)
        {
            if (resourceName == null)
            {
                throw new ArgumentNullException(nameof(resourceName));
            }

            if (target == Target.INVALID)
            {
                throw new NotSupportedException();
            }

            switch (target)
            {
                case Target.MariaDb:
                    // Uses the stored admin password, whose entry the constructor ensures exists
                    // for the database target.
                    _databaseActions.CreateDatabase(resourceName, _currentValues[target][_databaseActions.AdminUserName]);
                    break;
                case Target.RabbitMq:
                    _messageQueueActions.CreateVirtualHost(resourceName);
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        protected internal string CreateUser(Target target, string userName, string resourceName)
        {
            if (userName == null)
            {
                throw new ArgumentNullException(nameof(userName));
            }

            if (target == Target.INVALID)
            {
                throw new NotSupportedException();
            }

            var users = _currentValues[target];
            // For a known user, the backend creation is re-issued with the stored password and
            // that same password is returned. For the database, this happens only when a resource
            // is named. Repeated CreateUser calls therefore return one stable password.
            if (users.TryGetValue(userName, out var password))
            {
                switch (target)
                {
                    case Target.MariaDb:
                        if (!string.IsNullOrEmpty(resourceName))
                        {
                            _databaseActions.CreateUser(userName, password, resourceName, _currentValues[target][_databaseActions.AdminUserName]);
                        }
                        break;
                    case Target.RabbitMq:
                        _messageQueueActions.CreateUser(userName, password, resourceName);
                        break;
                    default:
                        throw new ArgumentOutOfRangeException(nameof(target), target, null);
                }

                return JsonConvert.SerializeObject(password, new SecureStringJsonConverter());
            }

            // For a new user, the database target requires a resource name, while the queue target
            // passes the resource through even when it is null. The entry is added and saved only
            // after the backend call succeeds.
            password = GeneratePassword(PASSWORD_LENGTH);
            switch (target)
            {
                case Target.MariaDb:
                    if (!string.IsNullOrEmpty(resourceName))
                    {
                        _databaseActions.CreateUser(userName, password, resourceName, _currentValues[target][_databaseActions.AdminUserName]);
                        users.Add(userName, password);
                        WriteValuesToDisk();
                    }
                    else
                    {
                        throw new ArgumentNullException(nameof(resourceName));
                    }

                    break;
                case Target.RabbitMq:
                    _messageQueueActions.CreateUser(userName, password, resourceName);
                    users.Add(userName, password);
                    WriteValuesToDisk();
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(target), target, null);
            }

            // The payload is the password serialized as a JSON string through the converter.
            return JsonConvert.SerializeObject(password, new SecureStringJsonConverter());
        }

        protected internal void DeleteResource(Target target, string resourceName)
        {
            if (resourceName == null)
            {
                throw new ArgumentNullException(nameof(resourceName));
            }

            if (target == Target.INVALID)
            {
                throw new NotSupportedException();
            }

            switch (target)
            {
                case Target.MariaDb:
                    _databaseActions.DeleteDatabase(resourceName, _currentValues[target][_databaseActions.AdminUserName]);
                    break;
                case Target.RabbitMq:
                    _messageQueueActions.DeleteVirtualHost(resourceName);
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        protected internal void DeleteUser(Target target, string userName, string resourceName)
        {
            if (userName == null)
            {
                throw new ArgumentNullException(nameof(userName));
            }

            if (target == Target.INVALID)
            {
                throw new NotSupportedException();
            }

            var users = _currentValues[target];
            // TryGetValue lets a user that is unknown to the store still be deleted from the
            // backend.
            users.TryGetValue(userName, out var currentPassword);
            switch (target)
            {
                case Target.MariaDb:
                    _databaseActions.DeleteUser(userName, resourceName, _currentValues[target][_databaseActions.AdminUserName]);
                    break;
                case Target.RabbitMq:
                    _messageQueueActions.DeleteUser(userName);
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(target), target, null);
            }

            // The file is rewritten only when a stored entry was actually removed.
            if (users.Remove(userName))
            {
                currentPassword?.Dispose();
                WriteValuesToDisk();
            }
        }

        protected internal string GetPasswordForUser(Target target, string userName)
        {
            if (userName == null)
            {
                throw new ArgumentNullException(nameof(userName));
            }

            if (target == Target.INVALID)
            {
                throw new NotSupportedException();
            }

            // Throws KeyNotFoundException for an unknown target or user. Otherwise it returns the
            // password as a JSON string.
            return JsonConvert.SerializeObject(_currentValues[target][userName], new SecureStringJsonConverter());
        }

        private void GetVersion(out string displayName, out Version version)
        {
            _getVersionInfo.GetVersionInfo(out displayName, out version);
        }

        private static SecureString GeneratePassword(int length)
        {
            // The upper bound keeps the byte count length*8 within int range. For example,
            // int.MaxValue/8 = 268435455, and 268435455 * 8 = 2147483640.
            if (length < 0 || length > int.MaxValue / 8)
            {
                throw new ArgumentOutOfRangeException(nameof(length));
            }

            // Each output character consumes 8 random bytes, read as a 64-bit value and reduced
            // modulo the 82-character set. For example, a value of 165 picks index 165 % 82 = 1,
            // which is 'B'.
            var charSet = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789~!@#$%^&*()-_=+|;:,.".ToCharArray();
            var randomBytes = new byte[length * 8];

            using (var provider = new RNGCryptoServiceProvider())
            {
                provider.GetBytes(randomBytes);
            }

            var retVal = new SecureString();
            for (int i = 0; i < length; ++i)
            {
                ulong randomValue = BitConverter.ToUInt64(randomBytes, i * 8);
                retVal.AppendChar(charSet[randomValue % (ulong) charSet.Length]);
            }

            return retVal;
        }

        private void WriteValuesToDisk()
        {
            // The whole dictionary is rewritten as indented JSON, with passwords written through
            // the converter.
            _fileSystem.File.WriteAllText(PasswordFilePath, JsonConvert.SerializeObject(_currentValues, Formatting.Indented, new SecureStringJsonConverter()));
        }

        public void Dispose()
        {
            _currentValues?.Dispose();
        }
    }
}
