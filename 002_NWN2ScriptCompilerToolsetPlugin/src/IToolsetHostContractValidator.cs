/*
 * Declares a validator that checks the toolset host contract against a compiler owner type.
 */
using System;

namespace NWN2ScriptCompiler.ToolsetPlugin
{
    internal interface IToolsetHostContractValidator
    {
        void Validate(Type compilerOwnerType);
    }
}
