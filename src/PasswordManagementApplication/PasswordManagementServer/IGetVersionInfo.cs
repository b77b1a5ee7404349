/*
 * Declares a way to report a display name and a version through out parameters.
 */
using System;

namespace PasswordManagementServer
{
    internal interface IGetVersionInfo
    {
        void GetVersionInfo(out string displayName, out Version version);
    }
}
