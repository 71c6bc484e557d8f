/*
 * Holds the data used to log plugin and compiler activity: facts about one compiler process,
 * output lengths with matching hash strings, and a flat data-contract record whose members have a
 * fixed serialization order. A singleton no-op sink accepts lifecycle and invocation evidence,
 * discards it, and reports every write as persisted. The two evidence classes are plain settable
 * bags with no checks. PluginEvidenceRecord stores timestamps as strings, so they are formatted
 * wherever the record is filled in.
 */
using System;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;

namespace NWN2ScriptCompiler.ToolsetPlugin {
    internal sealed class CompilerProcessEvidence {
        public int ProcessId { get; set; }
        public DateTime ProcessStartUtc { get; set; }
        public DateTime ProcessExitUtc { get; set; }
        public int ExitCode { get; set; }
        public bool TimedOut { get; set; }
    }

    /// <summary>
    /// Only NcsLength is non-nullable; the Ndb and depfile lengths are long? so they can be left
    /// unset, and each length travels with its own hash string.
    /// </summary>
    internal sealed class CompilerOutputEvidence {
        public long NcsLength { get; set; }
        public string NcsSha256 { get; set; }
        public long? NdbLength { get; set; }
        public string NdbSha256 { get; set; }
        public long? DepfileLength { get; set; }
        public string DepfileSha256 { get; set; }
    }

    internal sealed class NullPluginLifecycleEvidenceSink :
        IPluginLifecycleEvidenceSink {
        /// <summary>
        /// Shared singleton; the private constructor stops other instances from being made.
        /// </summary>
        internal static readonly NullPluginLifecycleEvidenceSink Instance =
            new NullPluginLifecycleEvidenceSink();
        private NullPluginLifecycleEvidenceSink() {}
        public void Configure(string evidencePath) {}
        /// <summary>
        /// Returns true without storing anything, so a caller that treats false as a failed write,
        /// such as one that aborts activation on it, never fails through this sink.
        /// </summary>
        public bool Record(PluginLifecycleEvent lifecycleEvent,
            PluginLifecycleReason reason) { return true; }
        public bool RecordInvocation(CompilerInvocationEvent invocationEvent,
            CompilerInvocationReason reason, string requestId,
            string logicalName, bool generateDebugInfo,
            CompilerProcessEvidence processEvidence,
            CompilerOutputEvidence outputEvidence) { return true; }
    }

    /// <summary>
    /// Order fixes the member order in serialized output, so Utc (22) is written after NdbSha256
    /// (21) and the depfile fields (23, 24) come last.
    /// </summary>
    [DataContract]
    internal sealed class PluginEvidenceRecord {
        [DataMember(Order = 1)] public string Schema { get; set; }
        [DataMember(Order = 2)] public string SessionId { get; set; }
        [DataMember(Order = 3)] public int ProcessId { get; set; }
        [DataMember(Order = 4)] public string ProcessStartUtc { get; set; }
        [DataMember(Order = 5)] public int Sequence { get; set; }
        [DataMember(Order = 6)] public string RecordType { get; set; }
        [DataMember(Order = 7)] public string Event { get; set; }
        [DataMember(Order = 8)] public string Reason { get; set; }
        /// <summary>
        /// With EmitDefaultValue = false a member is omitted only while it holds its default, which
        /// for these reference and nullable types is null, so GenerateDebugInfo = false or
        /// CompilerExitCode = 0 is still written.
        /// </summary>
        [DataMember(Order = 9, EmitDefaultValue = false)]
        public string RequestId { get; set; }
        [DataMember(Order = 10, EmitDefaultValue = false)]
        public string ScriptName { get; set; }
        [DataMember(Order = 11, EmitDefaultValue = false)]
        public bool? GenerateDebugInfo { get; set; }
        [DataMember(Order = 12, EmitDefaultValue = false)]
        public string ProductIdentity { get; set; }
        [DataMember(Order = 13, EmitDefaultValue = false)]
        public int? CompilerProcessId { get; set; }
        [DataMember(Order = 14, EmitDefaultValue = false)]
        public string CompilerProcessStartUtc { get; set; }
        [DataMember(Order = 15, EmitDefaultValue = false)]
        public string CompilerProcessExitUtc { get; set; }
        [DataMember(Order = 16, EmitDefaultValue = false)]
        public int? CompilerExitCode { get; set; }
        [DataMember(Order = 17, EmitDefaultValue = false)]
        public bool? CompilerTimedOut { get; set; }
        [DataMember(Order = 18, EmitDefaultValue = false)]
        public long? NcsLength { get; set; }
        [DataMember(Order = 19, EmitDefaultValue = false)]
        public string NcsSha256 { get; set; }
        [DataMember(Order = 20, EmitDefaultValue = false)]
        public long? NdbLength { get; set; }
        [DataMember(Order = 21, EmitDefaultValue = false)]
        public string NdbSha256 { get; set; }
        /// <summary>
        /// Utc has no EmitDefaultValue setting, so it is emitted even when null, like the members
        /// before RequestId.
        /// </summary>
        [DataMember(Order = 22)] public string Utc { get; set; }
        [DataMember(Order = 23, EmitDefaultValue = false)]
        public long? DepfileLength { get; set; }
        [DataMember(Order = 24, EmitDefaultValue = false)]
        public string DepfileSha256 { get; set; }
    }
}
