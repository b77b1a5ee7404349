/*
 * Text encoding for pipe messages, here UTF-8.
 */
using System.Text;

namespace PasswordManagementCommon
{
    public static class Constants
    {
        public static readonly Encoding PIPE_ENCODING = Encoding.UTF8;
    }
}
