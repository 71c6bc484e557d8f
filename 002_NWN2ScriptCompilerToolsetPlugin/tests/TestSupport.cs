/*
 * Shared fixture and test doubles. PluginFixture gives each test its own root under a process-wide
 * scratch folder, which is also made the current directory, so the install name is created
 * relative to it. It reads and writes the Toolset's private static "scriptCompiler" field by
 * reflection and restores it on dispose. Because that slot, the current directory, the module
 * folder and Console are shared by the whole process, the assembly attribute turns off parallel
 * test runs. The doubles record lifecycle events, serve scripts from memory, accept any file
 * identity and answer compiles with a fixed result.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using OEIShared.IO;
using OEIShared.Utils;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NWN2ScriptCompiler.ToolsetPlugin.Tests
{
    /// <summary>
    /// One plugin installation in a temp folder: a staged support root, and an install folder whose
    /// relative name starts with a drive letter (the only form the registration rule accepts), made
    /// in a scratch working folder; and the Toolset's script folder, emptied for each test.
    /// </summary>
    internal sealed class PluginFixture : IDisposable
    {
        /// <summary>
        /// C# runs static initializers in textual order, so Scratch exists, and is the current
        /// directory, before Module is built inside it.
        /// </summary>
        private static readonly string Scratch = CreateScratch();
        /// <summary>
        /// The module folder is created and registered with the resource manager once per process,
        /// then emptied by each fixture.
        /// </summary>
        private static readonly string Module = CreateModule();
        private static readonly FieldInfo SlotField = typeof(NWN2Toolset.NWN2ToolsetMainForm)
            .GetField("scriptCompiler", BindingFlags.Static | BindingFlags.NonPublic);
        /// <summary>
        /// Captured when the fixture is built, so Dispose can undo any slot change a test makes.
        /// </summary>
        private readonly IScriptCompiler _originalStock = Slot;

        internal PluginFixture()
        {
            // A 32-character GUID gives each fixture its own root.
            Root = Path.Combine(Scratch, Guid.NewGuid().ToString("N"));
            LocalAppData = Path.Combine(Root, "LocalAppData");
            SupportRoot = Path.Combine(LocalAppData, "Legends", "NWN2ScriptCompiler");
            // The Evidence folder exists before any sink writes there.
            Directory.CreateDirectory(Path.Combine(SupportRoot, "Evidence"));
            // The name reuses the root's unique folder name, so install folders never collide
            // between fixtures.
            InstallName = "C:\\Legends-" + Path.GetFileName(Root);
            Directory.CreateDirectory(InstallName);
            // Resolved against the current directory set by CreateScratch.
            InstallRoot = Path.GetFullPath(InstallName);
            Output = Path.Combine(Root, "out");
            Directory.CreateDirectory(Output);
            // Scripts written by earlier tests are removed so that each test sees only its own
            // scripts.
            foreach (string script in Directory.GetFiles(Module)) File.Delete(script);
        }

        internal string Root { get; private set; }
        internal string LocalAppData { get; private set; }
        internal string SupportRoot { get; private set; }
        internal string InstallName { get; private set; }
        internal string InstallRoot { get; private set; }
        internal string Output { get; private set; }
        internal RecordingLifecycleSink Lifecycle { get; } = new RecordingLifecycleSink();
        internal MemoryScriptSource Scripts { get; } = new MemoryScriptSource();

        /// <summary>
        /// Reads and writes the static field with a null target; tests use it to swap or clear the
        /// compiler slot.
        /// </summary>
        internal static IScriptCompiler Slot
        {
            get { return (IScriptCompiler)SlotField.GetValue(null); }
            set { SlotField.SetValue(null, value); }
        }

        /// <summary>Writes a script into the folder that the Toolset's resource manager reads.</summary>
        internal static void WriteScript(string name, string text)
        {
            File.WriteAllText(Path.Combine(Module, name + ".nss"), text);
        }

        /// <summary>Puts the real native stand-in, as the build wrote it, into the install folder.</summary>
        internal void InstallNativeCompiler()
        {
            // File.Copy without overwrite would throw on a second call for the same fixture.
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "pelnevel_native.dll"),
                Path.Combine(InstallRoot, "pelnevel_native.dll"));
        }

        /// <summary>
        /// The plugin with the collaborators that its public constructor creates, but for those
        /// handed in.
        /// </summary>
        internal PluginEntry CreateEntry(
            INativeCompilerSessionFactory factory = null,
            IPluginBootstrapEvidenceSink bootstrap = null,
            IPluginLifecycleEvidenceSink lifecycle = null,
            string installName = null)
        {
            // Only the handed-in collaborators differ from the defaults. The install name delegate
            // is evaluated when the plugin calls it, returning the override if one was given, or
            // else the fixture's name.
            return new PluginEntry(
                new PerUserProductSupportRootResolver(LocalAppData),
                new FileIdentityVerifier(),
                typeof(NWN2Toolset.NWN2ToolsetMainForm),
                new ToolsetScriptResourceSource(),
                new ToolsetDiagnosticSink(),
                lifecycle ?? new FilePluginLifecycleEvidenceSink(),
                factory ?? new NativeCompilerSessionFactory(),
                bootstrap ?? NullPluginBootstrapEvidenceSink.Instance,
                null,
                null,
                () => installName ?? InstallName);
        }

        internal PluginRuntimeContract Contract()
        {
            // A fresh contract for the fixture's support root, the plugin assembly and its install
            // name.
            return PluginRuntimeContract.CreateSelfContained(
                SupportRoot, typeof(PluginEntry).Assembly, InstallName);
        }

        public void Dispose()
        {
            // Restores the slot value seen at construction, even if a test set it to null or to
            // another compiler.
            Slot = _originalStock;
        }

        /// <summary>
        /// Besides creating the folder, this changes the process-wide current directory.
        /// </summary>
        private static string CreateScratch()
        {
            string scratch = Path.Combine(Path.GetTempPath(), "leg-plugin-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(scratch);
            Environment.CurrentDirectory = scratch;
            return scratch;
        }

        private static string CreateModule()
        {
            string module = Path.Combine(Scratch, "module");
            Directory.CreateDirectory(module);
            ResourceManager.Instance.AddRepository(new DirectoryResourceRepository(module));
            return module;
        }
    }

    /// <summary>
    /// Records each lifecycle event and invocation as "Event/Reason" and returns Accept; Configure
    /// is ignored.
    /// </summary>
    internal sealed class RecordingLifecycleSink : IPluginLifecycleEvidenceSink
    {
        internal readonly List<string> Events = new List<string>();
        internal readonly List<string> Invocations = new List<string>();
        internal bool Accept = true;

        public void Configure(string evidencePath) {}

        public bool Record(PluginLifecycleEvent lifecycleEvent, PluginLifecycleReason reason)
        {
            Events.Add(lifecycleEvent + "/" + reason);
            return Accept;
        }

        public bool RecordInvocation(CompilerInvocationEvent invocationEvent,
            CompilerInvocationReason reason, string requestId, string logicalName,
            bool generateDebugInfo, CompilerProcessEvidence processEvidence,
            CompilerOutputEvidence outputEvidence)
        {
            Invocations.Add(invocationEvent + "/" + reason);
            return Accept;
        }
    }

    /// <summary>
    /// Serves script candidates and editor text from memory. Editors is keyed by the exact name
    /// given, since the default dictionary comparer is case-sensitive.
    /// </summary>
    internal sealed class MemoryScriptSource : IScriptResourceSource
    {
        internal readonly List<ScriptResourceCandidate> Candidates = new List<ScriptResourceCandidate>();
        internal readonly Dictionary<string, string> Editors = new Dictionary<string, string>();

        internal void Add(string name, string text, long precedence = 0)
        {
            // Text is stored as UTF-8 bytes; precedence defaults to 0.
            Candidates.Add(new ScriptResourceCandidate(name, Encoding.UTF8.GetBytes(text), precedence));
        }

        public IEnumerable<ScriptResourceCandidate> EnumerateScripts() { return Candidates; }

        public bool TryGetCurrentSource(string logicalName, out string content)
        {
            return Editors.TryGetValue(logicalName, out content);
        }
    }

    internal sealed class AcceptingVerifier : IIdentityVerifier
    {
        /// <summary>
        /// Accepts any file without checking it.
        /// </summary>
        public void VerifyFile(string path, string expectedSha256, string label) {}
    }

    /// <summary>A native session that answers every compile with the result it is given.</summary>
    internal sealed class FakeSessionFactory : INativeCompilerSessionFactory, INativeCompilerSession
    {
        /// <summary>
        /// By default every compile returns a plain executable result; tests may replace this to
        /// change the answer.
        /// </summary>
        internal Func<INativeResourceProvider, NativeCompilerResult> Answer = provider => Executable();
        /// <summary>
        /// When set, Create throws this exception instead of returning a session.
        /// </summary>
        internal Exception CreateFault;
        internal bool Disposed;
        internal bool Pinned;

        /// <summary>
        /// A successful executable result with the three-byte NCS {1, 2, 3}, the given NDB, no
        /// diagnostics and the listed includes.
        /// </summary>
        internal static NativeCompilerResult Executable(byte[] ndb = null, params string[] includes)
        {
            return new NativeCompilerResult(NativeCompilerStatus.Ok, NativeCompilerDisposition.Executable,
                new byte[] { 1, 2, 3 }, ndb, new NativeDiagnostic[0], includes);
        }

        /// <summary>
        /// The factory returns itself, so the same object serves as both factory and session.
        /// </summary>
        public INativeCompilerSession Create(PluginRuntimeContract settings, IIdentityVerifier identityVerifier)
        {
            if (CreateFault != null) throw CreateFault;
            return this;
        }

        public NativeCompilerResult Compile(string logicalName, byte[] source, bool generateDebugInfo,
            bool enableOptimizations, INativeResourceProvider resourceProvider)
        {
            return Answer(resourceProvider);
        }

        public void PinUntilProcessExit() { Pinned = true; }
        public void Dispose() { Disposed = true; }
    }
}
