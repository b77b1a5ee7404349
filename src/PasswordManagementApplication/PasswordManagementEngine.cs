namespace PasswordManagementApplication
{
    /// <summary>
    /// The password management engine; its name is the source context of the service's log.
    /// </summary>
    internal class PasswordManagementEngine
    {
    }
}
