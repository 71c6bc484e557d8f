/*
 * Declares a resolver that returns a support root path, plus strings naming its source and path
 * classification.
 */
namespace NWN2ScriptCompiler.ToolsetPlugin
{
    internal interface IPluginSupportRootResolver
    {
        string Resolve();

        string SourceIdentifier { get; }

        string PathClassification { get; }
    }
}
