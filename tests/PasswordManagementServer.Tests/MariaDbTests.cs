/*
 * Drives MessageProcessor against a local MariaDB server through its tab-separated text messages,
 * checking each reply and, by opening real connections, that the passwords it hands out work.
 * xUnit builds a new instance, and so a new processor, for each test, then calls Dispose, which
 * deletes the test user and database. Replies start with True or False; on success the second
 * field holds a JSON-encoded password, which Password unpacks.
 */
using MySql.Data.MySqlClient;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using System;
using System.IO;

using Xunit;

namespace PasswordManagementServer.Tests
{
    public class MariaDbTests : IDisposable
    {
        private const string Database = "pms_test_db";
        private const string User = "pms_test_user";
        private readonly MessageProcessor _processor = new MessageProcessor();

        public void Dispose()
        {
            // The cleanup replies are not checked, since the test may already have deleted the
            // user or database, or never created them.
            _processor.Process($"DeleteUser\tMariaDb\t{User}\t{Database}");
            _processor.Process($"DeleteResource\tMariaDb\t{Database}");
            _processor.Dispose();
        }

        [Fact]
        public void CreatesChangesAndDeletesAUserOfItsOwnDatabase()
        {
            Assert.Equal("True", _processor.Process($"CreateResource\tMariaDb\t{Database}"));
            var created = Password(_processor.Process($"CreateUser\tMariaDb\t{User}\t{Database}"));
            LogIn(created);

            Assert.Equal("True", _processor.Process($"Change\tMariaDb\t{User}"));
            var changed = Password(_processor.Process($"GetPassword\tMariaDb\t{User}"));
            Assert.NotEqual(created, changed);
            // After Change the old password must be refused; MySql.Data reports a failed login by
            // throwing MySqlException.
            Assert.Throws<MySqlException>(() => LogIn(created));
            LogIn(changed);

            Assert.Equal("True", _processor.Process($"DeleteUser\tMariaDb\t{User}\t{Database}"));
            Assert.Throws<MySqlException>(() => LogIn(changed));
            Assert.Equal("True", _processor.Process($"DeleteResource\tMariaDb\t{Database}"));
            // A second delete of the same database must fail, and the failure reply carries more
            // after its tab.
            Assert.StartsWith("False\t", _processor.Process($"DeleteResource\tMariaDb\t{Database}"));
        }

        [Fact]
        public void CreateUserOfAKeptUserGivesItsPasswordBack()
        {
            _processor.Process($"CreateResource\tMariaDb\t{Database}");
            var created = Password(_processor.Process($"CreateUser\tMariaDb\t{User}\t{Database}"));

            Assert.Equal(created, Password(_processor.Process($"CreateUser\tMariaDb\t{User}\t{Database}")));
            LogIn(created);
        }

        [Fact]
        public void AnUnknownUserOrTargetOrAMissingDatabaseAnswersFalse()
        {
            // Without a database as fourth field CreateUser answers False, and so do GetPassword
            // and Change for a user that does not exist.
            Assert.StartsWith("False\t", _processor.Process($"CreateUser\tMariaDb\t{User}"));
            Assert.StartsWith("False\t", _processor.Process($"GetPassword\tMariaDb\t{User}"));
            Assert.StartsWith("False\t", _processor.Process($"Change\tMariaDb\t{User}"));
            Assert.StartsWith("False\t", _processor.Process($"CreateResource\tINVALID\t{Database}"));
        }

        [Fact]
        public void AKeptUserWithoutAPasswordDoesNotStopTheStart()
        {
            // Edits the service's password file to store null for the test user, then restores the
            // original text in finally, so the later tests read the same file.
            var kept = File.ReadAllText(MessageProcessor.PasswordFilePath);
            try
            {
                var store = JObject.Parse(kept);
                store["MariaDb"][User] = null;
                File.WriteAllText(MessageProcessor.PasswordFilePath, store.ToString());
                using (var processor = new MessageProcessor())
                {
                    // A fresh processor loads the edited file, and the null password comes back
                    // JSON-encoded as the word null.
                    Assert.Equal("True\tnull", processor.Process($"GetPassword\tMariaDb\t{User}"));
                }
            }
            finally
            {
                File.WriteAllText(MessageProcessor.PasswordFilePath, kept);
            }
        }

        /// <summary>
        /// Splits a reply at tabs, asserts success and decodes the second field as a JSON string;
        /// for example True\t"abc" gives abc.
        /// </summary>
        internal static string Password(string reply)
        {
            var items = reply.Split('\t');
            Assert.Equal("True", items[0]);
            return JsonConvert.DeserializeObject<string>(items[1]);
        }

        private static void LogIn(string password)
        {
            // Pooling is off so every call opens a new connection and authenticates, instead of
            // reusing a pooled one opened with an older password.
            var builder = new MySqlConnectionStringBuilder { Server = "localhost", Database = Database, UserID = User, Password = password, Pooling = false };
            using (var connection = new MySqlConnection(builder.ConnectionString))
            {
                connection.Open();
            }
        }
    }
}
