/*
 * Binds the plugin to one native compiler and a per-user support folder, and turns Toolset script
 * resources into a throwaway folder of .nss files for each compile. CreateSelfContained derives
 * all paths from the support root, the installed product root and the assembly's embedded build
 * contract. ValidateShape checks their form without disk access, and ValidateForLoad checks the
 * disk, the native file's hash and the Toolset's compiler field. ToolsetScriptResourceSource picks
 * one entry per script name, ScriptResourceSnapshotMaterializer writes the winners plus open
 * editor text under a cache root, and ScriptSnapshot deletes that folder on Dispose.
 * ToolsetDependencyFile and ToolsetDiagnosticSink format dependency rules and Toolset messages.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using NWN2Toolset;
using NWN2Toolset.Plugins;
using OEIShared.IO;
using OEIShared.Utils;

namespace NWN2ScriptCompiler.ToolsetPlugin
{
    /// <summary>
    /// Runtime paths and identities that bind this plugin assembly to its
    /// matching native-compiler contract.
    /// </summary>
    public sealed class PluginRuntimeContract
    {
        /// <summary>
        /// Joined to the directory returned by InstalledProductRegistration.Validate, so the native
        /// compiler is looked for beside the installed product rather than under SupportRoot.
        /// </summary>
        internal const string NativeCompilerFileName = "pelnevel_native.dll";
        internal const string NativeRuntimeDirectoryName = "Runtime";
        internal const string ScriptSdkDirectoryName = "ScriptSDK";
        internal const string CacheDirectoryName = "Cache";
        internal const string WorkingDirectoryName = "Working";
        internal const string EvidenceDirectoryName = "Evidence";
        /// <summary>
        /// Placed under SupportRoot\Evidence. ValidateLifecycleEvidenceTarget requires that folder
        /// to exist already and the full path not to be a directory.
        /// </summary>
        internal const string LifecycleEvidenceFileName =
            "NWN2ScriptCompiler.ToolsetPlugin.lifecycle.jsonl";
        internal const string StockCompilerTypeName =
            "ManagedNWScript.ManagedScriptCompiler";
        /// <summary>
        /// 30000 ms sits inside the 100 to 600000 range that ValidateShape enforces, so a
        /// self-contained contract passes that check.
        /// </summary>
        internal const int ExternalAdapterCompileTimeoutMilliseconds =
            30000;

        /// <summary>
        /// The setters are public, so values can change after construction; ValidateShape and
        /// ValidateForLoad re-check them rather than relying on how CreateSelfContained built them.
        /// </summary>
        public string SupportRoot { get; set; }
        public string CompilerPath { get; set; }
        public string CompilerSha256 { get; set; }
        public string ExpectedNativeBuildIdentity { get; set; }
        public string ScriptSdkRoot { get; set; }
        public string ScriptSdkManifestSha256 { get; set; }
        public string CacheRoot { get; set; }
        public string WorkingDirectory { get; set; }
        public string LifecycleEvidencePath { get; set; }
        public string ExpectedStockCompilerType { get; set; }
        public int CompileTimeoutMilliseconds { get; set; }

        /// <summary>
        /// Builds a contract whose paths hang off two roots. SupportRoot holds the SDK, cache,
        /// working and evidence folders, and the directory returned by
        /// InstalledProductRegistration.Validate holds the native compiler. For a support root R
        /// the result holds R\ScriptSDK, R\Cache, R\Working and
        /// R\Evidence\NWN2ScriptCompiler.ToolsetPlugin.lifecycle.jsonl.
        /// </summary>
        internal static PluginRuntimeContract CreateSelfContained(
            string supportRoot,
            Assembly managedPluginAssembly,
            string installedProductRoot)
        {
            // Rejected before Path.GetFullPath runs, because GetFullPath would otherwise resolve a
            // relative root against the process's current directory and succeed.
            if (string.IsNullOrWhiteSpace(supportRoot) ||
                !Path.IsPathRooted(supportRoot))
            {
                throw new PluginActivationContractException(
                    PluginActivationContractFailureKind.Invalid,
                    "The resolved product support root is invalid.");
            }
            // The hashes and the native build identity come from the assembly's embedded contract,
            // so ValidateForLoad later compares the file on disk with what this build expects.
            var buildContract = EmbeddedPluginBuildContract.Load(managedPluginAssembly);
            string resolvedSupportRoot = Path.GetFullPath(supportRoot);
            var contract = new PluginRuntimeContract
            {
                SupportRoot = resolvedSupportRoot,
                CompilerPath = Path.Combine(
                    InstalledProductRegistration.Validate(installedProductRoot),
                    NativeCompilerFileName),
                CompilerSha256 = buildContract.NativeCompilerSha256,
                ExpectedNativeBuildIdentity = buildContract.NativeCompilerBuildIdentity,
                ScriptSdkRoot = Path.Combine(
                    resolvedSupportRoot, ScriptSdkDirectoryName),
                ScriptSdkManifestSha256 = buildContract.ScriptSdkManifestSha256,
                CacheRoot = Path.Combine(
                    resolvedSupportRoot, CacheDirectoryName),
                WorkingDirectory = Path.Combine(
                    resolvedSupportRoot, WorkingDirectoryName),
                LifecycleEvidencePath = Path.Combine(
                    resolvedSupportRoot,
                    EvidenceDirectoryName,
                    LifecycleEvidenceFileName),
                ExpectedStockCompilerType = StockCompilerTypeName,
                CompileTimeoutMilliseconds =
                    ExternalAdapterCompileTimeoutMilliseconds,
            };
            // Running the shape check before returning means no contract with a malformed hash,
            // identity or out-of-range timeout leaves this factory. Those failures surface as
            // InvalidOperationException, not PluginActivationContractException.
            contract.ValidateShape();
            return contract;
        }

        /// <summary>
        /// Checks the support root on disk and reports each failure as an IdentityMismatch under
        /// the SupportRootAnchor component, with class InvalidAnchor, PathConflict or
        /// MissingDirectory. The root must already exist; this method does not create it.
        /// </summary>
        internal static void ValidateSupportRootAnchor(string supportRoot)
        {
            if (string.IsNullOrWhiteSpace(supportRoot) ||
                !Path.IsPathRooted(supportRoot))
            {
                throw IdentityFailure(
                    "SupportRootAnchor",
                    "InvalidAnchor",
                    "The current-user product support root is invalid.");
            }
            string resolved;
            try
            {
                // GetFullPath can throw for malformed input such as illegal characters; that is
                // folded into the same InvalidAnchor failure as an empty or relative root.
                resolved = Path.GetFullPath(supportRoot);
            }
            catch (Exception exception)
            {
                throw IdentityFailure(
                    "SupportRootAnchor",
                    "InvalidAnchor",
                    "The current-user product support root is invalid.",
                    exception);
            }
            // Tested before the directory check so that a file sitting at the path reports
            // PathConflict rather than the less precise MissingDirectory.
            if (File.Exists(resolved))
            {
                throw IdentityFailure(
                    "SupportRootAnchor",
                    "PathConflict",
                    "The current-user product support root names a file.");
            }
            if (!Directory.Exists(resolved))
            {
                throw IdentityFailure(
                    "SupportRootAnchor",
                    "MissingDirectory",
                    "The current-user product support root was not staged.");
            }
        }

        /// <summary>
        /// Checks form only, without touching the disk. It throws InvalidOperationException at the
        /// first failing rule, so the order of these calls decides which message a contract with
        /// several faults reports.
        /// </summary>
        public void ValidateShape()
        {
            RequireAbsolutePath(SupportRoot, "SupportRoot");
            RequireAbsolutePath(CompilerPath, "CompilerPath");
            RequireSha256(CompilerSha256, "CompilerSha256");
            RequireBuildIdentity(ExpectedNativeBuildIdentity);
            RequireAbsolutePath(CacheRoot, "CacheRoot");
            RequireAbsolutePath(WorkingDirectory, "WorkingDirectory");
            RequireAbsolutePath(LifecycleEvidencePath, "LifecycleEvidencePath");
            if (string.IsNullOrWhiteSpace(ExpectedStockCompilerType))
            {
                throw new InvalidOperationException(
                    "ExpectedStockCompilerType is required.");
            }
            // The bounds are inclusive: 100 and 600000 (ten minutes) pass, while 99 and 600001
            // fail.
            if (CompileTimeoutMilliseconds < 100 ||
                CompileTimeoutMilliseconds > 600000)
            {
                throw new InvalidOperationException(
                    "CompileTimeoutMilliseconds must be between 100 and 600000.");
            }
        }

        /// <summary>
        /// Runs the load-time checks in a fixed order: null arguments, form, support root, native
        /// runtime folder, the native file's SHA-256, cache root, and finally the host type.
        /// Failures raised in this method become PluginActivationContractException naming a
        /// component and a failure class; a null argument throws ArgumentNullException instead.
        /// </summary>
        internal void ValidateForLoad(
            IIdentityVerifier identityVerifier,
            Type compilerOwnerType,
            IToolsetHostContractValidator hostContractValidator)
        {
            if (identityVerifier == null)
            {
                throw new ArgumentNullException("identityVerifier");
            }
            if (compilerOwnerType == null)
            {
                throw new ArgumentNullException("compilerOwnerType");
            }
            if (hostContractValidator == null)
            {
                throw new ArgumentNullException("hostContractValidator");
            }
            try
            {
                // Shape errors arrive as InvalidOperationException and are rewrapped with kind
                // Invalid, component EmbeddedContract and class InvalidContract, keeping the
                // original as the inner exception.
                ValidateShape();
            }
            catch (Exception exception)
            {
                throw new PluginActivationContractException(
                    PluginActivationContractFailureKind.Invalid,
                    "EmbeddedContract",
                    "InvalidContract",
                    "The embedded activation contract is invalid.", exception);
            }
            ValidateSupportRootAnchor(SupportRoot);
            // Checking the folder before hashing means a missing runtime folder is reported as
            // MissingDirectory under NativeRuntimeDirectory. A present folder with no compiler in
            // it becomes MissingFile under NativeRuntime instead.
            RequireDirectory(
                Path.GetDirectoryName(CompilerPath),
                "NativeRuntimeDirectory");
            VerifyOwnedFile(
                identityVerifier,
                CompilerPath,
                CompilerSha256,
                "NativeRuntime",
                "Embedded native compiler contract");
            // Only a file standing in the way is an error; an absent cache root passes, and
            // Materialize creates the cache root it is given with Directory.CreateDirectory.
            if (File.Exists(CacheRoot))
            {
                throw IdentityFailure(
                    "CacheRoot",
                    "PathConflict",
                    "The isolated cache root names a file.");
            }
            // Runs last; with ToolsetHostContractValidator it requires the owner type to have
            // exactly one static non-public IScriptCompiler field.
            hostContractValidator.Validate(compilerOwnerType);
        }

        /// <summary>
        /// Every failure, including shape errors and exceptions from GetFullPath, is rewrapped as
        /// an IdentityMismatch activation failure with the original as the inner exception. The
        /// evidence file itself may be absent; only its parent folder must already exist, and the
        /// path must not name a directory.
        /// </summary>
        internal void ValidateLifecycleEvidenceTarget()
        {
            try
            {
                ValidateShape();
                string resolved = Path.GetFullPath(LifecycleEvidencePath);
                string parent = Path.GetDirectoryName(resolved);
                if (string.IsNullOrWhiteSpace(parent) ||
                    !Directory.Exists(parent))
                {
                    throw new InvalidOperationException(
                        "The lifecycle evidence directory is unavailable.");
                }
                if (Directory.Exists(resolved))
                {
                    throw new InvalidOperationException(
                        "The lifecycle evidence base path names a directory.");
                }
            }
            catch (Exception exception)
            {
                throw new PluginActivationContractException(
                    PluginActivationContractFailureKind.IdentityMismatch,
                    "The derived lifecycle evidence target did not validate.",
                    exception);
            }
        }

        /// <summary>
        /// Computed on each read from ScriptSdkRoot; Path.Combine throws ArgumentNullException if
        /// ScriptSdkRoot is null.
        /// </summary>
        public string ScriptSdkIncludeRoot
        {
            get { return Path.Combine(ScriptSdkRoot, "include"); }
        }

        public string ScriptSdkManifestPath
        {
            get { return Path.Combine(ScriptSdkRoot, "manifest.json"); }
        }

        private static void RequireAbsolutePath(string value, string name)
        {
            if (string.IsNullOrWhiteSpace(value) || !Path.IsPathRooted(value))
            {
                throw new InvalidOperationException(
                    name + " must be an absolute derived runtime path.");
            }
        }

        /// <summary>
        /// \A and \z anchor the whole string, so a trailing newline fails where $ would have let it
        /// through. Both letter cases pass because FileIdentityVerifier compares without regard to
        /// case.
        /// </summary>
        private static void RequireSha256(string value, string name)
        {
            if (string.IsNullOrWhiteSpace(value) ||
                !Regex.IsMatch(value, @"\A[0-9A-Fa-f]{64}\z"))
            {
                throw new InvalidOperationException(
                    name + " must be a 64-character hexadecimal SHA-256 value.");
            }
        }

        /// <summary>
        /// Same anchored form as RequireSha256, but exactly 40 hexadecimal characters.
        /// </summary>
        private static void RequireBuildIdentity(string value)
        {
            if (string.IsNullOrWhiteSpace(value) ||
                !Regex.IsMatch(value, @"\A[0-9A-Fa-f]{40}\z"))
            {
                throw new InvalidOperationException(
                    "ExpectedNativeBuildIdentity must be a 40-character hexadecimal identity.");
            }
        }

        /// <summary>
        /// Translates whatever the verifier throws into a failure class and rethrows it as an
        /// IdentityMismatch for the given component, keeping the original exception inside.
        /// </summary>
        private static void VerifyOwnedFile(
            IIdentityVerifier identityVerifier,
            string path,
            string expectedSha256,
            string logicalComponent,
            string label)
        {
            try
            {
                identityVerifier.VerifyFile(path, expectedSha256, label);
            }
            catch (Exception exception)
            {
                string failureClass;
                // FileNotFoundException and DirectoryNotFoundException derive from IOException, so
                // they must be tested first or they would be reported as IoFailure. Anything else,
                // such as the InvalidOperationException that FileIdentityVerifier throws on a hash
                // mismatch, lands in IdentityMismatch.
                if (exception is FileNotFoundException ||
                    exception is DirectoryNotFoundException)
                {
                    failureClass = "MissingFile";
                }
                else if (exception is UnauthorizedAccessException)
                {
                    failureClass = "AccessDenied";
                }
                else if (exception is IOException)
                {
                    failureClass = "IoFailure";
                }
                else
                {
                    failureClass = "IdentityMismatch";
                }
                throw IdentityFailure(
                    logicalComponent,
                    failureClass,
                    "A Tarvel-owned runtime identity did not validate.",
                    exception);
            }
        }

        /// <summary>
        /// If Path.GetDirectoryName returns null, as for a root path, Directory.Exists is false, so
        /// that case is also reported as MissingDirectory.
        /// </summary>
        private static void RequireDirectory(string path, string logicalComponent)
        {
            if (!Directory.Exists(path))
            {
                throw IdentityFailure(
                    logicalComponent,
                    "MissingDirectory",
                    "A required derived runtime directory is unavailable.");
            }
        }

        /// <summary>
        /// Returns the exception instead of throwing it, so callers write throw
        /// IdentityFailure(...) and the compiler sees the throw; for example, resolved counts as
        /// assigned after the catch in ValidateSupportRootAnchor. ToolsetHostContractValidator uses
        /// it too.
        /// </summary>
        internal static PluginActivationContractException IdentityFailure(
            string logicalComponent,
            string failureClass,
            string message,
            Exception innerException = null)
        {
            return new PluginActivationContractException(
                PluginActivationContractFailureKind.IdentityMismatch,
                logicalComponent,
                failureClass,
                message,
                innerException);
        }
    }

    internal sealed class FileIdentityVerifier : IIdentityVerifier
    {
        /// <summary>
        /// Checks existence first so the FileNotFoundException carries the path, then streams the
        /// file through SHA-256 without loading it whole. ToHex produces uppercase, so the
        /// comparison ignores case to accept lowercase expected values.
        /// </summary>
        public void VerifyFile(string path, string expectedSha256, string label)
        {
            if (!File.Exists(path))
            {
                throw new FileNotFoundException(label + " does not exist.", path);
            }
            string actual;
            using (var sha256 = SHA256.Create())
            using (var stream = File.OpenRead(path))
            {
                actual = ToHex(sha256.ComputeHash(stream));
            }
            if (!string.Equals(actual, expectedSha256, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException(label + " SHA-256 identity mismatch.");
            }
        }

        /// <summary>
        /// Unlike VerifyFile there is no existence check, so a missing file throws from
        /// File.OpenRead. The result is 64 uppercase hex characters.
        /// </summary>
        internal static string ComputeSha256(string path)
        {
            using (var sha256 = SHA256.Create())
            using (var stream = File.OpenRead(path))
            {
                return ToHex(sha256.ComputeHash(stream));
            }
        }

        /// <summary>
        /// Writes each byte as two characters, high nibble then low. For example, 0x3A becomes '3'
        /// then 'A', and a 32-byte SHA-256 digest becomes the 64 characters that RequireSha256
        /// expects.
        /// </summary>
        private static string ToHex(byte[] bytes)
        {
            var characters = new char[bytes.Length * 2];
            const string alphabet = "0123456789ABCDEF";
            for (int index = 0; index < bytes.Length; index++)
            {
                characters[index * 2] = alphabet[bytes[index] >> 4];
                characters[index * 2 + 1] = alphabet[bytes[index] & 0x0F];
            }
            return new string(characters);
        }
    }

    /// <summary>
    /// Holds content that has already been read. In Materialize a higher Precedence wins, and null
    /// Content is rejected only for names that survive filtering.
    /// </summary>
    internal sealed class ScriptResourceCandidate
    {
        public ScriptResourceCandidate(string logicalName, byte[] content, long precedence)
        {
            LogicalName = logicalName;
            Content = content;
            Precedence = precedence;
        }

        public string LogicalName { get; private set; }
        public byte[] Content { get; private set; }
        public long Precedence { get; private set; }
    }

    /// <summary>
    /// Defers reading until ReadContent is called, so discovery can pick winners without reading
    /// every resource. Each call invokes the delegate again.
    /// </summary>
    internal sealed class ScriptResourceDescriptor
    {
        private readonly Func<byte[]> _readContent;

        internal ScriptResourceDescriptor(
            string logicalName,
            Func<byte[]> readContent,
            long precedence)
        {
            LogicalName = logicalName;
            _readContent = readContent ?? throw new ArgumentNullException(nameof(readContent));
            Precedence = precedence;
        }

        internal string LogicalName { get; private set; }
        internal long Precedence { get; private set; }

        internal byte[] ReadContent()
        {
            return _readContent();
        }
    }

    /// <summary>
    /// Owns a per-compile folder. Dispose deletes Root recursively only when its last path segment
    /// starts with compile-, as the folders Materialize creates do, so a snapshot built around any
    /// other Root leaves that folder alone.
    /// </summary>
    internal sealed class ScriptSnapshot : IDisposable
    {
        private bool _disposed;

        public ScriptSnapshot(
            string root,
            string sourcePath,
            IDictionary<string, string> pathMappings)
        {
            Root = root;
            SourcePath = sourcePath;
            PathMappings = pathMappings;
        }

        public string Root { get; private set; }
        public string SourcePath { get; private set; }
        public IDictionary<string, string> PathMappings { get; private set; }

        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }
            // Set before deleting, so a Delete that throws is not retried by a second Dispose.
            _disposed = true;
            // A Root ending in a directory separator yields an empty name here, so nothing is
            // deleted.
            string name = Path.GetFileName(Root);
            if (!string.IsNullOrEmpty(name) &&
                name.StartsWith("compile-", StringComparison.Ordinal) &&
                Directory.Exists(Root))
            {
                Directory.Delete(Root, true);
            }
        }
    }

    internal sealed class ScriptResourceSnapshotMaterializer
    {
        /// <summary>
        /// Stricter than RepresentableSnapshotName: NormalizeLogicalName uses this letters, digits
        /// and underscore form, while snapshot candidates may also contain a hyphen.
        /// </summary>
        private static readonly Regex ValidResRef =
            new Regex(@"\A[A-Za-z0-9_]{1,32}\z", RegexOptions.CultureInvariant | RegexOptions.Compiled);
        private static readonly Regex RepresentableSnapshotName =
            new Regex(
                @"\A[A-Za-z0-9_-]{1,32}\z",
                RegexOptions.CultureInvariant | RegexOptions.Compiled);
        private readonly IScriptResourceSource _source;
        private readonly string _cacheRoot;

        /// <summary>
        /// The cache root is resolved to a full path once; the folder itself is created only when
        /// Materialize runs.
        /// </summary>
        public ScriptResourceSnapshotMaterializer(IScriptResourceSource source, string cacheRoot)
        {
            _source = source ?? throw new ArgumentNullException("source");
            if (string.IsNullOrWhiteSpace(cacheRoot) || !Path.IsPathRooted(cacheRoot))
            {
                throw new InvalidOperationException("The snapshot cache root must be absolute.");
            }
            _cacheRoot = Path.GetFullPath(cacheRoot);
        }

        /// <summary>
        /// Builds a fresh compile-&lt;32 hex digits&gt; folder under the cache root with one .nss
        /// file per surviving script name. Candidates are visited from highest precedence down, and
        /// the first per case-insensitive name is kept; open editor text for the primary then
        /// overrides. Any exception deletes the folder before rethrowing. The caller owns the
        /// returned snapshot and disposes it to remove the folder.
        /// </summary>
        public ScriptSnapshot Materialize(string requestedName)
        {
            // Validated before any directory is created, so a bad name leaves the disk untouched.
            string primary = ValidatePrimaryName(requestedName);
            Directory.CreateDirectory(_cacheRoot);
            // The N format is 32 hex digits without hyphens, so each call gets its own folder, and
            // the compile- prefix matches what ScriptSnapshot.Dispose requires before deleting.
            string root = Path.Combine(_cacheRoot, "compile-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(root);
            try
            {
                var winners = new Dictionary<string, ScriptResourceCandidate>(StringComparer.OrdinalIgnoreCase);
                // OrderByDescending buffers the whole source before the first candidate is
                // examined. Example: candidates Foo.nss at precedence 9 and foo at 5 both
                // normalize to one key; the precedence-9 one is visited first and kept, and the
                // other is skipped because the dictionary ignores case.
                foreach (var candidate in _source.EnumerateScripts().OrderByDescending(value => value.Precedence))
                {
                    string normalized;
                    // The primary is matched before normalization, so a requested name that passes
                    // ValidatePrimaryName but not RepresentableSnapshotName, such as one
                    // containing a space, is still kept under the requested spelling.
                    if (IsRequestedPrimary(candidate.LogicalName, primary))
                    {
                        normalized = primary;
                    }
                    else if (!TryNormalizeSnapshotCandidateName(candidate.LogicalName, out normalized))
                    {
                        continue;
                    }
                    // Checked only after the name filter, so a skipped candidate may carry null
                    // content without failing the call.
                    if (candidate.Content == null)
                    {
                        throw new InvalidOperationException("A script resource has no content.");
                    }
                    // Equal precedence keeps the first candidate in
                    // enumeration order.
                    if (!winners.ContainsKey(normalized))
                    {
                        winners.Add(normalized, candidate);
                    }
                }

                string editorSource;
                // Open editor text for the primary replaces whatever stored version won, and
                // long.MaxValue records that it outranks every stored candidate. It is encoded as
                // UTF-8 without a byte order mark, and null text would become an empty file.
                if (_source.TryGetCurrentSource(primary, out editorSource))
                {
                    winners[primary] = new ScriptResourceCandidate(
                        primary,
                        new UTF8Encoding(false).GetBytes(editorSource ?? string.Empty),
                        long.MaxValue);
                }
                // Thrown inside the try, so the folder just created is deleted.
                if (!winners.ContainsKey(primary))
                {
                    throw new InvalidOperationException("The requested script is not present in the effective resource snapshot.");
                }

                var pathMappings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                // Sorted so files are written in a fixed order regardless of dictionary iteration.
                foreach (var pair in winners.OrderBy(value => value.Key, StringComparer.OrdinalIgnoreCase))
                {
                    // The primary keeps the caller's spelling and every other file is lowercased.
                    // For a request of MyScript, a winner named NW_Helper is written as
                    // nw_helper.nss and the primary as MyScript.nss.
                    string logicalName = string.Equals(
                        pair.Key,
                        primary,
                        StringComparison.OrdinalIgnoreCase)
                        ? primary
                        : pair.Key.ToLowerInvariant();
                    string outputPath = Path.Combine(root, logicalName + ".nss");
                    File.WriteAllBytes(outputPath, pair.Value.Content);
                    // Keys are the full paths of the written files and values their names inside
                    // the snapshot. Keys cannot collide because winner names are already unique
                    // regardless of case.
                    pathMappings.Add(Path.GetFullPath(outputPath), logicalName + ".nss");
                }
                // Matches the path written for the primary above, since its key kept the exact
                // primary spelling.
                string sourcePath = Path.Combine(root, primary + ".nss");
                return new ScriptSnapshot(root, sourcePath, pathMappings);
            }
            catch
            {
                // The existence check covers a failure before or during creation, and throw;
                // passes the original exception and stack trace to the caller.
                if (Directory.Exists(root))
                {
                    Directory.Delete(root, true);
                }
                throw;
            }
        }

        /// <summary>
        /// Strips one trailing .nss in any case, then requires 1 to 32 characters, at most 32 UTF-8
        /// bytes, and no characters invalid in file names; the value is not trimmed. The byte limit
        /// matters for non-ASCII names: 20 copies of é are 40 bytes and fail, though they pass the
        /// character limit. A bare .nss leaves an empty name and is rejected.
        /// </summary>
        internal static string ValidatePrimaryName(string value)
        {
            if (value == null)
            {
                throw new InvalidOperationException("A primary script name is required.");
            }
            string primary = value.EndsWith(
                ".nss",
                StringComparison.OrdinalIgnoreCase)
                ? value.Substring(
                    0,
                    value.Length - 4)
                : value;
            if (primary.Length == 0 ||
                primary.Length > 32 ||
                Encoding.UTF8.GetByteCount(primary) >
                    32 ||
                primary.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            {
                throw new InvalidOperationException("Primary script basename must be a valid filename of length 1-32 within the native 32-byte limit.");
            }
            return primary;
        }

        /// <summary>
        /// Strips one .nss and compares ignoring case but does not trim, so FOO.nss matches foo
        /// while " foo" does not.
        /// </summary>
        internal static bool IsRequestedPrimary(string candidate, string requested)
        {
            if (candidate == null)
            {
                return false;
            }
            string comparable = candidate.EndsWith(
                ".nss",
                StringComparison.OrdinalIgnoreCase)
                ? candidate.Substring(
                    0,
                    candidate.Length - 4)
                : candidate;
            return string.Equals(
                comparable,
                requested,
                StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Throws rather than reporting false, so one bad dependency name aborts
        /// ToolsetDependencyFile.Create. Example: " Inc_Util.NSS " trims to Inc_Util.NSS, loses the
        /// extension and returns Inc_Util, while a name containing a hyphen fails here.
        /// </summary>
        internal static string NormalizeLogicalName(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                throw new InvalidOperationException("A script resource name is required.");
            }
            string normalized = value.Trim();
            if (normalized.EndsWith(
                    ".nss",
                    StringComparison.OrdinalIgnoreCase))
            {
                normalized = normalized.Substring(
                    0,
                    normalized.Length - 4);
            }
            if (!ValidResRef.IsMatch(normalized))
            {
                throw new InvalidOperationException("Script resource names must be 1-32 ASCII letters, digits, or underscores.");
            }
            return normalized;
        }

        /// <summary>
        /// Same trimming and extension stripping as NormalizeLogicalName, but returns false instead
        /// of throwing and admits hyphens, so candidates that cannot be represented are left out of
        /// the snapshot without error.
        /// </summary>
        private static bool TryNormalizeSnapshotCandidateName(
            string value,
            out string name)
        {
            name = null;
            if (string.IsNullOrWhiteSpace(value))
            {
                return false;
            }
            string normalized = value.Trim();
            if (normalized.EndsWith(
                ".nss",
                StringComparison.OrdinalIgnoreCase))
            {
                normalized = normalized.Substring(
                    0,
                    normalized.Length - 4);
            }
            if (!RepresentableSnapshotName.IsMatch(normalized))
            {
                return false;
            }
            name = normalized;
            return true;
        }
    }

    internal sealed class ToolsetHostContractValidator :
        IToolsetHostContractValidator
    {
        /// <summary>
        /// Passes only when exactly one static non-public field has the declared type
        /// IScriptCompiler exactly. Zero or several such fields both fail, and fields typed as a
        /// derived interface or implementing class do not count because the type test is equality.
        /// </summary>
        public void Validate(Type compilerOwnerType)
        {
            if (compilerOwnerType == null)
            {
                throw new ArgumentNullException(nameof(compilerOwnerType));
            }
            var candidateFields = compilerOwnerType
                .GetFields(
                    BindingFlags.Static |
                    BindingFlags.NonPublic)
                .Where(field =>
                    field.FieldType ==
                    typeof(IScriptCompiler))
                .ToArray();
            if (candidateFields.Length != 1)
            {
                throw PluginRuntimeContract.IdentityFailure(
                    "ToolsetHost",
                    "IncompatibleContract",
                    "The Toolset host does not expose the required compiler field contract.");
            }
        }
    }

    internal sealed class ToolsetScriptResourceSource :
        ILazyScriptResourceSource
    {
        /// <summary>
        /// Compared against ResourceType both when picking entries and when re-checking them around
        /// a read.
        /// </summary>
        internal const ushort ResNss = 2009;

        /// <summary>
        /// Reads each descriptor's content as its candidate is yielded, so enumerating this
        /// sequence reads every selected script.
        /// </summary>
        public IEnumerable<ScriptResourceCandidate> EnumerateScripts()
        {
            foreach (var descriptor in EnumerateScriptDescriptors())
            {
                yield return new ScriptResourceCandidate(
                    descriptor.LogicalName,
                    descriptor.ReadContent(),
                    descriptor.Precedence);
            }
        }

        public IEnumerable<ScriptResourceDescriptor>
            EnumerateScriptDescriptors()
        {
            // ResourceManager's repositories are fetched each time the sequence is enumerated;
            // DiscoverScripts is an iterator, so none of its work happens until then.
            return DiscoverScripts(
                ResourceManager.Instance.Repositories.Cast<
                    IResourceRepository>());
        }

        /// <summary>
        /// Picks one entry per script name: repository kinds are visited in the order ERF,
        /// directory, ZIP, KEY, repositories of one kind in the given order, and entries from last
        /// to first, and the first entry seen for a name wins. Example: if an ERF repository and a
        /// directory both hold inc_x, the ERF entry is kept. All selection runs on the first
        /// MoveNext, before any descriptor is yielded.
        /// </summary>
        internal static IEnumerable<ScriptResourceDescriptor>
            DiscoverScripts(
                IEnumerable<IResourceRepository>
                    repositories)
        {
            var structuralOrder = new[]
            {
                typeof(ERFResourceRepository),
                typeof(DirectoryResourceRepository),
                typeof(ZIPResourceRepository),
                typeof(KEYResourceRepository)
            };
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var selected = new List<IResourceEntry>();
            foreach (Type structuralType in structuralOrder)
            {
                foreach (var repository in repositories)
                {
                    // Exact structural class only.
                    if (repository.GetType() != structuralType)
                    {
                        continue;
                    }
                    // Scanning backwards means that when one repository lists a name twice, its
                    // later entry wins.
                    for (int index = repository.Resources.Count - 1;
                        index >= 0; index--)
                    {
                        var entry = repository.Resources[index];
                        if (entry.ResourceType != ResNss)
                        {
                            continue;
                        }
                        // seen ignores case, so INC_X and inc_x count as one name.
                        if (!seen.Add(entry.ResRef.Value))
                        {
                            continue;
                        }
                        selected.Add(entry);
                    }
                }
            }
            // Descriptors come out sorted by name and each has precedence 0, so in Materialize
            // every stored script ties and only editor text outranks them.
            foreach (var entry in selected.OrderBy(
                value => value.ResRef.Value,
                StringComparer.OrdinalIgnoreCase))
            {
                // Copied into locals so each lambda captures its own entry's name and repository
                // as they were at discovery, for comparison when the content is later read.
                var selectedLogicalName = entry.ResRef.Value;
                var selectedRepository = entry.Repository;
                yield return new ScriptResourceDescriptor(
                    selectedLogicalName,
                    () =>
                    {
                        // Checked before and after the read, so an entry whose type, repository or
                        // name changed after discovery or during the read fails instead of
                        // returning bytes for a different resource.
                        ValidateWinnerIdentity(
                            entry,
                            selectedRepository,
                            selectedLogicalName);
                        byte[] content = ReadEntry(entry);
                        ValidateWinnerIdentity(
                            entry,
                            selectedRepository,
                            selectedLogicalName);
                        return content;
                    },
                    0);
            }
        }

        /// <summary>
        /// The repository is compared by reference, so an entry now belonging to a different
        /// repository object fails even if that object looks equal.
        /// </summary>
        private static void ValidateWinnerIdentity(
            IResourceEntry entry,
            IResourceRepository repository,
            string logicalName)
        {
            if (entry.ResourceType != ResNss ||
                !object.ReferenceEquals(entry.Repository, repository) ||
                !string.Equals(
                    entry.ResRef.Value,
                    logicalName,
                    StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException(
                    "A selected script resource changed identity during the request.");
            }
        }

        /// <summary>
        /// Looks the name up through ResourceManager.GetEntry, finds the Toolset viewer open for
        /// that resource, and reads its public Editor and then Text properties by reflection. Any
        /// missing link returns false with content left null.
        /// </summary>
        public bool TryGetCurrentSource(string logicalName, out string content)
        {
            content = null;
            var entry = ResourceManager.Instance.GetEntry(
                new OEIResRef(logicalName), ResNss);
            if (entry == null || entry is MissingResourceEntry ||
                NWN2ToolsetMainForm.App == null)
            {
                return false;
            }
            var viewer = NWN2ToolsetMainForm.App.GetViewerForResource(
                entry.FullName);
            if (viewer == null)
            {
                return false;
            }
            var editorProperty = viewer.GetType().GetProperty(
                "Editor", BindingFlags.Instance | BindingFlags.Public);
            object editor = editorProperty == null ? null :
                editorProperty.GetValue(viewer, null);
            if (editor == null)
            {
                return false;
            }
            var textProperty = editor.GetType().GetProperty(
                "Text", BindingFlags.Instance | BindingFlags.Public);
            object text = textProperty == null ? null :
                textProperty.GetValue(editor, null);
            if (text == null)
            {
                return false;
            }
            content = (string)text;
            return true;
        }

        /// <summary>
        /// The using blocks dispose the stream before the finally calls Release, and Release runs
        /// even when GetStream or the copy throws.
        /// </summary>
        private static byte[] ReadEntry(IResourceEntry entry)
        {
            try
            {
                using (Stream stream = entry.GetStream(false))
                using (var buffer = new MemoryStream())
                {
                    stream.CopyTo(buffer);
                    return buffer.ToArray();
                }
            }
            finally
            {
                entry.Release();
            }
        }
    }

    /// <summary>
    /// Information and Error add a result and bring the verify pane forward, while Warning only
    /// adds one. With no Toolset main form, every message is dropped.
    /// </summary>
    internal sealed class ToolsetDiagnosticSink : IDiagnosticSink
    {
        public void Information(string message)
        {
            AddAndShow(NWN2VerifyOutputType.Success, message);
        }

        public void Warning(string message)
        {
            if (NWN2ToolsetMainForm.App != null)
            {
                NWN2ToolsetMainForm.App.VerifyOutput.AddResult(
                    NWN2VerifyOutputType.Warning, message);
            }
        }

        public void Error(string message)
        {
            AddAndShow(NWN2VerifyOutputType.Failure, message);
        }

        private static void AddAndShow(
            NWN2VerifyOutputType type,
            string message)
        {
            var app = NWN2ToolsetMainForm.App;
            if (app == null)
            {
                return;
            }
            app.VerifyOutput.AddResult(type, message);
            // Showing the pane touches UI controls, so it runs on the form's thread through
            // Invoke, which waits for it to finish.
            Action showOutput = () =>
            {
                if (app.VerifyContent != null &&
                    app.VerifyContent.DockingManager != null)
                {
                    app.VerifyContent.DockingManager.ShowContent(app.VerifyContent);
                }
            };
            if (app.InvokeRequired)
            {
                app.Invoke(showOutput);
            }
            else
            {
                showOutput();
            }
        }
    }

    internal static class ToolsetDependencyFile
    {
        /// <summary>
        /// Writes a make-style rule: the output path, a colon, the primary source, then the
        /// dependencies. Dependencies are normalized, lowercased, given .nss, stripped of the
        /// primary, deduplicated ignoring case and sorted ordinally. Example: outputPath C:\out\a
        /// b.ncs, name Main and dependencies inc_b, Inc_A.nss and main give C\:/out/a\ b.ncs:
        /// Main.nss, followed by inc_a.nss and inc_b.nss on continuation lines.
        /// </summary>
        internal static string Create(
            string outputPath,
            string logicalName,
            IEnumerable<string> dependencies)
        {
            // The primary keeps its spelling here, while the dependencies are lowercased below.
            string source = ScriptResourceSnapshotMaterializer.ValidatePrimaryName(
                logicalName) + ".nss";
            var ordered = dependencies
                .Select(
                    value => ScriptResourceSnapshotMaterializer
                        .NormalizeLogicalName(value).ToLowerInvariant()
                        + ".nss")
                .Where(value => !string.Equals(value, source, StringComparison.OrdinalIgnoreCase))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(value => value, StringComparer.Ordinal);
            var builder = new StringBuilder();
            // Backslashes become forward slashes before escaping, so the only backslashes in the
            // output are the escapes that Escape adds.
            builder.Append(Escape(outputPath.Replace('\\', '/')))
                .Append(": ")
                .Append(Escape(source));
            foreach (string dependency in ordered)
            {
                // Each dependency follows a backslash-newline continuation and two spaces of
                // indentation; the rule ends with a single newline.
                builder.Append(" \\\n  ").Append(Escape(dependency));
            }
            return builder.Append('\n').ToString();
        }

        /// <summary>
        /// Rejects line breaks outright, doubles $, and prefixes space, tab, # and : with a
        /// backslash. For example, a$b c becomes a$$b\ c.
        /// </summary>
        static string Escape(string value)
        {
            if (value.IndexOfAny(new[] { '\r', '\n' }) >= 0)
            {
                throw new InvalidOperationException("Dependency paths cannot contain line breaks.");
            }
            var result = new StringBuilder();
            foreach (char character in value)
            {
                if (character == '$')
                {
                    result.Append("$$");
                    continue;
                }
                if (character == ' ' || character == '\t' ||
                    character == '#' || character == ':')
                {
                    result.Append('\\');
                }
                result.Append(character);
            }
            return result.ToString();
        }
    }
}
