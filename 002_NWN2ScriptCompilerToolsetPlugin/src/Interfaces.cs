/*
 * Declares the seams between the plugin's parts: running a compiler invocation, reporting messages
 * at three severities, checking a file against an expected SHA-256 value, and listing scripts as
 * lazy descriptors next to the eager listing of IScriptResourceSource.
 */
using System.Collections.Generic;

namespace NWN2ScriptCompiler.ToolsetPlugin
{
    internal interface ICompilerProcessRunner
    {
        CompilerProcessResult Run(CompilerInvocation invocation);
    }

    internal interface IDiagnosticSink
    {
        void Information(string message);
        void Warning(string message);
        void Error(string message);
    }

    internal interface IIdentityVerifier
    {
        /// <summary>
        /// Signals failure only by throwing; nothing is returned.
        /// </summary>
        void VerifyFile(string path, string expectedSha256, string label);
    }

    internal interface ILazyScriptResourceSource : IScriptResourceSource
    {
        IEnumerable<ScriptResourceDescriptor> EnumerateScriptDescriptors();
    }

    /// <summary>
    /// Named only by ICompilerProcessRunner, the external-process path that nothing runs.
    /// </summary>
    internal sealed class CompilerInvocation
    {
    }

    internal sealed class CompilerProcessResult
    {
    }
}
