/*
 * Declares a bootstrap sink with an Initialize step and record calls for activation stages, the
 * configured-evidence handoff and failures, each returning a bool.
 */
namespace NWN2ScriptCompiler.ToolsetPlugin
{
    internal interface IPluginBootstrapEvidenceSink
    {
        void Initialize();

        bool RecordStage(PluginActivationStage stage);

        bool RecordConfiguredEvidenceHandoff();

        bool RecordFailure(PluginActivationFailure failure);
    }
}
