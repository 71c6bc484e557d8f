/*
 * Stands in for the host's script compiler. Each CompileFile call validates the name and
 * materializes a snapshot of the scripts. It then runs the native session with a provider that
 * serves includes from that snapshot or the optional Script SDK, and checks the answer against a
 * fixed contract before writing any output. Every stage is recorded through the lifecycle evidence
 * sink, and a record that cannot be persisted stops the compile. Failures travel as CompileRefusal
 * exceptions carrying a reason, and one catch turns them into a Failed record and the returned
 * error text. A count of running calls lets Dispose pin the native library instead of unloading it
 * mid-call, and two ownership methods decide whether Dispose also disposes the stock compiler.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using OEIShared.Utils;

namespace NWN2ScriptCompiler.ToolsetPlugin
{
    /// <summary>
    /// The compiler that the plugin puts into the Toolset's compiler slot. Each compile runs on a
    /// fresh snapshot of the effective scripts through the native session, and every step is
    /// recorded as invocation evidence. Debug output follows the plugin's GenerateNdb preference;
    /// the host's GenerateDebugInfo flag belongs to the stock compiler and is passed on to it.
    /// </summary>
    internal sealed class NativeScriptCompilerAdapter : IScriptCompiler
    {
        /// <summary>
        /// Receives GenerateDebugInfo and, when owned, is disposed with the adapter; nothing in
        /// this class asks it to compile.
        /// </summary>
        private readonly IScriptCompiler _stockCompiler;
        private readonly PluginRuntimeContract _settings;
        private readonly IScriptResourceSource _resourceSource;
        private readonly IDiagnosticSink _diagnosticSink;
        private readonly IPluginLifecycleEvidenceSink _lifecycleEvidence;
        private readonly CompilerPreferences _preferences;
        /// <summary>
        /// Built once per adapter and used by every compile's resource provider as the fallback
        /// source.
        /// </summary>
        private readonly OptionalScriptSdk _scriptSdk;
        /// <summary>
        /// One session for the adapter's lifetime; Dispose either disposes it or pins it.
        /// </summary>
        private readonly INativeCompilerSession _session;
        /// <summary>
        /// Count of CompileFile calls in progress, changed only through Interlocked so that Dispose
        /// on another thread reads a current value.
        /// </summary>
        private int _activeCalls;
        /// <summary>
        /// False until the host takes ownership; the two ownership methods below set it and Dispose
        /// reads it.
        /// </summary>
        private bool _ownsStockCompiler;
        private bool _disposed;

        internal NativeScriptCompilerAdapter(
            IScriptCompiler stockCompiler,
            PluginRuntimeContract settings,
            IScriptResourceSource resourceSource,
            INativeCompilerSessionFactory nativeSessionFactory,
            IIdentityVerifier identityVerifier,
            IDiagnosticSink diagnosticSink,
            IPluginLifecycleEvidenceSink lifecycleEvidence,
            CompilerPreferences preferences)
        {
            _stockCompiler = stockCompiler ?? throw new ArgumentNullException(nameof(stockCompiler));
            // Assigned before settings is read below, so a null settings fails here with
            // ArgumentNullException rather than with a NullReferenceException.
            _settings = settings ?? throw new ArgumentNullException(nameof(settings));
            _resourceSource = resourceSource ?? throw new ArgumentNullException(nameof(resourceSource));
            _diagnosticSink = diagnosticSink ?? throw new ArgumentNullException(nameof(diagnosticSink));
            _lifecycleEvidence = lifecycleEvidence ??
                throw new ArgumentNullException(nameof(lifecycleEvidence));
            _preferences = preferences ?? throw new ArgumentNullException(nameof(preferences));
            // The factory is used only inside the constructor and is not stored, so it is checked
            // on its own.
            if (nativeSessionFactory == null)
            {
                throw new ArgumentNullException(nameof(nativeSessionFactory));
            }
            _scriptSdk = new OptionalScriptSdk(settings.ScriptSdkRoot, settings.ScriptSdkManifestSha256);
            // Created at once, so a load fault surfaces while the plugin activates.
            _session = nativeSessionFactory.Create(settings, identityVerifier) ??
                throw new InvalidOperationException("The native compiler session factory returned no session.");
        }

        /// <summary>
        /// Passes straight through to the stock compiler; the native compile reads GenerateNdb
        /// instead.
        /// </summary>
        public bool GenerateDebugInfo
        {
            get { return _stockCompiler.GenerateDebugInfo; }
            set { _stockCompiler.GenerateDebugInfo = value; }
        }

        /// <summary>True once the adapter has disposed the stock compiler it owned.</summary>
        internal bool StockCompilerDisposed { get; private set; }

        /// <summary>
        /// The host now holds only the adapter, so disposing the adapter disposes the stock
        /// compiler as well.
        /// </summary>
        internal void AssumeStockCompilerOwnershipForHostLifetime()
        {
            _ownsStockCompiler = true;
        }

        /// <summary>The stock compiler goes back into the slot, so the adapter must not dispose it.</summary>
        internal void PreserveStockCompilerForPluginUnload()
        {
            _ownsStockCompiler = false;
        }

        public string CompileFile(string name, string outputDirectory)
        {
            // Shared by every evidence record of this call so they can be grouped; the "N" format
            // gives 32 hex digits with no dashes.
            string requestId = Guid.NewGuid().ToString("N");
            // Read once, so the output checks, the written files and every record of this call
            // agree even if the preference changes mid-compile.
            bool debug = _preferences.GenerateNdb;
            ScriptSnapshot snapshot = null;
            // Counted before the try and uncounted in finally, so the count stays balanced on
            // every path.
            Interlocked.Increment(ref _activeCalls);
            try
            {
                // Require throws if the record is not persisted, which ends as an AdapterFailure
                // before any source is touched.
                Require(CompilerInvocationEvent.Started, CompilerInvocationReason.None, requestId, name, debug, null);
                string primary;
                // Any failure while naming or snapshotting, whatever its type, is reported as
                // SourceFailure with the underlying message.
                try
                {
                    primary = ScriptResourceSnapshotMaterializer.ValidatePrimaryName(name);
                    snapshot = new ScriptResourceSnapshotMaterializer(_resourceSource, _settings.CacheRoot)
                        .Materialize(name);
                }
                catch (Exception exception)
                {
                    throw new CompileRefusal(CompilerInvocationReason.SourceFailure,
                        "The script sources could not be prepared: " + exception.Message);
                }
                // A new provider for each call, so its Faulted flag reflects only this compile.
                var provider = new SnapshotResourceProvider(snapshot, _scriptSdk);
                NativeCompilerResult result = _session.Compile(
                    primary,
                    File.ReadAllBytes(snapshot.SourcePath),
                    debug,
                    _preferences.EnableLegendsOptimizations,
                    provider);
                // Checked first, so a provider fault takes precedence over any status or
                // disposition the native side returns, Ok included.
                if (provider.Faulted ||
                    (result != null && result.Status == NativeCompilerStatus.CallbackError))
                {
                    throw new CompileRefusal(CompilerInvocationReason.CallbackFailure,
                        "A script resource could not be served to the native compiler.");
                }
                // A null result passes both status checks and is caught by the malformed-result
                // check next.
                if (result != null && result.Status != NativeCompilerStatus.Ok)
                {
                    throw new CompileRefusal(CompilerInvocationReason.NativeStatusFailure,
                        "The native compiler failed: " + result.Status + ".");
                }
                // Disposition is range-checked because an out-of-range value would otherwise match
                // none of the comparisons below.
                if (result == null || result.Diagnostics == null || result.Includes == null ||
                    !Enum.IsDefined(typeof(NativeCompilerDisposition), result.Disposition))
                {
                    throw new CompileRefusal(CompilerInvocationReason.NativeResultInvalid,
                        "The native compiler returned a malformed result.");
                }
                // Diagnostics reach the sink before the contract check, so the user sees them even
                // when the result is then refused.
                string[] errors = Report(result.Diagnostics);
                bool includeOnly = result.Disposition == NativeCompilerDisposition.IncludeOnly;
                // Disposition Failure must come with at least one error, and any other disposition
                // with none. For example, Failure with zero errors or Executable with one error is
                // refused.
                if ((result.Disposition == NativeCompilerDisposition.Failure) != (errors.Length > 0))
                {
                    throw new CompileRefusal(CompilerInvocationReason.ResultContractInvalid,
                        "The native compiler result contradicts its diagnostics.");
                }
                // Recorded only after the result passes the contract, and before its errors are
                // acted on.
                Require(CompilerInvocationEvent.NativeCompleted,
                    includeOnly ? CompilerInvocationReason.IncludeOnly : CompilerInvocationReason.None,
                    requestId, name, debug, null);
                if (errors.Length > 0)
                {
                    // The returned text joins all error lines with Environment.NewLine; each line
                    // already went to the sink through Report.
                    throw new CompileRefusal(CompilerInvocationReason.CompilerDiagnosticsError,
                        string.Join(Environment.NewLine, errors));
                }
                if (includeOnly)
                {
                    // An include-only script must produce neither file; nothing is written, and
                    // the empty return still means success.
                    if (result.Ncs != null || result.Ndb != null)
                    {
                        throw new CompileRefusal(CompilerInvocationReason.UnexpectedOutput,
                            "The native compiler wrote output for an include-only script.");
                    }
                    Require(CompilerInvocationEvent.Succeeded, CompilerInvocationReason.IncludeOnly,
                        requestId, name, debug, null);
                    return string.Empty;
                }
                // An empty compiled script counts the same as none.
                if (result.Ncs == null || result.Ncs.Length == 0)
                {
                    throw new CompileRefusal(CompilerInvocationReason.OutputMissing,
                        "The native compiler wrote no compiled script.");
                }
                if (debug && (result.Ndb == null || result.Ndb.Length == 0))
                {
                    throw new CompileRefusal(CompilerInvocationReason.DebugOutputMissing,
                        "The native compiler wrote no debug output.");
                }
                // Without debug, even an empty debug array is refused, because only null means no
                // output.
                if (!debug && result.Ndb != null)
                {
                    throw new CompileRefusal(CompilerInvocationReason.UnexpectedDebugOutput,
                        "The native compiler wrote debug output that was not asked for.");
                }
                // Outputs are written before their records, so the evidence can carry their
                // lengths and hashes.
                var evidence = WriteOutputs(outputDirectory, primary, result, debug);
                Require(CompilerInvocationEvent.OutputPromoted, CompilerInvocationReason.None,
                    requestId, name, debug, evidence);
                Require(CompilerInvocationEvent.Succeeded, CompilerInvocationReason.None,
                    requestId, name, debug, evidence);
                // Empty text means success to the caller; every failure path returns non-empty
                // text.
                return string.Empty;
            }
            catch (Exception exception)
            {
                // Anything that is not a CompileRefusal is reported as AdapterFailure, with
                // generic text instead of the exception message. This includes a Require failure
                // and an IO error while writing.
                var refusal = exception as CompileRefusal;
                // Best effort, because throwing here would escape the catch; when the evidence
                // sink is what failed, this record may be lost too.
                RecordInvocationBestEffort(CompilerInvocationEvent.Failed,
                    refusal == null ? CompilerInvocationReason.AdapterFailure : refusal.Reason,
                    requestId, name, debug);
                string text = refusal != null ? refusal.Message :
                    "Legends Script Compiler: the compile of " + name + " failed.";
                // Diagnostic errors skip the sink here, because Report already sent them one by
                // one.
                if (refusal == null || refusal.Reason != CompilerInvocationReason.CompilerDiagnosticsError)
                {
                    // A sink fault is swallowed so the caller still gets the text.
                    try { _diagnosticSink.Error(text); }
                    catch {}
                }
                return text;
            }
            finally
            {
                // Null when materializing failed; disposal faults are swallowed so they cannot
                // replace the result.
                if (snapshot != null)
                {
                    try { snapshot.Dispose(); }
                    catch {}
                }
                Interlocked.Decrement(ref _activeCalls);
            }
        }

        /// <summary>
        /// Never throws. A native call still running on another thread keeps the library loaded
        /// for the rest of the process instead of unloading it under that call.
        /// </summary>
        public void Dispose()
        {
            // A second call does nothing.
            if (_disposed)
            {
                return;
            }
            _disposed = true;
            // StockCompilerDisposed is set only after Dispose returns, so a stock Dispose that
            // throws leaves it false.
            if (_ownsStockCompiler && !StockCompilerDisposed)
            {
                try
                {
                    _stockCompiler.Dispose();
                    StockCompilerDisposed = true;
                }
                catch {}
            }
            try
            {
                // Any counted call keeps the session pinned. This includes a compile on this same
                // thread that calls Dispose from inside the native call.
                if (Volatile.Read(ref _activeCalls) > 0)
                {
                    _session.PinUntilProcessExit();
                    // Recording the pin is best effort; the pin itself stands either way.
                    try
                    {
                        _lifecycleEvidence.Record(PluginLifecycleEvent.NativeLibraryPinned,
                            PluginLifecycleReason.ActiveNativeCall);
                    }
                    catch {}
                }
                else
                {
                    _session.Dispose();
                }
            }
            catch {}
        }

        /// <summary>
        /// Forwards each diagnostic to the sink by severity and returns only the error texts, in
        /// their order. Any severity other than Error or Warning is sent as information.
        /// </summary>
        private string[] Report(IList<NativeDiagnostic> diagnostics)
        {
            var errors = new List<string>();
            foreach (NativeDiagnostic diagnostic in diagnostics)
            {
                // Each diagnostic is guarded on its own, so one sink fault does not drop the rest.
                // An error is added to the list before the sink call, so it still counts when the
                // sink throws.
                try
                {
                    switch (diagnostic.Severity)
                    {
                        case NativeDiagnosticSeverity.Error:
                            errors.Add(diagnostic.Text);
                            _diagnosticSink.Error(diagnostic.Text);
                            break;
                        case NativeDiagnosticSeverity.Warning:
                            _diagnosticSink.Warning(diagnostic.Text);
                            break;
                        default:
                            _diagnosticSink.Information(diagnostic.Text);
                            break;
                    }
                }
                catch {}
            }
            return errors.ToArray();
        }

        /// <summary>
        /// Writes primary.ncs, then primary.ndb when debug is on, then primary.d when dependencies
        /// are on, all in outputDirectory. It returns the length and uppercase SHA-256 hex of each
        /// written file.
        /// </summary>
        private CompilerOutputEvidence WriteOutputs(
            string outputDirectory,
            string primary,
            NativeCompilerResult result,
            bool debug)
        {
            // The NCS path is also the target named inside the dependency file, whose text is
            // encoded as UTF-8 without a byte-order mark.
            string ncsPath = Path.Combine(outputDirectory, primary + ".ncs");
            // Every output is built before any is written, so a refused dependency file leaves no
            // NCS or NDB behind.
            byte[] depfile = _preferences.GenerateDependencies
                ? new UTF8Encoding(false).GetBytes(ToolsetDependencyFile.Create(ncsPath, primary, result.Includes))
                : null;
            File.WriteAllBytes(ncsPath, result.Ncs);
            var evidence = new CompilerOutputEvidence
            {
                NcsLength = result.Ncs.Length,
                NcsSha256 = Sha256(result.Ncs)
            };
            if (debug)
            {
                // debug here is the same value CompileFile checked, so Ndb is known to be
                // non-empty.
                File.WriteAllBytes(Path.Combine(outputDirectory, primary + ".ndb"), result.Ndb);
                evidence.NdbLength = result.Ndb.Length;
                evidence.NdbSha256 = Sha256(result.Ndb);
            }
            if (depfile != null)
            {
                File.WriteAllBytes(Path.Combine(outputDirectory, primary + ".d"), depfile);
                evidence.DepfileLength = depfile.Length;
                evidence.DepfileSha256 = Sha256(depfile);
            }
            return evidence;
        }

        /// <summary>
        /// Records one invocation step and turns an unpersisted record into an exception, so a
        /// compile cannot go on without its evidence.
        /// </summary>
        private void Require(
            CompilerInvocationEvent invocationEvent,
            CompilerInvocationReason reason,
            string requestId,
            string name,
            bool debug,
            CompilerOutputEvidence evidence)
        {
            if (!_lifecycleEvidence.RecordInvocation(
                invocationEvent, reason, requestId, name, debug, null, evidence))
            {
                throw new InvalidOperationException("The compiler invocation evidence could not be persisted.");
            }
        }

        /// <summary>
        /// Used only on the failure path: it ignores both the sink's answer and any exception, and
        /// never carries output evidence.
        /// </summary>
        private void RecordInvocationBestEffort(
            CompilerInvocationEvent invocationEvent,
            CompilerInvocationReason reason,
            string requestId,
            string name,
            bool debug)
        {
            try
            {
                _lifecycleEvidence.RecordInvocation(
                    invocationEvent, reason, requestId, name, debug, null, null);
            }
            catch {}
        }

        /// <summary>
        /// Returns 64 uppercase hex digits: BitConverter gives pairs such as "AB-CD", and the
        /// dashes are removed.
        /// </summary>
        private static string Sha256(byte[] bytes)
        {
            using (SHA256 sha256 = SHA256.Create())
            {
                return BitConverter.ToString(sha256.ComputeHash(bytes)).Replace("-", string.Empty);
            }
        }

        /// <summary>
        /// Carries the reason that the catch in CompileFile records; its message becomes the
        /// returned text.
        /// </summary>
        private sealed class CompileRefusal : Exception
        {
            internal CompileRefusal(CompilerInvocationReason reason, string message)
                : base(message)
            {
                Reason = reason;
            }

            internal CompilerInvocationReason Reason { get; private set; }
        }

        /// <summary>
        /// Serves scripts from the snapshot first, then from the optional Script SDK. A fault is
        /// answered as Error and remembered, so it never reaches native code.
        /// </summary>
        private sealed class SnapshotResourceProvider : INativeResourceProvider
        {
            private readonly ScriptSnapshot _snapshot;
            private readonly OptionalScriptSdk _scriptSdk;

            internal SnapshotResourceProvider(ScriptSnapshot snapshot, OptionalScriptSdk scriptSdk)
            {
                _snapshot = snapshot;
                _scriptSdk = scriptSdk;
            }

            /// <summary>
            /// Set on the first fault and never cleared; CompileFile reads it after the native call
            /// returns.
            /// </summary>
            internal bool Faulted { get; private set; }

            public NativeResourceLoadStatus Load(string logicalName, uint resourceType, out byte[] content)
            {
                content = null;
                try
                {
                    // Only script sources are served; other types and blank names get NotFound
                    // rather than Error, so they do not fail the compile.
                    if (resourceType != ToolsetScriptResourceSource.ResNss || string.IsNullOrWhiteSpace(logicalName))
                    {
                        return NativeResourceLoadStatus.NotFound;
                    }
                    // Accepts names with or without the extension, case-insensitively: "Inc_A.NSS"
                    // and "inc_a" both look up the mapping for inc_a.nss.
                    string name = logicalName.EndsWith(".nss", StringComparison.OrdinalIgnoreCase)
                        ? logicalName.Substring(0, logicalName.Length - 4) : logicalName;
                    // Mappings run from snapshot file path to logical name, so the match is on the
                    // value and the path is the key; the first match wins.
                    string path = _snapshot.PathMappings
                        .Where(pair => string.Equals(pair.Value, name + ".nss", StringComparison.OrdinalIgnoreCase))
                        .Select(pair => pair.Key)
                        .FirstOrDefault();
                    if (path != null)
                    {
                        content = File.ReadAllBytes(path);
                        return NativeResourceLoadStatus.Found;
                    }
                    // Not in the snapshot, so the SDK answers; a snapshot script therefore shadows
                    // an SDK script of the same name.
                    return _scriptSdk.Load(name, out content);
                }
                catch
                {
                    // Any fault, such as an unreadable snapshot file or a failing SDK load,
                    // becomes Error here rather than an exception crossing into native code.
                    Faulted = true;
                    content = null;
                    return NativeResourceLoadStatus.Error;
                }
            }
        }
    }
}
