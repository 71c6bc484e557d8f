/*
 * Reasons attached to lifecycle events, with None first at zero. The rest cover contract and
 * identity failures, hook install and ownership problems, stock compiler restore outcomes, dispose
 * and release failures, and an active native call.
 */
namespace NWN2ScriptCompiler.ToolsetPlugin
{
    internal enum PluginLifecycleReason
    {
        None,
        InvalidContract,
        IdentityMismatch,
        InitializationFailure,
        HookAlreadyInstalled,
        HookContractAmbiguous,
        StockCompilerUnavailable,
        StockCompilerMismatch,
        AdapterInvalid,
        HookOwnershipNotEstablished,
        HookNotInstalled,
        HookOwnershipChanged,
        StockCompilerRestoreFailed,
        PluginRestored,
        StockAlreadyActive,
        HostCleared,
        AdapterDisposeFailed,
        RetainedStockDisposeFailed,
        HookReleaseFailed,
        ActiveNativeCall
    }
}
