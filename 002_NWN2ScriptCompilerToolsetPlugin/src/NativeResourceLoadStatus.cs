/*
 * Resource load results with explicit uint values, where Found is zero and therefore the default.
 */
namespace NWN2ScriptCompiler.ToolsetPlugin
{
    internal enum NativeResourceLoadStatus : uint
    {
        Found = 0u,
        NotFound = 1u,
        Error = 2u
    }
}
