/*
 * Declares message-broker administration: creating and deleting users and virtual hosts, changing
 * passwords, and exposing default credentials. CreateUser's virtual host is optional and defaults
 * to null.
 */
using System.Security;

namespace PasswordManagementServer
{
    internal interface IMessageQueueActions
    {
        string DefaultUserName { get; }

        SecureString DefaultPassword { get; }

        void ChangePassword(string username, SecureString password);

        void CreateUser(string userName, SecureString password, string virtualHost = null);

        void CreateVirtualHost(string name);

        void DeleteUser(string userName);

        void DeleteVirtualHost(string name);
    }
}
