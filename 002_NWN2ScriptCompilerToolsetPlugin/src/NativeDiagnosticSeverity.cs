/*
 * Diagnostic severities as explicit uint values, rising from Information at zero to Error at two.
 */
namespace NWN2ScriptCompiler.ToolsetPlugin
{
    internal enum NativeDiagnosticSeverity : uint
    {
        Information = 0u,
        Warning = 1u,
        Error = 2u
    }
}
