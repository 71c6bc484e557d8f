/*
 * Declares a script source that enumerates candidate scripts and looks up current text by logical
 * name through a Try-style call.
 */
using System.Collections.Generic;

namespace NWN2ScriptCompiler.ToolsetPlugin
{
    internal interface IScriptResourceSource
    {
        IEnumerable<ScriptResourceCandidate> EnumerateScripts();

        bool TryGetCurrentSource(
            string logicalName,
            out string content);
    }
}
