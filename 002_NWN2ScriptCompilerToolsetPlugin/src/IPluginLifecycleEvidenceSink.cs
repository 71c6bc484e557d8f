/*
 * Declares a lifecycle sink that is configured with an evidence path. It records lifecycle events
 * with a reason, and compiler invocations with request id, script name, debug flag, process
 * evidence and output evidence. Each record call returns a bool.
 */
namespace NWN2ScriptCompiler.ToolsetPlugin
{
    internal interface IPluginLifecycleEvidenceSink
    {
        void Configure(string evidencePath);

        bool Record(
            PluginLifecycleEvent lifecycleEvent,
            PluginLifecycleReason reason);

        bool RecordInvocation(
            CompilerInvocationEvent invocationEvent,
            CompilerInvocationReason reason,
            string requestId,
            string logicalName,
            bool generateDebugInfo,
            CompilerProcessEvidence processEvidence,
            CompilerOutputEvidence outputEvidence);
    }
}
