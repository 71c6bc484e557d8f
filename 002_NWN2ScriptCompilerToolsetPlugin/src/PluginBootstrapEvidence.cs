/*
 * Records the plugin's activation progress as JSON lines so that a failed startup can be
 * diagnosed. Classify turns an activation stage and an exception into a failure with a fixed code,
 * and a sink writes stage entries and failures. The file sink needs Initialize first: it creates a
 * new file for that instance and writes a start record. After that, each Record call appends one
 * flushed line under a lock and reports success as a bool rather than throwing. Records carry
 * exception type names and HResults but not exception messages, and the null sink reports success
 * without writing anything.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;

namespace NWN2ScriptCompiler.ToolsetPlugin
{
    /// <summary>
    /// Immutable pairing of the failing stage, a stable code for it and the triggering exception;
    /// RecordFailure accepts a null exception.
    /// </summary>
    internal sealed class PluginActivationFailure
    {
        internal PluginActivationFailure(
            PluginActivationStage stage,
            string code,
            Exception exception)
        {
            Stage = stage;
            Code = code;
            Exception = exception;
        }

        internal PluginActivationStage Stage { get; private set; }

        internal string Code { get; private set; }

        internal Exception Exception { get; private set; }

        internal static PluginActivationFailure Classify(
            PluginActivationStage stage,
            Exception exception)
        {
            // A bootstrap-evidence exception overrides the given stage: it is reported under
            // BootstrapEvidence with ACT-BOOTSTRAP-SINK even when thrown during a later stage.
            if (exception is PluginBootstrapEvidenceException)
            {
                return new PluginActivationFailure(
                    PluginActivationStage.BootstrapEvidence,
                    "ACT-BOOTSTRAP-SINK",
                    exception);
            }

            switch (stage)
            {
                case PluginActivationStage.BootstrapEvidence:
                    return new PluginActivationFailure(stage, "ACT-BOOTSTRAP-SINK", exception);
                case PluginActivationStage.SupportRoot:
                    return new PluginActivationFailure(stage, "ACT-SUPPORT-ROOT", exception);
                case PluginActivationStage.RuntimeContract:
                    return new PluginActivationFailure(stage, "ACT-RUNTIME-CONTRACT", exception);
                case PluginActivationStage.LifecycleTarget:
                    return new PluginActivationFailure(stage, "ACT-LIFECYCLE-TARGET", exception);
                case PluginActivationStage.ConfiguredEvidence:
                    return new PluginActivationFailure(stage, "ACT-EVIDENCE-SINK", exception);
                case PluginActivationStage.Identity:
                    return new PluginActivationFailure(stage, "ACT-IDENTITY", exception);
                // This stage splits by exception type: a contract exception gives ACT-NATIVE-ABI,
                // and anything else, a null exception included, gives ACT-NATIVE-LOAD.
                case PluginActivationStage.NativeCompiler:
                    return new PluginActivationFailure(
                        stage,
                        exception is NativeCompilerContractException
                            ? "ACT-NATIVE-ABI"
                            : "ACT-NATIVE-LOAD",
                        exception);
                case PluginActivationStage.HookInstall:
                    return new PluginActivationFailure(stage, "ACT-HOOK", exception);
                // Stages without a specific mapping fall back to ACT-INITIALIZATION but keep their
                // own stage value.
                default:
                    return new PluginActivationFailure(
                        stage,
                        "ACT-INITIALIZATION",
                        exception);
            }
        }
    }

    internal sealed class PluginBootstrapEvidenceException : Exception
    {
        internal PluginBootstrapEvidenceException(string message)
            : base(message)
        {
        }
    }

    /// <summary>
    /// Initialize does nothing and every Record method returns true, so callers treat recording as
    /// having succeeded.
    /// </summary>
    internal sealed class NullPluginBootstrapEvidenceSink
        : IPluginBootstrapEvidenceSink
    {
        internal static readonly NullPluginBootstrapEvidenceSink Instance =
            new NullPluginBootstrapEvidenceSink();

        private NullPluginBootstrapEvidenceSink()
        {
        }

        public void Initialize()
        {
        }

        public bool RecordStage(PluginActivationStage stage)
        {
            return true;
        }

        public bool RecordConfiguredEvidenceHandoff()
        {
            return true;
        }

        public bool RecordFailure(PluginActivationFailure failure)
        {
            return true;
        }
    }

    /// <summary>
    /// Order fixes the member order in the output, and EmitDefaultValue=false drops members that
    /// are null, so a stage record has no Code, ExceptionType or Context keys. With no explicit
    /// names, the JSON keys are the property names.
    /// </summary>
    [DataContract]
    internal sealed class PluginBootstrapEvidenceRecord
    {
        [DataMember(Order = 1)] public string Schema { get; set; }
        [DataMember(Order = 2)] public string SessionId { get; set; }
        [DataMember(Order = 3)] public int ProcessId { get; set; }
        [DataMember(Order = 4)] public string ProcessStartUtc { get; set; }
        [DataMember(Order = 5)] public int Sequence { get; set; }
        [DataMember(Order = 6)] public string Event { get; set; }
        [DataMember(Order = 7, EmitDefaultValue = false)] public string Stage { get; set; }
        [DataMember(Order = 8, EmitDefaultValue = false)] public string Code { get; set; }
        [DataMember(Order = 9, EmitDefaultValue = false)] public string ExceptionType { get; set; }
        /// <summary>
        /// Nullable so that records without an exception omit HResult instead of writing 0.
        /// </summary>
        [DataMember(Order = 10, EmitDefaultValue = false)] public int? HResult { get; set; }
        [DataMember(Order = 11, EmitDefaultValue = false)] public string Message { get; set; }
        [DataMember(Order = 12, EmitDefaultValue = false)] public string Context { get; set; }
        [DataMember(Order = 13)] public string Utc { get; set; }
        [DataMember(Order = 14, EmitDefaultValue = false)] public string ResolverSource { get; set; }
        [DataMember(Order = 15, EmitDefaultValue = false)] public string PathClassification { get; set; }
    }

    /// <summary>
    /// Writes evidence to a single .jsonl file for each instance; _sync guards all mutable state,
    /// and Append relies on its callers already holding it.
    /// </summary>
    internal sealed class FilePluginBootstrapEvidenceSink
        : IPluginBootstrapEvidenceSink
    {
        private const string EvidenceSchema = "nwn2ee-toolset-plugin-bootstrap-v3";
        private const int MaximumContextLength = 8192;
        /// <summary>
        /// UTF-8 without a byte-order mark, so every line, the first included, starts directly with
        /// JSON.
        /// </summary>
        private static readonly UTF8Encoding Utf8NoBom = new UTF8Encoding(false);

        private readonly IPluginSupportRootResolver _supportRootResolver;
        private readonly string _sessionId;
        private readonly int _processId;
        private readonly string _processStartUtc;
        /// <summary>
        /// Start time in a compact form with no colons, usable in a file name: date, T, time to
        /// seven fractional digits, then Z.
        /// </summary>
        private readonly string _processFileTimestamp;
        private readonly object _sync = new object();
        /// <summary>
        /// Null until Initialize succeeds and reset to null if it fails; Append refuses to write
        /// while it is null.
        /// </summary>
        private string _evidencePath;
        private string _lastFailureDiagnostic;
        /// <summary>
        /// Last sequence number issued; it is incremented before each write attempt, so a failed
        /// write leaves a gap in the numbering.
        /// </summary>
        private int _sequence;

        internal FilePluginBootstrapEvidenceSink()
            : this(new PerUserProductSupportRootResolver(), null, null, null)
        {
        }

        internal FilePluginBootstrapEvidenceSink(string localApplicationDataRoot)
            : this(new PerUserProductSupportRootResolver(localApplicationDataRoot), null, null, null)
        {
        }

        internal FilePluginBootstrapEvidenceSink(IPluginSupportRootResolver supportRootResolver)
            : this(supportRootResolver, null, null, null)
        {
        }

        /// <summary>
        /// Each optional argument replaces the real process id, the process start time or a newly
        /// generated GUID session id; passing null uses the real value.
        /// </summary>
        internal FilePluginBootstrapEvidenceSink(
            IPluginSupportRootResolver supportRootResolver,
            int? processId,
            DateTime? processStartUtc,
            string sessionId)
        {
            _supportRootResolver = supportRootResolver
                ?? throw new ArgumentNullException("supportRootResolver");
            _sessionId = sessionId ?? Guid.NewGuid().ToString("D");
            using (Process currentProcess = Process.GetCurrentProcess())
            {
                _processId = processId ?? currentProcess.Id;
                // A value already of kind Utc is unchanged, while local or unspecified values are
                // shifted by the local offset.
                DateTime startUtc = (processStartUtc ?? currentProcess.StartTime).ToUniversalTime();
                _processStartUtc = startUtc.ToString(
                    "o",
                    CultureInfo.InvariantCulture);
                _processFileTimestamp = startUtc.ToString(
                    "yyyyMMdd'T'HHmmssfffffff'Z'",
                    CultureInfo.InvariantCulture);
            }
        }

        internal string EvidencePath
        {
            get { lock (_sync) { return _evidencePath; } }
        }

        internal string LastFailureDiagnostic
        {
            get { lock (_sync) { return _lastFailureDiagnostic; } }
        }

        public void Initialize()
        {
            // Errors from resolving the root or creating the folder occur before the try, so they
            // propagate without updating LastFailureDiagnostic.
            string root = _supportRootResolver.Resolve();
            if (string.IsNullOrWhiteSpace(root))
            {
                throw new PluginBootstrapEvidenceException(
                    "The bootstrap evidence root is unavailable.");
            }
            string evidenceDirectory = Path.Combine(root, "Evidence");
            Directory.CreateDirectory(evidenceDirectory);
            // Process id, start timestamp and session id make the name distinct for each sink,
            // e.g. process 4120 and session s give ...process-4120.<timestamp>.s.jsonl.
            string evidenceName = string.Format(
                CultureInfo.InvariantCulture,
                "NWN2ScriptCompiler.ToolsetPlugin.bootstrap.process-{0}.{1}.{2}.jsonl",
                _processId,
                _processFileTimestamp,
                _sessionId);
            lock (_sync)
            {
                // A second call on an initialized sink throws instead of starting another file.
                if (_evidencePath != null)
                {
                    throw new PluginBootstrapEvidenceException(
                        "The bootstrap evidence sink is already initialized.");
                }

                // Set before the file exists because Append reads it when writing the start
                // record.
                _evidencePath = Path.Combine(evidenceDirectory, evidenceName);
                try
                {
                    // CreateNew throws if the file already exists, so an existing evidence file is
                    // never truncated or reused; FileShare.Read lets others read it while this
                    // handle is open.
                    using (FileStream handle = new FileStream(
                        _evidencePath,
                        FileMode.CreateNew,
                        FileAccess.Write,
                        FileShare.Read))
                    {
                        // Flush(true) forces the empty file to disk before the first record is
                        // written.
                        handle.Flush(true);
                    }

                    if (!Append(new PluginBootstrapEvidenceRecord
                    {
                        Event = "BootstrapStarted",
                        Stage = PluginActivationStage.BootstrapEvidence.ToString(),
                        ResolverSource = _supportRootResolver.SourceIdentifier,
                        PathClassification = _supportRootResolver.PathClassification
                    }))
                    {
                        throw new PluginBootstrapEvidenceException(
                            "The bootstrap start record could not be persisted.");
                    }
                }
                catch (Exception exception)
                {
                    // Any failure here leaves the sink uninitialized, stores the sanitized chain
                    // of the thrown exception and rethrows, so later Record calls return false.
                    _lastFailureDiagnostic = SanitizedExceptionChain(exception);
                    _evidencePath = null;
                    throw;
                }
            }
        }

        /// <summary>
        /// Returns false when the sink is uninitialized or the line could not be written; write
        /// failures do not throw.
        /// </summary>
        public bool RecordStage(PluginActivationStage stage)
        {
            lock (_sync)
            {
                return Append(new PluginBootstrapEvidenceRecord
                {
                    Event = "StageEntered",
                    Stage = stage.ToString()
                });
            }
        }

        public bool RecordConfiguredEvidenceHandoff()
        {
            lock (_sync)
            {
                return Append(new PluginBootstrapEvidenceRecord
                {
                    Event = "ConfiguredEvidenceHandoff",
                    Stage = PluginActivationStage.ConfiguredEvidence.ToString()
                });
            }
        }

        public bool RecordFailure(PluginActivationFailure failure)
        {
            // A null failure writes nothing and is reported as unsuccessful.
            if (failure == null)
            {
                return false;
            }

            Exception exception = failure.Exception;
            lock (_sync)
            {
                PluginBootstrapEvidenceRecord record = new PluginBootstrapEvidenceRecord
                {
                    Event = "ActivationFailed",
                    Stage = failure.Stage.ToString(),
                    Code = failure.Code,
                    ExceptionType = exception == null ? null : exception.GetType().FullName,
                    HResult = exception == null ? (int?)null : exception.HResult,
                    Message = exception == null
                        ? null
                        : "Activation failed; path-bearing text was omitted.",
                    Context = Bound(SanitizedExceptionChain(exception), MaximumContextLength)
                };
                return Append(record);
            }
        }

        /// <summary>
        /// Walks the exception and its inner exceptions, at most eight deep, joining entries with "
        /// -&gt; ". Each entry is the full type name and the HResult as eight hex digits, plus
        /// component and failure class for activation contract exceptions that carry both. Messages
        /// are never included, and a null exception gives null.
        /// </summary>
        private static string SanitizedExceptionChain(Exception exception)
        {
            if (exception == null)
            {
                return null;
            }

            StringBuilder result = new StringBuilder();
            Exception current = exception;
            for (int depth = 0; current != null && depth < 8; current = current.InnerException, depth++)
            {
                if (result.Length > 0)
                {
                    result.Append(" -> ");
                }
                result.Append(current.GetType().FullName);
                result.Append("(HResult=0x");
                // Casting to uint prints a negative HResult as its bit pattern, e.g. -1 gives
                // FFFFFFFF.
                result.Append(((uint)current.HResult).ToString("X8", CultureInfo.InvariantCulture));
                result.Append(')');
                PluginActivationContractException contract =
                    current as PluginActivationContractException;
                if (contract != null
                    && !string.IsNullOrWhiteSpace(contract.LogicalComponent)
                    && !string.IsNullOrWhiteSpace(contract.FailureClass))
                {
                    result.Append("[Component=");
                    result.Append(contract.LogicalComponent);
                    result.Append(";Failure=");
                    result.Append(contract.FailureClass);
                    result.Append(']');
                }
            }
            return result.ToString();
        }

        /// <summary>
        /// Caller must hold _sync. It stamps the common fields, serializes one record and appends
        /// it as one line; any exception is caught, stored as the last diagnostic and reported as
        /// false.
        /// </summary>
        private bool Append(PluginBootstrapEvidenceRecord record)
        {
            if (_evidencePath == null)
            {
                return false;
            }

            try
            {
                record.Schema = EvidenceSchema;
                record.SessionId = _sessionId;
                record.ProcessId = _processId;
                record.ProcessStartUtc = _processStartUtc;
                // Numbering is per sink and starts at 1 with the BootstrapStarted record.
                record.Sequence = ++_sequence;
                record.Utc = DateTime.UtcNow.ToString(
                    "o",
                    CultureInfo.InvariantCulture);

                DataContractJsonSerializer serializer =
                    new DataContractJsonSerializer(typeof(PluginBootstrapEvidenceRecord));
                using (MemoryStream buffer = new MemoryStream())
                {
                    serializer.WriteObject(buffer, record);
                    // The serializer emits compact JSON with newlines inside strings escaped, so
                    // WriteLine produces exactly one line per record.
                    string serialized = Utf8NoBom.GetString(buffer.ToArray());
                    // The file is reopened in Append mode for each record and flushed to disk with
                    // Flush(true), so each record returned as written is already on disk.
                    using (FileStream handle = new FileStream(
                        _evidencePath,
                        FileMode.Append,
                        FileAccess.Write,
                        FileShare.Read))
                    using (StreamWriter writer = new StreamWriter(handle, Utf8NoBom))
                    {
                        writer.WriteLine(serialized);
                        writer.Flush();
                        handle.Flush(true);
                    }
                }
                return true;
            }
            catch (Exception exception)
            {
                _lastFailureDiagnostic = SanitizedExceptionChain(exception);
                return false;
            }
        }

        /// <summary>
        /// Keeps the first maximumLength characters; null, empty or shorter values pass through,
        /// e.g. a 9000-character chain keeps 8192.
        /// </summary>
        private static string Bound(string value, int maximumLength)
        {
            if (string.IsNullOrEmpty(value) || value.Length <= maximumLength)
            {
                return value;
            }
            return value.Substring(0, maximumLength);
        }
    }
}
