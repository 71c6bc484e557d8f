/*
 * Status codes with explicit uint values, with Ok at zero; renumbering any member changes the
 * numbers other code compares or receives.
 */
namespace NWN2ScriptCompiler.ToolsetPlugin
{
    internal enum NativeCompilerStatus : uint
    {
        Ok = 0u,
        InvalidArgument = 1u,
        IncompatibleAbi = 2u,
        Unsupported = 3u,
        Busy = 4u,
        CallbackError = 5u,
        OutOfMemory = 6u,
        InternalError = 7u,
        ResultsOutstanding = 8u
    }
}
