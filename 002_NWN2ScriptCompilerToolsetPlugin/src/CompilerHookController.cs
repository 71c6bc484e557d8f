using System;
using System.Linq;
using System.Reflection;
using OEIShared.Utils;

namespace NWN2ScriptCompiler.ToolsetPlugin
{
    internal sealed class CompilerHookReleaseResult
    {
        internal CompilerHookReleaseResult(
            CompilerHookReleaseOutcome outcome,
            bool succeeded,
            IScriptCompiler retainedStockCompiler)
        {
            Outcome = outcome;
            Succeeded = succeeded;
            RetainedStockCompiler = retainedStockCompiler;
        }

        internal CompilerHookReleaseOutcome Outcome { get; private set; }
        internal bool Succeeded { get; private set; }
        /// <summary>
        /// The stock compiler that no slot holds any more, set only when the host cleared the slot.
        /// </summary>
        internal IScriptCompiler RetainedStockCompiler { get; private set; }
    }

    /// <summary>
    /// Swaps the native adapter into the host's single static compiler slot and puts the stock
    /// compiler back on release, judging each step by what the slot really holds.
    /// </summary>
    internal sealed class CompilerHookController
    {
        private readonly IPluginLifecycleEvidenceSink _lifecycleEvidence;
        private FieldInfo _slot;
        private NativeScriptCompilerAdapter _adapter;

        internal CompilerHookController(IPluginLifecycleEvidenceSink lifecycleEvidence)
        {
            _lifecycleEvidence = lifecycleEvidence ??
                throw new ArgumentNullException(nameof(lifecycleEvidence));
        }

        internal bool Installed { get; private set; }
        internal IScriptCompiler StockCompiler { get; private set; }

        internal bool OwnsCompilerSlot
        {
            get
            {
                return Installed &&
                    ReferenceEquals(_slot.GetValue(null), _adapter);
            }
        }

        /// <summary>
        /// A fault of the adapter factory is rethrown as it is, so the caller can classify it.
        /// </summary>
        internal void Install(
            Type owner,
            string expectedStockType,
            Func<IScriptCompiler, NativeScriptCompilerAdapter> factory)
        {
            Record(PluginLifecycleEvent.HookInstallAttempted, PluginLifecycleReason.None);
            if (Installed)
            {
                throw Rejected(PluginLifecycleReason.HookAlreadyInstalled);
            }
            FieldInfo[] slots = owner == null ? new FieldInfo[0] : owner
                .GetFields(BindingFlags.Static | BindingFlags.NonPublic)
                .Where(field => field.FieldType == typeof(IScriptCompiler))
                .ToArray();
            if (slots.Length != 1)
            {
                throw Rejected(PluginLifecycleReason.HookContractAmbiguous);
            }
            var stock = slots[0].GetValue(null) as IScriptCompiler;
            if (stock == null)
            {
                throw Rejected(PluginLifecycleReason.StockCompilerUnavailable);
            }
            if (!string.Equals(stock.GetType().FullName, expectedStockType, StringComparison.Ordinal))
            {
                throw Rejected(PluginLifecycleReason.StockCompilerMismatch);
            }
            Record(PluginLifecycleEvent.StockCompilerObserved, PluginLifecycleReason.None);
            NativeScriptCompilerAdapter adapter;
            try
            {
                adapter = factory == null ? null : factory(stock);
            }
            catch
            {
                Record(PluginLifecycleEvent.HookInstallRejected, PluginLifecycleReason.AdapterInvalid);
                throw;
            }
            if (adapter == null)
            {
                throw Rejected(PluginLifecycleReason.AdapterInvalid);
            }
            Record(PluginLifecycleEvent.AdapterCreated, PluginLifecycleReason.None);
            slots[0].SetValue(null, adapter);
            if (!ReferenceEquals(slots[0].GetValue(null), adapter))
            {
                slots[0].SetValue(null, stock);
                throw Rejected(PluginLifecycleReason.HookOwnershipNotEstablished);
            }
            _slot = slots[0];
            _adapter = adapter;
            StockCompiler = stock;
            Installed = true;
            Record(PluginLifecycleEvent.HookInstalled, PluginLifecycleReason.None);
        }

        internal CompilerHookReleaseResult Release()
        {
            if (!Installed)
            {
                return Released(CompilerHookReleaseOutcome.NotInstalled, true, null);
            }
            object current = _slot.GetValue(null);
            if (ReferenceEquals(current, _adapter))
            {
                _slot.SetValue(null, StockCompiler);
                return ReferenceEquals(_slot.GetValue(null), StockCompiler)
                    ? Released(CompilerHookReleaseOutcome.PluginRestored, true, null)
                    : Released(CompilerHookReleaseOutcome.StockCompilerRestoreFailed, false, null);
            }
            if (ReferenceEquals(current, StockCompiler))
            {
                return Released(CompilerHookReleaseOutcome.StockAlreadyActive, true, null);
            }
            if (current == null)
            {
                return Released(CompilerHookReleaseOutcome.HostCleared, true, StockCompiler);
            }
            return Released(CompilerHookReleaseOutcome.OwnershipChanged, false, null);
        }

        private CompilerHookReleaseResult Released(
            CompilerHookReleaseOutcome outcome,
            bool succeeded,
            IScriptCompiler retainedStockCompiler)
        {
            bool restored = succeeded && outcome != CompilerHookReleaseOutcome.NotInstalled;
            if (restored)
            {
                Installed = false;
            }
            Record(
                restored ? PluginLifecycleEvent.HookRestoreSucceeded : PluginLifecycleEvent.HookRestoreSkipped,
                PluginEntry.ReleaseReason(outcome));
            return new CompilerHookReleaseResult(outcome, succeeded, retainedStockCompiler);
        }

        private InvalidOperationException Rejected(PluginLifecycleReason reason)
        {
            Record(PluginLifecycleEvent.HookInstallRejected, reason);
            return new InvalidOperationException(
                "The Toolset compiler hook was not installed: " + reason + ".");
        }

        private void Record(PluginLifecycleEvent lifecycleEvent, PluginLifecycleReason reason)
        {
            try { _lifecycleEvidence.Record(lifecycleEvent, reason); }
            catch {}
        }
    }
}
