/*
 * Two kinds of activation contract failure: an invalid contract or an identity mismatch.
 */
namespace NWN2ScriptCompiler.ToolsetPlugin
{
    internal enum PluginActivationContractFailureKind
    {
        Invalid,
        IdentityMismatch
    }
}
