/*
 * Drives the plugin entry through the host's startup and load against a temporary fixture. Each
 * test checks what the outcome leaves in the compiler slot, the menu item and the lifecycle
 * evidence. Every test gets its own fixture, disposed through IDisposable afterwards. The refusal
 * test walks activation stage by stage, repairing each fault so that the next stage is the one
 * that fails.
 */
using System;
using System.IO;
using NWN2Toolset;
using Xunit;

namespace NWN2ScriptCompiler.ToolsetPlugin.Tests
{
    public class ActivationTests : IDisposable
    {
        private readonly PluginFixture _fixture = new PluginFixture();

        public void Dispose() { _fixture.Dispose(); }

        /// <summary>
        /// Installs the native compiler first so activation can pass, then calls Startup before
        /// Load, as the host does.
        /// </summary>
        private PluginEntry Loaded(NWN2ToolsetMainForm host, IPluginLifecycleEvidenceSink lifecycle = null)
        {
            _fixture.InstallNativeCompiler();
            var entry = _fixture.CreateEntry(lifecycle: lifecycle);
            entry.Startup(host);
            entry.Load(host);
            return entry;
        }

        [Fact]
        public void LoadTakesTheCompilerSlotAndUnloadPutsTheStockCompilerBack()
        {
            // Captured before loading so the unload can be checked to restore this very instance.
            var stock = PluginFixture.Slot;
            var host = new NWN2ToolsetMainForm();
            var lifecycle = new FilePluginLifecycleEvidenceSink();
            var entry = Loaded(host, lifecycle);

            Assert.Equal(PluginLoadState.Active, entry.LoadState);
            Assert.IsType<NativeScriptCompilerAdapter>(PluginFixture.Slot);
            Assert.True(entry.PluginMenuItem.Enabled && entry.PluginMenuItem.Checked);
            Assert.True(((CompilerPreferences)entry.Preferences).Enabled);

            entry.Unload(host);
            Assert.Same(stock, PluginFixture.Slot);
            Assert.Equal(PluginLoadState.NotLoaded, entry.LoadState);
            Assert.False(entry.PluginMenuItem.Enabled);
            // Only the event and reason pair is matched, as it appears in the evidence file's
            // text.
            Assert.Contains("\"Event\":\"UnloadCompleted\",\"Reason\":\"PluginRestored\"", File.ReadAllText(lifecycle.EvidencePath));
        }

        [Fact]
        public void EachActivationStageRefusesWithItsCodeAndAFixedText()
        {
            // Support root never staged.
            Directory.Delete(_fixture.SupportRoot, true);
            AssertRefused(_fixture.CreateEntry(), "ACT-SUPPORT-ROOT",
                "NSC9005: Native compiler plugin inactive: activation prerequisites did not validate. Component=SupportRootAnchor; Failure=MissingDirectory.");
            // Restoring the Evidence folder lets the next entry pass the support-root stage.
            Directory.CreateDirectory(Path.Combine(_fixture.SupportRoot, "Evidence"));

            // Install folder outside the registration rule.
            AssertRefused(_fixture.CreateEntry(installName: _fixture.InstallRoot), "ACT-RUNTIME-CONTRACT",
                "NSC9004: Native compiler plugin inactive: embedded activation contract is invalid. Component=ProductRegistration; Failure=InvalidInstallPath.");

            // Native compiler file missing.
            AssertRefused(_fixture.CreateEntry(), "ACT-IDENTITY",
                "NSC9005: Native compiler plugin inactive: activation prerequisites did not validate. Component=NativeRuntime; Failure=MissingFile.");

            // Another file under the native compiler's name.
            File.WriteAllText(Path.Combine(_fixture.InstallRoot, "pelnevel_native.dll"), "not the compiler");
            // A file with the right name but the wrong content fails identity rather than
            // presence.
            AssertRefused(_fixture.CreateEntry(), "ACT-IDENTITY",
                "NSC9005: Native compiler plugin inactive: activation prerequisites did not validate. Component=NativeRuntime; Failure=IdentityMismatch.");
            File.Delete(Path.Combine(_fixture.InstallRoot, "pelnevel_native.dll"));
            // The real native compiler is put back so the following entries reach the session
            // factory.
            _fixture.InstallNativeCompiler();

            // A contract fault and a load fault share the same text but get different codes.
            var contractFault = new FakeSessionFactory { CreateFault = new NativeCompilerContractException("abi") };
            AssertRefused(_fixture.CreateEntry(contractFault), "ACT-NATIVE-ABI",
                "NSC9006: Native compiler plugin inactive: initialization failed.");
            var loadFault = new FakeSessionFactory { CreateFault = new BadImageFormatException() };
            AssertRefused(_fixture.CreateEntry(loadFault), "ACT-NATIVE-LOAD",
                "NSC9006: Native compiler plugin inactive: initialization failed.");

            // Lifecycle evidence that cannot be persisted stops the load before anything else.
            var refusing = new RecordingLifecycleSink { Accept = false };
            AssertRefused(_fixture.CreateEntry(lifecycle: refusing),
                "ACT-BOOTSTRAP-SINK", "NSC9006: Native compiler plugin inactive: initialization failed.");
            // The refusing sink still keeps the events it was handed, so the rejection can be
            // seen.
            Assert.Contains("ContractRejected/InitializationFailure", refusing.Events);
        }

        /// <summary>
        /// Every refusal must leave the entry inactive and the stock compiler still in the slot.
        /// The code must be appended in brackets to the diagnostic and shown in the disabled menu
        /// item.
        /// </summary>
        private static void AssertRefused(PluginEntry entry, string code, string text)
        {
            var stock = PluginFixture.Slot;
            var host = new NWN2ToolsetMainForm();
            entry.Startup(host);
            entry.Load(host);
            Assert.Equal(PluginLoadState.Inactive, entry.LoadState);
            Assert.Equal(code, entry.LoadFailureCode);
            Assert.Equal(text + " [" + code + "]", entry.LoadFailureDiagnostic);
            Assert.Equal("Legends Script Compiler (inactive " + code + ")", entry.PluginMenuItem.Text);
            Assert.False(entry.PluginMenuItem.Enabled);
            Assert.Same(stock, PluginFixture.Slot);
        }

        [Fact]
        public void PreferencesDefaultToCompileOnImportAndResetOnNull()
        {
            var entry = _fixture.CreateEntry();
            entry.Preferences = new CompilerPreferences
            {
                CompileOnErfImport = false, GenerateNdb = true, GenerateDependencies = true
            };
            // The same instance is read again after the null assignment, so null resets it in
            // place rather than replacing it.
            var current = (CompilerPreferences)entry.Preferences;
            Assert.False(current.CompileOnErfImport);
            Assert.True(current.GenerateNdb && current.GenerateDependencies);

            entry.Preferences = null;
            Assert.True(current.CompileOnErfImport);
            Assert.False(current.GenerateNdb || current.GenerateDependencies);
            // Anything other than a CompilerPreferences is refused.
            Assert.Throws<ArgumentException>(() => entry.Preferences = "other");
        }

        [Fact]
        public void TheMenuTogglesTheCompilerOffAndOn()
        {
            var stock = PluginFixture.Slot;
            var host = new NWN2ToolsetMainForm();
            var entry = Loaded(host);

            // Clicking the checked item turns the compiler off: the stock compiler returns to the
            // slot, and the item stays enabled but unchecked.
            entry.PluginMenuItem.PerformClick();
            Assert.Same(stock, PluginFixture.Slot);
            Assert.True(entry.PluginMenuItem.Enabled);
            Assert.False(entry.PluginMenuItem.Checked);

            ((CompilerPreferences)entry.Preferences).Enabled = true;
            // Setting Enabled on the preferences is enough to put the adapter back in the slot.
            Assert.IsType<NativeScriptCompilerAdapter>(PluginFixture.Slot);
            Assert.True(entry.PluginMenuItem.Checked);

            // The host swapped the slot: a toggle-off is refused and the menu disabled.
            PluginFixture.Slot = new ManagedNWScript.ManagedScriptCompiler();
            entry.PluginMenuItem.PerformClick();
            // A changed slot leaves the entry inactive with the toggle refusal diagnostic.
            Assert.Equal(PluginLoadState.Inactive, entry.LoadState);
            Assert.StartsWith("NSC9006: Compiler toggle refused", entry.LoadFailureDiagnostic);
            Assert.False(entry.PluginMenuItem.Enabled);
        }
    }
}
