/*
 * Reads a build contract stamped into an assembly as metadata key/value pairs and turns it into
 * three normalized identities. Load collects only the three contract keys and hands the map to the
 * validators. The native compiler hash and the native build identity are required, and any fault
 * in them throws an Invalid activation exception. The script SDK manifest hash is optional and
 * falls back to null. Instances come only from Load, since the constructor and all setters are
 * private.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text.RegularExpressions;

namespace NWN2ScriptCompiler.ToolsetPlugin
{
    internal sealed class EmbeddedPluginBuildContract
    {
        internal const string NativeCompilerSha256Key =
            "NWN2.NativeCompilerSha256";
        internal const string NativeCompilerBuildIdentityKey =
            "NWN2.NativeCompilerBuildIdentity";
        internal const string ScriptSdkManifestSha256Key =
            "NWN2.ScriptSdkManifestSha256";

        private EmbeddedPluginBuildContract()
        {
        }

        internal string NativeCompilerSha256 { get; private set; }
        internal string NativeCompilerBuildIdentity { get; private set; }
        internal string ScriptSdkManifestSha256 { get; private set; }

        internal static EmbeddedPluginBuildContract Load(Assembly assembly)
        {
            if (assembly == null)
            {
                throw new ArgumentNullException(nameof(assembly));
            }
            Dictionary<string, string> values = new Dictionary<string, string>(
                StringComparer.Ordinal);
            foreach (object attributeObject in
                     assembly.GetCustomAttributes(typeof(AssemblyMetadataAttribute), false))
            {
                AssemblyMetadataAttribute attribute = attributeObject as
                    AssemblyMetadataAttribute;
                // Metadata whose key is outside the contract is skipped, so unrelated
                // AssemblyMetadata entries never reach the duplicate check.
                if (attribute != null && IsContractKey(attribute.Key))
                {
                    // A repeated SDK manifest key is not an error: its value becomes null, which
                    // OptionalSdkSha256 then reports as absent. A repeated required key throws
                    // instead.
                    if (values.ContainsKey(attribute.Key) &&
                        attribute.Key == ScriptSdkManifestSha256Key)
                    {
                        values[attribute.Key] = null;
                    }
                    else if (values.ContainsKey(attribute.Key))
                    {
                        throw Invalid("The embedded plugin build contract contains a duplicate field.");
                    }
                    else
                    {
                        values.Add(attribute.Key, attribute.Value);
                    }
                }
            }
            return new EmbeddedPluginBuildContract
            {
                NativeCompilerSha256 = RequiredSha256(
                    values,
                    NativeCompilerSha256Key),
                NativeCompilerBuildIdentity = RequiredBuildIdentity(
                    values,
                    NativeCompilerBuildIdentityKey),
                ScriptSdkManifestSha256 =
                    OptionalSdkSha256(values)
            };
        }

        /// <summary>
        /// Returns null rather than throwing when the SDK hash is missing, was nulled by a
        /// duplicate, or is not exactly 64 hex characters. A valid value is uppercased, so "ab12…"
        /// becomes "AB12…".
        /// </summary>
        private static string OptionalSdkSha256(Dictionary<string, string> values)
        {
            string value;
            if (!values.TryGetValue(
                    ScriptSdkManifestSha256Key,
                    out value) ||
                !Regex.IsMatch(
                    value ?? string.Empty,
                    @"\A[0-9A-Fa-f]{64}\z"))
            {
                return null;
            }
            return value.ToUpperInvariant();
        }

        private static bool IsContractKey(string key)
        {
            return string.Equals(key, NativeCompilerSha256Key, StringComparison.Ordinal) ||
                   string.Equals(
                       key,
                       NativeCompilerBuildIdentityKey,
                       StringComparison.Ordinal) ||
                   string.Equals(
                       key,
                       ScriptSdkManifestSha256Key,
                       StringComparison.Ordinal);
        }

        /// <summary>
        /// Accepts exactly 64 hex digits of either case, anchored by \A and \z so that a trailing
        /// newline fails. The value comes back uppercased, and a missing, blank or malformed value
        /// throws.
        /// </summary>
        private static string RequiredSha256(
            Dictionary<string, string> values,
            string key)
        {
            string value;
            if (!values.TryGetValue(key, out value) ||
                string.IsNullOrWhiteSpace(value) ||
                !Regex.IsMatch(value, @"\A[0-9A-Fa-f]{64}\z"))
            {
                throw Invalid("The embedded plugin build contract contains an invalid SHA-256 identity.");
            }
            return value.ToUpperInvariant();
        }

        /// <summary>
        /// Makes the same checks as RequiredSha256 but for 40 hex digits, and the result is
        /// lowercased rather than uppercased. The two identity kinds therefore use different
        /// canonical cases.
        /// </summary>
        private static string RequiredBuildIdentity(
            Dictionary<string, string> values,
            string key)
        {
            string value;
            if (!values.TryGetValue(key, out value) ||
                string.IsNullOrWhiteSpace(value) ||
                !Regex.IsMatch(value, @"\A[0-9A-Fa-f]{40}\z"))
            {
                throw Invalid(
                    "The embedded native build identity is invalid.");
            }
            return value.ToLowerInvariant();
        }

        private static PluginActivationContractException Invalid(string message)
        {
            return new PluginActivationContractException(
                PluginActivationContractFailureKind.Invalid,
                message);
        }
    }
}
