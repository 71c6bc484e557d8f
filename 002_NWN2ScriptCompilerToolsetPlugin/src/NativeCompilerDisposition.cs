/*
 * Compile outcome kinds with fixed uint values: Failure is zero, Executable one, IncludeOnly two.
 */
namespace NWN2ScriptCompiler.ToolsetPlugin
{
    internal enum NativeCompilerDisposition : uint
    {
        Failure = 0u,
        Executable = 1u,
        IncludeOnly = 2u
    }
}
