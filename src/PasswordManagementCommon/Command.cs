/*
 * Names the operations; the tests send these names as a message's first field.
 */
namespace PasswordManagementCommon
{
    public enum Command
    {
        Change,
        CreateUser,
        CreateResource,
        DeleteResource,
        DeleteUser,
        GetPassword,
        GetVersion,
        SetErlangHome
    }
}
