/*
 * Performs account and database administration on a MySQL-compatible server at localhost through
 * the MySql.Data client. Each public method first rejects null arguments. It then decrypts the
 * given password into a connection string, opens a new connection, runs one SQL statement built by
 * string concatenation, and disposes the command and connection. Names are inserted through
 * QuoteIdentifier and values through QuoteLiteral. The caller reads AdminUserName and
 * DefaultAdminPassword to seed its own password store.
 */
using MySql.Data.MySqlClient;

using System;
using System.Diagnostics.CodeAnalysis;
using System.Security;

namespace PasswordManagementServer
{
    [ExcludeFromCodeCoverage]
    internal class MariaDBDatabaseActions : IDatabaseActions
    {
        /// <summary>
        /// Every administrative operation here connects under this account. Callers also use the
        /// name as the key for the stored admin password.
        /// </summary>
        public string AdminUserName { get; } = "root";
        /// <summary>
        /// An empty secure string. The caller stores it as the admin password when it has no other
        /// record.
        /// </summary>
        public SecureString DefaultAdminPassword { get; } = string.Empty.ToSecureString();

        public void ChangePassword(string username, SecureString oldPassword, SecureString newPassword)
        {
            if (username == null)
            {
                throw new ArgumentNullException(nameof(username));
            }

            if (oldPassword == null)
            {
                throw new ArgumentNullException(nameof(oldPassword));
            }

            if (newPassword == null)
            {
                throw new ArgumentNullException(nameof(newPassword));
            }

            // The connection logs in as the account being changed, authenticating with its old
            // password. A wrong old password therefore makes Open fail.
            var builder = new MySqlConnectionStringBuilder
            {
                Server = "localhost",
                UserID = username,
                Password = oldPassword.Decrypt()
            };

            var connectionString = builder.ConnectionString;
            using (var connection = new MySqlConnection(connectionString))
            {
                connection.Open();
                // SET PASSWORD without FOR targets the connected account, and PASSWORD() hashes
                // the quoted value on the server.
                using (var command = new MySqlCommand("SET PASSWORD = PASSWORD(" + QuoteLiteral(newPassword.Decrypt()) + ");", connection))
                {
                    command.ExecuteNonQuery();
                }
            }
        }

        public void CreateDatabase(string name, SecureString rootPassword)
        {
            if (name == null)
            {
                throw new ArgumentNullException(nameof(name));
            }

            if (rootPassword == null)
            {
                throw new ArgumentNullException(nameof(rootPassword));
            }

            var builder = new MySqlConnectionStringBuilder
            {
                Server = "localhost",
                UserID = AdminUserName,
                Password = rootPassword.Decrypt()
            };

            var connectionString = builder.ConnectionString;
            using (var connection = new MySqlConnection(connectionString))
            {
                connection.Open();
                // IF NOT EXISTS turns a repeated create of the same name into a no-op instead of
                // an error. The new database uses the utf8 character set.
                using (var command = new MySqlCommand("CREATE DATABASE IF NOT EXISTS " + QuoteIdentifier(name) + " CHARACTER SET = 'utf8';", connection))
                {
                    command.ExecuteNonQuery();
                }
            }
        }

        public void CreateUser(string username, SecureString password, string database, SecureString rootPassword)
        {
            if (username == null)
            {
                throw new ArgumentNullException(nameof(username));
            }

            if (password == null)
            {
                throw new ArgumentNullException(nameof(password));
            }

            if (database == null)
            {
                throw new ArgumentNullException(nameof(database));
            }

            if (rootPassword == null)
            {
                throw new ArgumentNullException(nameof(rootPassword));
            }

            // Setting Database makes this database the connection's default, so Open fails if it
            // does not exist.
            var builder = new MySqlConnectionStringBuilder
            {
                Database = database,
                Server = "localhost",
                UserID = AdminUserName,
                Password = rootPassword.Decrypt()
            };

            var connectionString = builder.ConnectionString;
            using (var connection = new MySqlConnection(connectionString))
            {
                connection.Open();
                // Grants the listed privileges on every table in the database to the user at any
                // host ('%'). The IDENTIFIED BY clause supplies the account password, on servers
                // that accept that form of GRANT.
                using (
                    var command = new MySqlCommand(
                        "GRANT ALTER,CREATE,DELETE,DROP,EXECUTE,INSERT,SELECT,UPDATE,INDEX ON TABLE " + QuoteIdentifier(database) + ".* TO " + QuoteLiteral(username) + "@" +
                        "'%'" +
                        " IDENTIFIED BY " + QuoteLiteral(password.Decrypt()), connection))
                {
                    command.ExecuteNonQuery();
                }
            }
        }

        public void DeleteDatabase(string name, SecureString rootPassword)
        {
            if (name == null)
            {
                throw new ArgumentNullException(nameof(name));
            }

            if (rootPassword == null)
            {
                throw new ArgumentNullException(nameof(rootPassword));
            }

            var builder = new MySqlConnectionStringBuilder
            {
                Server = "localhost",
                UserID = AdminUserName,
                Password = rootPassword.Decrypt()
            };

            var connectionString = builder.ConnectionString;
            using (var connection = new MySqlConnection(connectionString))
            {
                connection.Open();
                // There is no IF EXISTS here, so dropping an absent database comes back from the
                // server as an error.
                using (var command = new MySqlCommand("DROP DATABASE " + QuoteIdentifier(name), connection))
                {
                    command.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// The database argument is not null-checked; it is only used as the connection's default
        /// database.
        /// </summary>
        public void DeleteUser(string userName, string database, SecureString rootPassword)
        {
            if (userName == null)
            {
                throw new ArgumentNullException(nameof(userName));
            }

            if (rootPassword == null)
            {
                throw new ArgumentNullException(nameof(rootPassword));
            }

            var builder = new MySqlConnectionStringBuilder
            {
                Database = database,
                Server = "localhost",
                UserID = AdminUserName,
                Password = rootPassword.Decrypt()
            };

            var connectionString = builder.ConnectionString;
            using (var connection = new MySqlConnection(connectionString))
            {
                connection.Open();
                // IF EXISTS lets deletion of an unknown user succeed. Only the '%' host entry is
                // dropped.
                using (var command = new MySqlCommand("DROP USER IF EXISTS " + QuoteLiteral(userName) + "@" + "'%'", connection))
                {
                    command.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Wraps the name in backticks and doubles any backtick inside it. For example, my`db
        /// becomes `my``db`.
        /// </summary>
        private static string QuoteIdentifier(string identifier)
        {
            return "`" + identifier.Replace("`", "``") + "`";
        }

        /// <summary>
        /// Backslashes are doubled first, so the later quote doubling adds none. For example, a'b\c
        /// becomes 'a''b\\c'. A null value throws NullReferenceException from Replace.
        /// </summary>
        private static string QuoteLiteral(string value)
        {
            return "'" + value.Replace("\\", "\\\\").Replace("'", "''") + "'";
        }
    }
}
