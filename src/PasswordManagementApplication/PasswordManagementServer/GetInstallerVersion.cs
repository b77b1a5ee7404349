/*
 * Reports a product name and version for the running assembly. It starts from the assembly file's
 * own version resource. It then walks the 64-bit LocalMachine view of the Windows Installer
 * UserData tree: each top-level key, that key's Components, each component's value names and their
 * data, and finally the matching product's InstallProperties. When a component matches the
 * assembly file, the installer's display name and display version replace the file values, and the
 * search stops at that first match.
 */
using Microsoft.Win32;

using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Reflection;

namespace PasswordManagementServer
{
    [ExcludeFromCodeCoverage]
    public class GetInstallerVersion : IGetVersionInfo
    {
        public void GetVersionInfo(out string displayName, out Version version)
        {
            // The same path serves two purposes: it is read for the file version resource and it
            // is compared against component paths in the registry.
            string filePath = Assembly.GetExecutingAssembly().Location;
            var fileVersionInfo = System.Diagnostics.FileVersionInfo.GetVersionInfo(filePath);
            displayName = fileVersionInfo.ProductName;
            // Version.Parse throws if FileVersion is null or is not a dotted numeric string. In
            // that case the exception leaves the method before any registry lookup.
            version = Version.Parse(fileVersionInfo.FileVersion);
            // The values taken from the file stay as defaults. The local function overwrites each
            // one only when it finds a non-empty registry value.
            GetVersion64(ref displayName, ref version);

            void GetVersion64(ref string d, ref Version v)
            {
                // Registry64 is requested explicitly, so the 64-bit installer data is read even
                // from a 32-bit process.
                using (var localKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                {
                    using (var userDataKey = localKey.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Installer\UserData"))
                    {
                        if (userDataKey == null)
                        {
                            return;
                        }

                        // Get data for all installed product packages
                        foreach (var netPackage in userDataKey.GetSubKeyNames())
                        {
                            // Path.Combine joins with a backslash on Windows, which gives a
                            // relative registry path such as "<key>\Components".
                            using (var components = userDataKey.OpenSubKey(Path.Combine(netPackage, "Components")))
                            {
                                if (components == null)
                                {
                                    continue;
                                }
                                
                                foreach (var componentId in components.GetSubKeyNames())
                                {
                                    using (var properties = components.OpenSubKey(componentId))
                                    {
                                        // Each value name under a component key is treated as a
                                        // product code, and its data is compared with the assembly
                                        // path.
                                        if (properties?.GetValueNames() is string[] productCodes)
                                        {
                                            foreach (var productCode in productCodes)
                                            {
                                                // The branch is taken when the value's data is not a
                                                // string, or when it equals filePath ignoring case.
                                                // The product code from that value then selects the
                                                // Products subkey to read.
                                                if (!(properties.GetValue(productCode) is string installedFilePath)
                                                    || installedFilePath.Equals(filePath, StringComparison.CurrentCultureIgnoreCase))
                                                {
                                                    using (var installed = userDataKey.OpenSubKey(Path.Combine(netPackage, "Products", productCode, "InstallProperties")))
                                                    {
                                                        var installedVersion = installed?.GetValue("DisplayVersion") as string;
                                                        if (!string.IsNullOrEmpty(installedVersion))
                                                        {
                                                            // Version.Parse throws if DisplayVersion is not
                                                            // dotted numeric. The exception propagates out of
                                                            // GetVersionInfo.
                                                            v = Version.Parse(installedVersion);
                                                        }

                                                        var installedDisplayName = installed?.GetValue("DisplayName") as string;
                                                        if (!string.IsNullOrEmpty(installedDisplayName))
                                                        {
                                                            d = installedDisplayName;
                                                        }

                                                        // The method returns after the first matching
                                                        // product even if InstallProperties was missing or
                                                        // empty, so no later product is examined.
                                                        return;
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }
    }
}
