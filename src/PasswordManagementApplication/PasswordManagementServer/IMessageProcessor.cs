/*
 * Declares message handling that maps one incoming message string to a returned string.
 */
namespace PasswordManagementServer
{
    public interface IMessageProcessor
    {
        string Process(string incomingMessage);
    }
}
