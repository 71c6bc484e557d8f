/*
 * Keeps the product's naming and version as compile-time constants, and CompilerProductIdentity
 * takes its version from Legends.ProductVersion.Value. As a result, the display name ends in "
 * 1.1.3 (64-bit)".
 */
using System.Security.Cryptography;

namespace Legends
{
    internal static class ProductVersion
    {
        /// <summary>
        /// CompilerProductIdentity.ProductVersion reads this value.
        /// </summary>
        internal const string Value = "1.1.3";
        /// <summary>
        /// The four-part assembly version repeats Value by hand; nothing here derives one from the
        /// other, so both must be changed together.
        /// </summary>
        internal const string Assembly = "1.1.3.0";
        internal const string MsiProductCode =
            "{7B49F5E7-42E6-4EFB-AE0A-ED45B010C734}";
    }
}

namespace NWN2ScriptCompiler.ToolsetPlugin
{
    internal static class CompilerProductIdentity
    {
        internal const string ProductName = "Tarvel NWN2:EE Script Compiler";
        internal const string ProductVersion = Legends.ProductVersion.Value;
        internal const string ProductArchitecture = "64-bit";
        /// <summary>
        /// Built from the product name, version and architecture above.
        /// </summary>
        internal const string DisplayName =
            ProductName + " " + ProductVersion + " (" + ProductArchitecture + ")";
    }

    internal interface ILocalApplicationDataLocator
    {
        string Resolve();
        string SourceIdentifier { get; }
    }
}
