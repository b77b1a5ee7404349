/*
 * Declares database administration: creating and deleting databases and users, and changing a
 * user's password. The create and delete operations also take the root password, and every
 * password is passed as a SecureString.
 */
using System.Security;

namespace PasswordManagementServer
{
    internal interface IDatabaseActions
    {
        string AdminUserName { get; }

        SecureString DefaultAdminPassword { get; }

        void ChangePassword(string username, SecureString oldPassword, SecureString newPassword);

        void CreateDatabase(string name, SecureString rootPassword);

        void CreateUser(string userName, SecureString password, string database, SecureString rootPassword);

        void DeleteDatabase(string name, SecureString rootPassword);

        void DeleteUser(string userName, string database, SecureString rootPassword);
    }
}
