/*
 * Systems a message's second field names; the tests expect INVALID to fail.
 */
namespace PasswordManagementCommon
{
    public enum Target
    {
        INVALID,
        MariaDb,
        RabbitMq
    }
}
