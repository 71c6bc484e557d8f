/*
 * Serves script include files from a directory whose contents are pinned by a manifest. The caller
 * supplies the directory and the expected SHA-256 of manifest.json. The manifest is hash-checked
 * and validated once, on the first Load. Each Load then looks a logical name up in the resulting
 * table and returns the file's bytes only when their length and hash match the entry. Any flaw in
 * the manifest disables the whole table, so every lookup reports NotFound, while a flaw in a
 * single file yields Error for that file alone.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace NWN2ScriptCompiler.ToolsetPlugin
{
    internal sealed class OptionalScriptSdk
    {
        private const string ManifestSchema = "legends-script-sdk-manifest-v1";
        private const string ContractGeneratorValue = "Legends.ScriptSDK/1";
        private const string ContractProfileValue = "nwn2ee-base-x1-x2-v1";

        private readonly string _root;
        private readonly string _manifestHash;
        /// <summary>
        /// ReadManifest builds this on first use and the result is then cached, including a null
        /// result, so a rejected manifest is not read again by this instance.
        /// </summary>
        private readonly Lazy<Dictionary<string, Resource>> _resources;

        internal OptionalScriptSdk(string root, string manifestHash)
        {
            _root = root;
            _manifestHash = manifestHash;
            _resources = new Lazy<Dictionary<string, Resource>>(ReadManifest);
        }

        internal NativeResourceLoadStatus Load(
            string logicalName,
            out byte[] content)
        {
            content = null;
            Dictionary<string, Resource> resources = _resources.Value;
            Resource resource;
            // Names match case-insensitively against the stem taken from the manifest path, so
            // "Foo" finds the entry for include/foo.nss.
            if (resources == null
                || !resources.TryGetValue(logicalName, out resource))
            {
                return NativeResourceLoadStatus.NotFound;
            }

            // Failures classified by IsUnavailable become Error; any other exception propagates to
            // the caller.
            try
            {
                string path = Path.Combine(
                    _root,
                    resource.Path.Replace('/', Path.DirectorySeparatorChar));
                byte[] bytes = File.ReadAllBytes(path);
                // The file is re-read and re-hashed on every call, so a change on disk after the
                // manifest was loaded yields Error rather than altered content.
                if (bytes.Length != resource.Size
                    || !HashEquals(bytes, resource.Sha256))
                {
                    return NativeResourceLoadStatus.Error;
                }

                content = bytes;
                return NativeResourceLoadStatus.Found;
            }
            catch (Exception exception) when (IsUnavailable(exception))
            {
                return NativeResourceLoadStatus.Error;
            }
        }

        /// <summary>
        /// Returns the table keyed by file stem, or null when any check fails; it never returns
        /// part of a table, so one bad entry rejects the whole manifest.
        /// </summary>
        private Dictionary<string, Resource> ReadManifest()
        {
            try
            {
                // The root must be absolute and the expected hash exactly 64 hex digits before any
                // disk access happens.
                if (string.IsNullOrWhiteSpace(_root)
                    || !Path.IsPathRooted(_root)
                    || !Sha256.IsMatch(_manifestHash ?? string.Empty))
                {
                    return null;
                }

                byte[] manifestBytes = File.ReadAllBytes(
                    Path.Combine(_root, "manifest.json"));
                // The raw bytes are hashed before parsing, so content that differs from the pinned
                // hash is never deserialized.
                if (!HashEquals(manifestBytes, _manifestHash))
                {
                    return null;
                }

                Manifest manifest;
                using (MemoryStream stream = new MemoryStream(
                    manifestBytes,
                    false))
                {
                    manifest = (Manifest)new DataContractJsonSerializer(
                        typeof(Manifest)).ReadObject(stream);
                }

                // The declared outputCount must agree with the entry count, e.g. outputCount 3
                // with four files rejects the manifest.
                if (manifest == null
                    || manifest.Schema != ManifestSchema
                    || manifest.Contract == null
                    || manifest.Contract.Files == null
                    || manifest.Contract.Generator != ContractGeneratorValue
                    || manifest.Contract.Profile != ContractProfileValue
                    || manifest.Contract.OutputCount
                        != manifest.Contract.Files.Length)
                {
                    return null;
                }

                // OrdinalIgnoreCase applies to the duplicate check too, so include/A.nss and
                // include/a.nss cannot both be listed.
                Dictionary<string, Resource> resources =
                    new Dictionary<string, Resource>(
                        StringComparer.OrdinalIgnoreCase);
                foreach (Resource resource in manifest.Contract.Files)
                {
                    if (resource == null
                        || resource.Size < 0L
                        || !Sha256.IsMatch(resource.Sha256 ?? string.Empty)
                        || (resource.SourceLayer != "base"
                            && resource.SourceLayer != "x1"
                            && resource.SourceLayer != "x2"))
                    {
                        return null;
                    }

                    // Group 1 captures a stem of 1–32 letters, digits, underscores or hyphens
                    // directly under include/, e.g. include/my_lib.nss gives my_lib; nested
                    // folders fail the match.
                    Match match = ResourcePath.Match(resource.Path ?? string.Empty);
                    if (!match.Success || resources.ContainsKey(match.Groups[1].Value))
                    {
                        return null;
                    }

                    resources.Add(match.Groups[1].Value, resource);
                }

                return resources;
            }
            catch (Exception exception)
                when (IsUnavailable(exception) || exception is SerializationException)
            {
                // SerializationException covers malformed JSON and absent members marked
                // IsRequired.
                return null;
            }
        }

        /// <summary>
        /// Hashes to 64 uppercase hex digits (BitConverter output with dashes removed) and compares
        /// ignoring case, so the expected value may use either case.
        /// </summary>
        private static bool HashEquals(byte[] bytes, string expected)
        {
            using (SHA256 sha256 = SHA256.Create())
            {
                string actual = BitConverter.ToString(sha256.ComputeHash(bytes))
                    .Replace("-", string.Empty);
                return string.Equals(actual, expected, StringComparison.OrdinalIgnoreCase);
            }
        }

        private static bool IsUnavailable(Exception exception)
        {
            return exception is IOException
                || exception is UnauthorizedAccessException
                || exception is SecurityException
                || exception is ArgumentException
                || exception is NotSupportedException;
        }

        /// <summary>
        /// \A and \z anchor the whole string, so a trailing newline or any extra character fails
        /// the match.
        /// </summary>
        private static readonly Regex Sha256 = new Regex(
            "\\A[0-9A-Fa-f]{64}\\z",
            RegexOptions.CultureInvariant);
        private static readonly Regex ResourcePath = new Regex(
            "\\Ainclude/([A-Za-z0-9_-]{1,32})\\.nss\\z",
            RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

        /// <summary>
        /// IsRequired on every member makes deserialization throw when a key is absent instead of
        /// leaving a default.
        /// </summary>
        [DataContract]
        private sealed class Manifest
        {
            [DataMember(Name = "schema", IsRequired = true)]
            public string Schema { get; set; }

            [DataMember(Name = "contract", IsRequired = true)]
            public Contract Contract { get; set; }
        }

        [DataContract]
        private sealed class Contract
        {
            [DataMember(Name = "generator", IsRequired = true)]
            public string Generator { get; set; }

            [DataMember(Name = "profile", IsRequired = true)]
            public string Profile { get; set; }

            [DataMember(Name = "outputCount", IsRequired = true)]
            public int OutputCount { get; set; }

            [DataMember(Name = "files", IsRequired = true)]
            public Resource[] Files { get; set; }
        }

        [DataContract]
        private sealed class Resource
        {
            [DataMember(Name = "path", IsRequired = true)]
            public string Path { get; set; }

            [DataMember(Name = "sourceLayer", IsRequired = true)]
            public string SourceLayer { get; set; }

            [DataMember(Name = "size", IsRequired = true)]
            public long Size { get; set; }

            [DataMember(Name = "sha256", IsRequired = true)]
            public string Sha256 { get; set; }
        }
    }
}
