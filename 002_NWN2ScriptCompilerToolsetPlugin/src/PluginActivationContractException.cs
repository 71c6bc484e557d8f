/*
 * Carries an activation failure kind, plus an optional logical component and failure class,
 * alongside the usual message and inner exception.
 */
using System;

namespace NWN2ScriptCompiler.ToolsetPlugin
{
    internal sealed class PluginActivationContractException : Exception
    {
        /// <summary>
        /// The shorter constructors leave LogicalComponent and FailureClass null; only the
        /// five-argument form sets them.
        /// </summary>
        internal PluginActivationContractException(
            PluginActivationContractFailureKind kind,
            string message)
            : this(kind, null, null, message, null)
        {
        }

        internal PluginActivationContractException(
            PluginActivationContractFailureKind kind,
            string message,
            Exception innerException)
            : this(kind, null, null, message, innerException)
        {
        }

        internal PluginActivationContractException(
            PluginActivationContractFailureKind kind,
            string logicalComponent,
            string failureClass,
            string message,
            Exception innerException = null)
            : base(message, innerException)
        {
            Kind = kind;
            LogicalComponent = logicalComponent;
            FailureClass = failureClass;
        }

        /// <summary>
        /// The properties are set once in the constructor and are read-only to other code.
        /// </summary>
        internal PluginActivationContractFailureKind Kind { get; private set; }
        internal string LogicalComponent { get; private set; }
        internal string FailureClass { get; private set; }
    }
}
