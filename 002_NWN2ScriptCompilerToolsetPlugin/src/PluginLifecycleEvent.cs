/*
 * Lifecycle events for load entry, contract acceptance or rejection, hook installation, the active
 * or inactive outcome, and the unload steps. Values are implicit, so inserting a member shifts
 * every later number.
 */
namespace NWN2ScriptCompiler.ToolsetPlugin
{
    internal enum PluginLifecycleEvent
    {
        LoadEntered,
        EvidenceSinkReady,
        ContractAccepted,
        ContractRejected,
        HookInstallAttempted,
        StockCompilerObserved,
        AdapterCreated,
        HookInstalled,
        HookInstallRejected,
        LoadActive,
        LoadInactive,
        UnloadEntered,
        HookRestoreSucceeded,
        HookRestoreSkipped,
        NativeLibraryPinned,
        UnloadIncomplete,
        UnloadCompleted
    }
}
