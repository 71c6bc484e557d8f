/*
 * Tests CompilerHookController, which replaces the Toolset's static compiler slot (read and
 * written through PluginFixture.Slot) with an adapter built around the stock compiler, and later
 * puts the stock compiler back. Each install refusal is checked by its InvalidOperationException
 * and by the last lifecycle event, "HookInstallRejected/" plus a reason. Release is judged by what
 * the slot holds at that moment. Each outcome is checked for its Succeeded flag and its evidence
 * event.
 */
using System;
using ManagedNWScript;
using OEIShared.Utils;
using Xunit;

namespace NWN2ScriptCompiler.ToolsetPlugin.Tests
{
    public class HookControllerTests : IDisposable
    {
        /// <summary>
        /// Install receives this expected stock type name; any other name is rejected as
        /// StockCompilerMismatch.
        /// </summary>
        private const string StockType = "ManagedNWScript.ManagedScriptCompiler";
        private readonly PluginFixture _fixture = new PluginFixture();

        public void Dispose() { _fixture.Dispose(); }

        /// <summary>
        /// This type has no compiler slot field, so installing against it yields
        /// HookContractAmbiguous.
        /// </summary>
        private static class NoSlot {}

        /// <summary>
        /// Adapter factory handed to Install: it wraps the given stock compiler with a fake session
        /// factory and a verifier that accepts any file.
        /// </summary>
        private NativeScriptCompilerAdapter Adapter(IScriptCompiler stock)
        {
            return new NativeScriptCompilerAdapter(stock, _fixture.Contract(), _fixture.Scripts,
                new FakeSessionFactory(), new AcceptingVerifier(), new ToolsetDiagnosticSink(),
                _fixture.Lifecycle, new CompilerPreferences());
        }

        /// <summary>
        /// Returns a controller that owns the slot; callers are responsible for releasing it.
        /// </summary>
        private CompilerHookController Installed()
        {
            var hook = new CompilerHookController(_fixture.Lifecycle);
            hook.Install(typeof(NWN2Toolset.NWN2ToolsetMainForm), StockType, Adapter);
            return hook;
        }

        [Fact]
        public void InstallRefusesEveryUnsafeSlot()
        {
            var owner = typeof(NWN2Toolset.NWN2ToolsetMainForm);
            var stock = PluginFixture.Slot;
            AssertRejected(hook => hook.Install(typeof(NoSlot), StockType, Adapter), "HookContractAmbiguous");
            AssertRejected(hook => hook.Install(owner, "Other.Compiler", Adapter), "StockCompilerMismatch");
            // A factory that returns null is rejected as AdapterInvalid.
            AssertRejected(hook => hook.Install(owner, StockType, s => null), "AdapterInvalid");
            // An exception thrown by the factory comes out unchanged rather than being wrapped,
            // which Assert.Same proves.
            var fault = new NativeCompilerContractException("abi");
            Assert.Same(fault, Assert.Throws<NativeCompilerContractException>(
                () => new CompilerHookController(_fixture.Lifecycle).Install(owner, StockType, s => { throw fault; })));
            // None of the failed installs above has touched the slot.
            Assert.Same(stock, PluginFixture.Slot);

            var installed = Installed();
            // The lambda ignores the fresh controller and reuses the installed one, so the second
            // Install is refused.
            AssertRejected(hook => installed.Install(owner, StockType, Adapter), "HookAlreadyInstalled");
            installed.Release();

            // An empty slot leaves nothing to wrap; the fixture's Dispose restores the original
            // value.
            PluginFixture.Slot = null;
            AssertRejected(hook => hook.Install(owner, StockType, Adapter), "StockCompilerUnavailable");
        }

        private void AssertRejected(Action<CompilerHookController> install, string reason)
        {
            // Clearing the events first ensures the last event belongs to this attempt.
            _fixture.Lifecycle.Events.Clear();
            Assert.Throws<InvalidOperationException>(() => install(new CompilerHookController(_fixture.Lifecycle)));
            Assert.Equal("HookInstallRejected/" + reason, _fixture.Lifecycle.Events[_fixture.Lifecycle.Events.Count - 1]);
        }

        [Fact]
        public void ReleaseJudgesWhatTheSlotHolds()
        {
            var stock = PluginFixture.Slot;
            var hook = Installed();
            Assert.True(hook.OwnsCompilerSlot);
            Assert.Same(stock, hook.StockCompiler);
            // The first release finds its adapter still in the slot and puts the stock compiler
            // back.
            AssertReleased(hook, CompilerHookReleaseOutcome.PluginRestored, true, "HookRestoreSucceeded/PluginRestored");
            Assert.Same(stock, PluginFixture.Slot);
            // A second release finds nothing installed and still reports success.
            AssertReleased(hook, CompilerHookReleaseOutcome.NotInstalled, true, "HookRestoreSkipped/HookNotInstalled");

            hook = Installed();
            // The stock compiler is put back directly, so release finds it already active.
            PluginFixture.Slot = stock;
            AssertReleased(hook, CompilerHookReleaseOutcome.StockAlreadyActive, true, "HookRestoreSucceeded/StockAlreadyActive");

            hook = Installed();
            // Once the host has emptied the slot, release leaves it empty and hands the stock
            // compiler back through RetainedStockCompiler.
            PluginFixture.Slot = null;
            Assert.Same(stock, AssertReleased(hook, CompilerHookReleaseOutcome.HostCleared, true,
                "HookRestoreSucceeded/HostCleared").RetainedStockCompiler);
            Assert.Null(PluginFixture.Slot);

            PluginFixture.Slot = stock;
            hook = Installed();
            // A foreign compiler in the slot is left in place, release reports failure, and the
            // hook stays installed.
            var other = new ManagedScriptCompiler();
            PluginFixture.Slot = other;
            AssertReleased(hook, CompilerHookReleaseOutcome.OwnershipChanged, false, "HookRestoreSkipped/HookOwnershipChanged");
            Assert.Same(other, PluginFixture.Slot);
            Assert.True(hook.Installed);
        }

        /// <summary>
        /// Releases the hook and checks the outcome, the Succeeded flag and the last lifecycle
        /// event, then returns the result for further checks.
        /// </summary>
        private CompilerHookReleaseResult AssertReleased(CompilerHookController hook,
            CompilerHookReleaseOutcome outcome, bool succeeded, string evidence)
        {
            var result = hook.Release();
            Assert.Equal(outcome, result.Outcome);
            Assert.Equal(succeeded, result.Succeeded);
            Assert.Equal(evidence, _fixture.Lifecycle.Events[_fixture.Lifecycle.Events.Count - 1]);
            return result;
        }
    }
}
