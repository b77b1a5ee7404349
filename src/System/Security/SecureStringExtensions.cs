/*
 * Converts between string and SecureString, either copying characters in one at a time or copying
 * the protected text into unmanaged memory and reading it out.
 */
using System.Runtime.InteropServices;

namespace System.Security
{
    public static class SecureStringExtensions
    {
        public static SecureString ToSecureString(this string value)
        {
            var secureString = new SecureString();
            foreach (var c in value)
            {
                secureString.AppendChar(c);
            }

            return secureString;
        }

        public static string Decrypt(this SecureString value)
        {
            var pointer = Marshal.SecureStringToGlobalAllocUnicode(value);
            try
            {
                return Marshal.PtrToStringUni(pointer, value.Length);
            }
            finally
            {
                // Runs even if the read throws, so the unmanaged copy is zeroed and freed every
                // time.
                Marshal.ZeroFreeGlobalAllocUnicode(pointer);
            }
        }
    }
}
