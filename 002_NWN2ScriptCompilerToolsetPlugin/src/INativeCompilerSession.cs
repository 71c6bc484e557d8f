/*
 * Declares a disposable compiler session that turns a logically named source byte buffer into a
 * NativeCompilerResult, with flags for debug info and optimizations and a provider for other
 * resources.
 */
using System;

namespace NWN2ScriptCompiler.ToolsetPlugin
{
    internal interface INativeCompilerSession : IDisposable
    {
        NativeCompilerResult Compile(
            string logicalName,
            byte[] source,
            bool generateDebugInfo,
            bool enableOptimizations,
            INativeResourceProvider resourceProvider);

        void PinUntilProcessExit();
    }
}
