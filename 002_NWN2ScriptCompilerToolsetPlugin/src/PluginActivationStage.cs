/*
 * Activation stages in declared order, from bootstrap evidence to Active; members take implicit
 * values, so reordering them renumbers them.
 */
namespace NWN2ScriptCompiler.ToolsetPlugin
{
    internal enum PluginActivationStage
    {
        BootstrapEvidence,
        SupportRoot,
        RuntimeContract,
        LifecycleTarget,
        ConfiguredEvidence,
        Identity,
        NativeCompiler,
        HookInstall,
        Active
    }
}
