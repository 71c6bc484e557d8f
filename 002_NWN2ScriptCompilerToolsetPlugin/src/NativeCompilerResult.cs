using System;
using System.Collections.Generic;

namespace NWN2ScriptCompiler.ToolsetPlugin
{
    internal sealed class NativeDiagnostic
    {
        internal NativeDiagnostic(NativeDiagnosticSeverity severity, string text)
        {
            Severity = severity;
            Text = text;
        }

        internal NativeDiagnosticSeverity Severity { get; private set; }
        internal string Text { get; private set; }
    }

    /// <summary>
    /// A managed copy of one native compile result; Ncs and Ndb are null when the compiler wrote
    /// none, and Includes names every include that the compiler loaded.
    /// </summary>
    internal sealed class NativeCompilerResult
    {
        internal NativeCompilerResult(
            NativeCompilerStatus status,
            NativeCompilerDisposition disposition,
            byte[] ncs,
            byte[] ndb,
            IList<NativeDiagnostic> diagnostics,
            IList<string> includes)
        {
            Status = status;
            Disposition = disposition;
            Ncs = ncs;
            Ndb = ndb;
            Diagnostics = diagnostics;
            Includes = includes;
        }

        internal NativeCompilerStatus Status { get; private set; }
        internal NativeCompilerDisposition Disposition { get; private set; }
        internal byte[] Ncs { get; private set; }
        internal byte[] Ndb { get; private set; }
        internal IList<NativeDiagnostic> Diagnostics { get; private set; }
        internal IList<string> Includes { get; private set; }
    }

    /// <summary>
    /// The native library is not the one this plugin was built against: a missing export, another
    /// ABI version or another build identity.
    /// </summary>
    internal sealed class NativeCompilerContractException : Exception
    {
        internal NativeCompilerContractException(string message)
            : base(message)
        {
        }
    }
}
