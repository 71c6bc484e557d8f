/*
 * Finds and checks the install folder recorded under the 64-bit machine registry view. Resolve
 * reads the string value and passes it to Validate. Every failure along the way, from a missing
 * key to a bad path, surfaces as the same Invalid activation exception with a fixed component and
 * failure class.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace NWN2ScriptCompiler.ToolsetPlugin
{
    internal static class InstalledProductRegistration
    {
        internal const string KeyPath =
            @"Software\Legends\NWN2 Script Compiler";
        internal const string InstallPathValue = "InstallPath";

        internal static string Resolve()
        {
            try
            {
                using (RegistryKey machine = RegistryKey.OpenBaseKey(
                    RegistryHive.LocalMachine,
                    RegistryView.Registry64))
                using (RegistryKey key = machine.OpenSubKey(KeyPath, false))
                {
                    // Rejects a missing key, or a value that is not of plain string kind, such as
                    // an expandable string.
                    if (key == null ||
                        key.GetValueKind(InstallPathValue) !=
                            RegistryValueKind.String)
                    {
                        throw new InvalidOperationException();
                    }
                    // Environment names are not expanded, so raw %VAR% text reaches Validate and
                    // is refused there.
                    return Validate(
                        key.GetValue(
                            InstallPathValue,
                            null,
                            RegistryValueOptions.DoNotExpandEnvironmentNames) as
                                string);
                }
            }
            catch (PluginActivationContractException)
            {
                throw;
            }
            catch (Exception)
            {
                throw Invalid();
            }
        }

        /// <summary>
        /// Requires an existing folder given as a drive-letter absolute path with no '%'. Returns
        /// the full path without trailing separators.
        /// </summary>
        internal static string Validate(string path)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(path) ||
                    !Regex.IsMatch(path, @"^[A-Za-z]:\\") ||
                    path.IndexOf('%') >= 0 ||
                    !Directory.Exists(path))
                {
                    throw new InvalidOperationException();
                }
                string fullPath = Path.GetFullPath(path).TrimEnd(
                    Path.DirectorySeparatorChar);
                // Rejects a drive root, since C:\ trims to C:, which has length 2. D:\Tools\ comes
                // back as D:\Tools.
                if (fullPath.Length <= 2)
                {
                    throw new InvalidOperationException();
                }
                return fullPath;
            }
            catch (Exception)
            {
                throw Invalid();
            }
        }

        private static PluginActivationContractException Invalid()
        {
            return new PluginActivationContractException(
                PluginActivationContractFailureKind.Invalid,
                "ProductRegistration",
                "InvalidInstallPath",
                "The installed product registration is unavailable or invalid.");
        }
    }
}
