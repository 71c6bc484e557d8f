/*
 * Declares a factory that builds a compiler session from runtime contract settings and an identity
 * verifier.
 */
namespace NWN2ScriptCompiler.ToolsetPlugin
{
    internal interface INativeCompilerSessionFactory
    {
        INativeCompilerSession Create(
            PluginRuntimeContract settings,
            IIdentityVerifier identityVerifier);
    }
}
