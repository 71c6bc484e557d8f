/*
 * Declares a loader that returns bytes for a named, typed resource together with a load status.
 */
namespace NWN2ScriptCompiler.ToolsetPlugin
{
    internal interface INativeResourceProvider
    {
        NativeResourceLoadStatus Load(
            string logicalName,
            uint resourceType,
            out byte[] content);
    }
}
