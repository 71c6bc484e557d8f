/*
 * Keeps an append-only, per-process trail of plugin lifecycle and compiler-invocation events.
 * Callers may record before Configure runs. Each record is stamped under one lock with schema,
 * session, process identity, a running sequence number and a UTC time, then either buffered or
 * appended at once. Configure picks a unique file name from the base path, creates the file and
 * replays the buffer in order. RecordInvocation checks event, reason and evidence combinations
 * first and returns false rather than throwing, as does an append that fails.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.Serialization.Json;
using System.Text;

namespace NWN2ScriptCompiler.ToolsetPlugin
{
    /// <summary>
    /// Appends lifecycle records as JSON lines to a per-process evidence file
    /// derived from a configured base path. Records made before configuration
    /// are held and written once the file has been created.
    /// </summary>
    internal sealed class FilePluginLifecycleEvidenceSink : IPluginLifecycleEvidenceSink
    {
        private const string EvidenceSchema = "nwn2ee-toolset-plugin-evidence-v3";
        private static readonly UTF8Encoding Utf8NoBom = new UTF8Encoding(false);
        private readonly object _sync = new object();
        private readonly string _sessionId;
        private readonly int _processId;
        private readonly string _processStartUtc;
        private readonly string _processFileTimestamp;
        /// <summary>
        /// Holds records made before Configure, already stamped, in the order they were recorded.
        /// Configure empties it.
        /// </summary>
        private readonly System.Collections.Generic.List<PluginEvidenceRecord> _pending =
            new System.Collections.Generic.List<PluginEvidenceRecord>();
        private string _evidencePath;
        /// <summary>
        /// Holds the last sequence number handed out, so the first record gets 1. A buffered record
        /// or one whose append fails still consumes its number.
        /// </summary>
        private int _sequence;

        internal FilePluginLifecycleEvidenceSink()
            : this(null, null, null)
        {
        }

        internal FilePluginLifecycleEvidenceSink(
            int? processId,
            DateTime? processStartUtc,
            string sessionId)
        {
            // A null session id gets a fresh hyphenated GUID, which later becomes part of the
            // evidence file name.
            _sessionId = sessionId ?? Guid.NewGuid().ToString("D");
            // A null process id or start time falls back to the current process. The Process
            // object is disposed once both are read.
            using (Process process = Process.GetCurrentProcess())
            {
                _processId = processId ?? process.Id;
                DateTime startUtc = (processStartUtc ?? process.StartTime).ToUniversalTime();
                _processStartUtc = startUtc.ToString(
                    "o",
                    CultureInfo.InvariantCulture);
                // Compact stamp to the tick, e.g. 2024-03-05 14:07:09.1234567Z becomes
                // 20240305T1407091234567Z, which keeps file names free of colons.
                _processFileTimestamp = startUtc.ToString(
                    "yyyyMMdd'T'HHmmssfffffff'Z'",
                    CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// Returns null until Configure has succeeded.
        /// </summary>
        internal string EvidencePath
        {
            get
            {
                lock (_sync)
                {
                    return _evidencePath;
                }
            }
        }

        /// <summary>
        /// Checks run in order: the path is absolute, its parent folder exists, and the base path
        /// is not itself a directory. Then, under the lock, only the first call can succeed.
        /// </summary>
        public void Configure(string evidencePath)
        {
            if (string.IsNullOrWhiteSpace(evidencePath) ||
                !Path.IsPathRooted(evidencePath))
            {
                throw new InvalidOperationException(
                    "The lifecycle evidence base path must be absolute.");
            }

            string fullPath = Path.GetFullPath(evidencePath);
            string parent = Path.GetDirectoryName(fullPath);
            if (string.IsNullOrWhiteSpace(parent) || !Directory.Exists(parent))
            {
                throw new InvalidOperationException(
                    "The lifecycle evidence directory is unavailable.");
            }
            if (Directory.Exists(fullPath))
            {
                throw new InvalidOperationException(
                    "The lifecycle evidence base path names a directory.");
            }

            lock (_sync)
            {
                if (_evidencePath != null)
                {
                    throw new InvalidOperationException(
                        "The lifecycle evidence sink is already configured.");
                }
                // The base path's extension is kept for the scoped file, and ".jsonl" is used when
                // there is none.
                string extension = Path.GetExtension(fullPath);
                if (string.IsNullOrEmpty(extension))
                {
                    extension = ".jsonl";
                }
                string baseName = Path.GetFileNameWithoutExtension(fullPath);
                // For base path C:\logs\trace.log, process 1234 and session S this gives
                // trace.process-1234.<stamp>.S.log in C:\logs, so each process and session writes
                // its own file.
                string fileName = string.Format(
                    CultureInfo.InvariantCulture,
                    "{0}.process-{1}.{2}.{3}{4}",
                    baseName,
                    _processId,
                    _processFileTimestamp,
                    _sessionId,
                    extension);
                string scopedPath = Path.Combine(parent, fileName);
                // CreateNew throws if the file already exists, so the sink never appends to a file
                // from another run. Flush(true) pushes the empty file to disk before the path is
                // published.
                using (FileStream stream = new FileStream(
                    scopedPath,
                    FileMode.CreateNew,
                    FileAccess.Write,
                    FileShare.Read))
                {
                    stream.Flush(true);
                }

                // The path is set before the replay because Append writes to _evidencePath.
                // Buffered records go out in their original sequence order.
                _evidencePath = scopedPath;
                foreach (PluginEvidenceRecord record in _pending)
                {
                    Append(record);
                }
                _pending.Clear();
            }
        }

        public bool Record(
            PluginLifecycleEvent lifecycleEvent,
            PluginLifecycleReason reason)
        {
            return Record(new PluginEvidenceRecord
            {
                RecordType = "Lifecycle",
                Event = lifecycleEvent.ToString(),
                Reason = reason.ToString()
            });
        }

        /// <summary>
        /// Returns false, writing nothing and using no sequence number, when the inputs break the
        /// event contract. Both ids must be non-blank. ProcessExited needs process evidence and no
        /// output, and NativeCompleted takes neither. OutputPromoted needs output. Succeeded with
        /// IncludeOnly takes no output; otherwise it needs the default reason and output.
        /// IncludeOnly is allowed only on NativeCompleted or Succeeded, and the default event takes
        /// no evidence.
        /// </summary>
        public bool RecordInvocation(
            CompilerInvocationEvent invocationEvent,
            CompilerInvocationReason reason,
            string requestId,
            string logicalName,
            bool generateDebugInfo,
            CompilerProcessEvidence processEvidence,
            CompilerOutputEvidence outputEvidence)
        {
            if (string.IsNullOrWhiteSpace(requestId) ||
                string.IsNullOrWhiteSpace(logicalName))
            {
                return false;
            }
            // Process evidence, when given, needs a positive id, both times set, and an exit no
            // earlier than the start.
            if (processEvidence != null &&
                (processEvidence.ProcessId <= 0 ||
                    processEvidence.ProcessStartUtc == default(DateTime) ||
                    processEvidence.ProcessExitUtc == default(DateTime) ||
                    processEvidence.ProcessExitUtc < processEvidence.ProcessStartUtc))
            {
                return false;
            }
            // Output evidence needs a positive NCS length and a valid hash. The NDB length and
            // hash must be both present or both absent, and when present they must be positive and
            // valid. Depfile fields are copied without checks.
            if (outputEvidence != null &&
                (outputEvidence.NcsLength <= 0 ||
                    !IsSha256(outputEvidence.NcsSha256) ||
                    outputEvidence.NdbLength.HasValue !=
                        !string.IsNullOrWhiteSpace(outputEvidence.NdbSha256) ||
                    (outputEvidence.NdbLength.HasValue &&
                        (outputEvidence.NdbLength.Value <= 0 ||
                            !IsSha256(outputEvidence.NdbSha256)))))
            {
                return false;
            }
            if (invocationEvent == default(CompilerInvocationEvent) &&
                (processEvidence != null || outputEvidence != null))
            {
                return false;
            }
            if (invocationEvent == CompilerInvocationEvent.ProcessExited &&
                (processEvidence == null || outputEvidence != null))
            {
                return false;
            }
            if (invocationEvent == CompilerInvocationEvent.NativeCompleted &&
                (processEvidence != null || outputEvidence != null))
            {
                return false;
            }
            if (invocationEvent == CompilerInvocationEvent.OutputPromoted &&
                outputEvidence == null)
            {
                return false;
            }
            // For example, Succeeded with the default reason passes only with output evidence, and
            // Succeeded with IncludeOnly passes only without it. Any other reason fails.
            if (invocationEvent == CompilerInvocationEvent.Succeeded &&
                (reason == CompilerInvocationReason.IncludeOnly
                    ? outputEvidence != null
                    : reason != default(CompilerInvocationReason) || outputEvidence == null))
            {
                return false;
            }
            if (reason == CompilerInvocationReason.IncludeOnly &&
                invocationEvent != CompilerInvocationEvent.NativeCompleted &&
                invocationEvent != CompilerInvocationEvent.Succeeded)
            {
                return false;
            }
            // Absent evidence leaves the matching fields null.
            PluginEvidenceRecord record = new PluginEvidenceRecord
            {
                RecordType = "CompilerInvocation",
                Event = invocationEvent.ToString(),
                Reason = reason.ToString(),
                RequestId = requestId,
                ScriptName = logicalName,
                GenerateDebugInfo = generateDebugInfo,
                ProductIdentity =
                    "Legends NWN2:EE Script Compiler 1.1.3 (64-bit)",
                CompilerProcessId =
                    processEvidence?.ProcessId,
                CompilerProcessStartUtc =
                    FormatUtc(processEvidence?.ProcessStartUtc),
                CompilerProcessExitUtc =
                    FormatUtc(processEvidence?.ProcessExitUtc),
                CompilerExitCode = processEvidence?.ExitCode,
                CompilerTimedOut = processEvidence?.TimedOut,
                NcsLength = outputEvidence?.NcsLength,
                NcsSha256 = outputEvidence?.NcsSha256,
                NdbLength = outputEvidence?.NdbLength,
                NdbSha256 = outputEvidence?.NdbSha256,
                DepfileLength = outputEvidence?.DepfileLength,
                DepfileSha256 = outputEvidence?.DepfileSha256
            };
            return Record(record);
        }

        /// <summary>
        /// Null stays null, and any other value is converted to UTC and written in round-trip "o"
        /// form.
        /// </summary>
        private static string FormatUtc(DateTime? value)
        {
            return value == null
                ? null
                : value.Value.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Accepts 64 characters of 0-9, A-F or a-f. Unlike the build contract it does not change
        /// case, so hashes are stored as given.
        /// </summary>
        private static bool IsSha256(string value)
        {
            if (value == null || value.Length != 64)
            {
                return false;
            }
            foreach (char character in value)
            {
                if ((character < '0' || character > '9') &&
                    (character < 'A' || character > 'F') &&
                    (character < 'a' || character > 'f'))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// All stamping happens under the lock, so sequence numbers and file order agree across
        /// threads. Before Configure the record is buffered and true is returned. Afterwards any
        /// append exception is swallowed and reported as false.
        /// </summary>
        private bool Record(PluginEvidenceRecord record)
        {
            lock (_sync)
            {
                record.Schema = EvidenceSchema;
                record.SessionId = _sessionId;
                record.ProcessId = _processId;
                record.ProcessStartUtc = _processStartUtc;
                record.Sequence = ++_sequence;
                record.Utc = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);
                if (_evidencePath == null)
                {
                    _pending.Add(record);
                    return true;
                }
                try
                {
                    Append(record);
                    return true;
                }
                catch
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Each call opens the file in append mode, writes one serialized record plus a line break,
        /// and flushes through to disk before closing. FileShare.Read lets readers open the file
        /// while it is being written.
        /// </summary>
        private void Append(PluginEvidenceRecord record)
        {
            DataContractJsonSerializer serializer =
                new DataContractJsonSerializer(typeof(PluginEvidenceRecord));
            using (MemoryStream json = new MemoryStream())
            {
                serializer.WriteObject(json, record);
                // The serializer's JSON bytes are decoded back to text so that the writer can add
                // the line ending.
                string line = Utf8NoBom.GetString(json.ToArray());
                using (FileStream stream = new FileStream(
                        _evidencePath,
                        FileMode.Append,
                        FileAccess.Write,
                        FileShare.Read))
                using (StreamWriter writer =
                        new StreamWriter(stream, Utf8NoBom))
                {
                    writer.WriteLine(line);
                    writer.Flush();
                    stream.Flush(true);
                }
            }
        }
    }
}
