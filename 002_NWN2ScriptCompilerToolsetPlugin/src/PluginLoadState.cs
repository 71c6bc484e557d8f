/*
 * Plugin load states; NotLoaded is zero and so is the default value.
 */
namespace NWN2ScriptCompiler.ToolsetPlugin
{
    internal enum PluginLoadState
    {
        NotLoaded,
        Active,
        Inactive
    }
}
