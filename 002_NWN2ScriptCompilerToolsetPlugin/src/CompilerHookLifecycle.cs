/*
 * Declares four plain value sets with no behaviour of their own. They name the outcomes of
 * releasing a compiler hook, the stages an invocation passes through, the reason attached to an
 * invocation, and how a compile result is classified.
 */
namespace NWN2ScriptCompiler.ToolsetPlugin
{
    internal enum CompilerHookReleaseOutcome
    {
        NotInstalled,
        PluginRestored,
        StockAlreadyActive,
        HostCleared,
        OwnershipChanged,
        StockCompilerRestoreFailed
    }

    internal enum CompilerInvocationEvent
    {
        Started,
        ProcessExited,
        NativeCompleted,
        OutputPromoted,
        Succeeded,
        Failed
    }

    internal enum CompilerInvocationReason
    {
        /// <summary>
        /// As the first member, None has the value zero, so a default or unset field of this type
        /// holds None.
        /// </summary>
        None,
        AdapterFailure,
        ProcessTimedOut,
        ProcessExitNonZero,
        CompilerDiagnosticsError,
        OutputMissing,
        DebugOutputMissing,
        UnexpectedDebugOutput,
        ResultContractInvalid,
        IncludeOnly,
        UnexpectedOutput,
        NativeStatusFailure,
        NativeResultInvalid,
        CallbackFailure,
        SourceFailure
    }

    internal enum CompilerResultDisposition
    {
        /// <summary>
        /// Invalid is likewise the zero value, so an unset disposition reads as Invalid.
        /// </summary>
        Invalid,
        Executable,
        IncludeOnly
    }
}
