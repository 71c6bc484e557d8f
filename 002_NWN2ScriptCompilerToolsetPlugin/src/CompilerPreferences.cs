using System;

namespace NWN2ScriptCompiler.ToolsetPlugin
{
    /// <summary>
    /// The plugin's preferences, which the Toolset persists. Enabled is not stored: it reads and
    /// writes the real hook state through the two delegates that the plugin entry sets.
    /// </summary>
    [Serializable]
    public sealed class CompilerPreferences
    {
        [NonSerialized]
        private Func<bool> _readEnabled;
        [NonSerialized]
        private Action<bool> _writeEnabled;

        public CompilerPreferences()
        {
            CompileOnErfImport = true;
        }

        internal Func<bool> ReadEnabled
        {
            get { return _readEnabled; }
            set { _readEnabled = value; }
        }

        internal Action<bool> WriteEnabled
        {
            get { return _writeEnabled; }
            set { _writeEnabled = value; }
        }

        public bool Enabled
        {
            get { return _readEnabled != null && _readEnabled(); }
            set
            {
                if (_writeEnabled != null)
                {
                    _writeEnabled(value);
                }
            }
        }

        public bool CompileOnErfImport { get; set; }
        /// <summary>Turns on debug output (.ndb) for the native compiler.</summary>
        public bool GenerateNdb { get; set; }
        /// <summary>Writes a make-style dependency file beside each compiled script.</summary>
        public bool GenerateDependencies { get; set; }
        public bool EnableLegendsOptimizations { get; set; }
    }
}
