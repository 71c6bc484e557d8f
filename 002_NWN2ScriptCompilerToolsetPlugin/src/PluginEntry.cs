/*
 * Implements the host plugin that swaps the host's script compiler for a native adapter and later
 * puts it back. Startup binds a menu item whose Activate event toggles the compiler; Load and
 * Unload activate and deactivate, and Shutdown clears all per-load state. Activation moves through
 * recorded stages (support root, bootstrap evidence, runtime contract, lifecycle target, identity,
 * hook install), and any failure is classified by the last stage entered, leaving the plugin
 * inactive with a failure code. _hook and _adapter are set and cleared together, _toggleEnabled
 * gates every menu toggle, and required evidence writes abort activation when they fail.
 */
using System;
using NWN2Toolset.Plugins;
using TD.SandBar;
using OEIShared.Utils;

namespace NWN2ScriptCompiler.ToolsetPlugin {
    public sealed class PluginEntry : INWN2Plugin {
        private const string PluginDisplayName = "Legends Script Compiler";
        private MenuButtonItem _menuItem;
        private CompilerHookController _hook;
        private NativeScriptCompilerAdapter _adapter;
        private readonly CompilerPreferences _preferences =
            new CompilerPreferences();
        private readonly IPluginSupportRootResolver _supportRootResolver;
        private readonly Func<string> _installedProductRoot;
        private readonly IIdentityVerifier _identityVerifier;
        private readonly Type _compilerOwnerType;
        private readonly IScriptResourceSource _resourceSource;
        private readonly IDiagnosticSink _diagnosticSink;
        private readonly IPluginLifecycleEvidenceSink _lifecycleEvidence;
        private readonly INativeCompilerSessionFactory _nativeSessionFactory;
        private readonly IPluginBootstrapEvidenceSink _bootstrapEvidence;
        private readonly IToolsetHostContractValidator _hostContractValidator;
        private readonly string _expectedStockCompilerTypeOverride;
        /// <summary>
        /// Last stage entered; the catch in ActivateCompiler reads it to classify the failure.
        /// </summary>
        private PluginActivationStage _activationStage;
        /// <summary>
        /// False until the configured-evidence handoff succeeds; while false, a failed stage record
        /// aborts activation.
        /// </summary>
        private bool _configuredEvidenceReady;
        /// <summary>
        /// Bootstrap evidence is initialized only on the first activation of this instance;
        /// Shutdown does not reset this flag.
        /// </summary>
        private bool _bootstrapInitialized;
        /// <summary>
        /// Lifecycle evidence path fixed by the first configure; later activations must resolve the
        /// same path, compared case-insensitively. Shutdown leaves it set.
        /// </summary>
        private string _configuredLifecyclePath;
        /// <summary>
        /// Stock compiler captured on each successful activation and cleared by Shutdown; the
        /// install factory refuses any other instance while it is set.
        /// </summary>
        private IScriptCompiler _sessionStockCompiler;
        /// <summary>
        /// Re-entrancy guard, so a toggle raised while another is in progress is ignored.
        /// </summary>
        private bool _transitioning;
        /// <summary>
        /// Gates ToggleCompiler and is changed only through SetMenuState, so after a failed
        /// activation or a refused toggle it stays false until a later activation succeeds.
        /// </summary>
        private bool _toggleEnabled;

        /// <summary>
        /// Parameterless constructor used by the host; wires the production implementations.
        /// </summary>
        public PluginEntry()
            : this(new PerUserProductSupportRootResolver()) {}

        /// <summary>
        /// Takes the concrete resolver so that one instance serves as the support-root resolver and
        /// also feeds the file bootstrap evidence sink.
        /// </summary>
        private PluginEntry(
            PerUserProductSupportRootResolver supportRootResolver)
            : this(supportRootResolver, new FileIdentityVerifier(),
                typeof(NWN2Toolset.NWN2ToolsetMainForm),
                new ToolsetScriptResourceSource(),
                new ToolsetDiagnosticSink(),
                new FilePluginLifecycleEvidenceSink(),
                new NativeCompilerSessionFactory(),
                new FilePluginBootstrapEvidenceSink(supportRootResolver),
                null, new ToolsetHostContractValidator()) {}

        /// <summary>
        /// Variant that uses the null bootstrap sink and leaves the stock-type override and host
        /// validator null, so the main constructor falls back to a new
        /// ToolsetHostContractValidator.
        /// </summary>
        internal PluginEntry(
            IPluginSupportRootResolver supportRootResolver,
            IIdentityVerifier identityVerifier,
            Type compilerOwnerType,
            IScriptResourceSource resourceSource,
            IDiagnosticSink diagnosticSink,
            IPluginLifecycleEvidenceSink lifecycleEvidence,
            INativeCompilerSessionFactory nativeSessionFactory)
            : this(supportRootResolver, identityVerifier, compilerOwnerType,
                resourceSource, diagnosticSink, lifecycleEvidence,
                nativeSessionFactory,
                NullPluginBootstrapEvidenceSink.Instance,
                null, null) {}

        /// <summary>
        /// Every dependency except the override, host validator and product-root function is
        /// required and throws ArgumentNullException when null; the last two default to a new
        /// validator and InstalledProductRegistration.Resolve.
        /// </summary>
        internal PluginEntry(
            IPluginSupportRootResolver supportRootResolver,
            IIdentityVerifier identityVerifier,
            Type compilerOwnerType,
            IScriptResourceSource resourceSource,
            IDiagnosticSink diagnosticSink,
            IPluginLifecycleEvidenceSink lifecycleEvidence,
            INativeCompilerSessionFactory nativeSessionFactory,
            IPluginBootstrapEvidenceSink bootstrapEvidence,
            string expectedStockCompilerTypeOverride = null,
            IToolsetHostContractValidator hostContractValidator = null,
            Func<string> installedProductRoot = null) {
            _supportRootResolver = supportRootResolver ??
                throw new ArgumentNullException("supportRootResolver");
            _installedProductRoot = installedProductRoot ??
                new Func<string>(InstalledProductRegistration.Resolve);
            _identityVerifier = identityVerifier ??
                throw new ArgumentNullException("identityVerifier");
            _compilerOwnerType = compilerOwnerType ??
                throw new ArgumentNullException("compilerOwnerType");
            _resourceSource = resourceSource ??
                throw new ArgumentNullException("resourceSource");
            _diagnosticSink = diagnosticSink ??
                throw new ArgumentNullException("diagnosticSink");
            _lifecycleEvidence = lifecycleEvidence ??
                throw new ArgumentNullException("lifecycleEvidence");
            _nativeSessionFactory = nativeSessionFactory ??
                throw new ArgumentNullException("nativeSessionFactory");
            _bootstrapEvidence = bootstrapEvidence ??
                throw new ArgumentNullException("bootstrapEvidence");
            _expectedStockCompilerTypeOverride =
                expectedStockCompilerTypeOverride;
            _hostContractValidator = hostContractValidator ??
                new ToolsetHostContractValidator();
            // The preferences object reads and writes the enabled flag through these delegates, so
            // it reports live hook ownership and a write takes the same toggle path as the menu.
            _preferences.ReadEnabled = delegate {
                return CompilerEnabled;
            };
            _preferences.WriteEnabled = SetCompilerEnabled;
        }

        internal PluginLoadState LoadState { get; private set; }
        internal string LoadFailureDiagnostic { get; private set; }
        internal string LoadFailureCode { get; private set; }

        /// <summary>
        /// Caption while inactive: the display name followed by "(inactive)", with the failure code
        /// inserted before the closing parenthesis when one is set.
        /// </summary>
        internal string InactiveMenuText {
            get {
                return PluginDisplayName + " (inactive" +
                    (string.IsNullOrWhiteSpace(LoadFailureCode)
                        ? string.Empty : " " + LoadFailureCode) + ")";
            }
        }
        public MenuButtonItem PluginMenuItem { get { return _menuItem; } }
        public object Preferences {
            get { return _preferences; }
            // A non-null value of another type throws; null resets to the defaults
            // (CompileOnErfImport true, the rest false). Values are copied into the existing
            // instance rather than replacing it, which keeps the enabled-flag delegates from the
            // constructor wired.
            set {
                var updated = value as CompilerPreferences;
                if (value != null && updated == null)
                    throw new ArgumentException(
                        "Unsupported compiler preferences type.", "value");
                _preferences.CompileOnErfImport =
                    updated == null || updated.CompileOnErfImport;
                _preferences.GenerateNdb =
                    updated != null && updated.GenerateNdb;
                _preferences.GenerateDependencies =
                    updated != null && updated.GenerateDependencies;
                _preferences.EnableLegendsOptimizations =
                    updated != null && updated.EnableLegendsOptimizations;
            }
        }
        public string Name { get { return "Legends.ScriptCompiler"; } }
        public string DisplayName { get { return PluginDisplayName; } }
        public string MenuName { get { return PluginDisplayName; } }

        public void Startup(INWN2PluginHost host) {
            if (host == null) throw new ArgumentNullException("host");
            BindMenu(host.GetMenuForPlugin(this));
        }

        /// <summary>
        /// Detaches the handler from any previous item first, so rebinding never fires
        /// ToggleCompiler twice; null just unbinds. The new item is then refreshed from the current
        /// toggle state.
        /// </summary>
        internal void BindMenu(MenuButtonItem menu) {
            if (_menuItem != null)
                _menuItem.Activate -= ToggleCompiler;
            _menuItem = menu;
            if (_menuItem != null)
                _menuItem.Activate += ToggleCompiler;
            SetMenuState(_toggleEnabled);
        }

        /// <summary>
        /// True only while a hook exists and still holds the compiler slot; drives both the menu
        /// check mark and the preferences' enabled flag.
        /// </summary>
        private bool CompilerEnabled {
            get { return _hook != null && _hook.OwnsCompilerSlot; }
        }

        /// <summary>
        /// Also toggles when a hook exists but has lost the slot. Example: hook present, slot lost,
        /// enabled = false: CompilerEnabled is false, so the first test fails but the second
        /// passes; if toggling is enabled, ToggleCompiler calls DeactivateCompiler(true), whose
        /// precondition fails, and the toggle is refused.
        /// </summary>
        private void SetCompilerEnabled(bool enabled) {
            if (enabled != CompilerEnabled || (_hook != null && !CompilerEnabled))
                ToggleCompiler(this, EventArgs.Empty);
        }

        /// <summary>
        /// Ignored while another toggle runs or while toggling is disabled. An existing hook means
        /// deactivate as a session toggle, otherwise activate; anything that escapes becomes a
        /// refused toggle, and the guard is always cleared.
        /// </summary>
        private void ToggleCompiler(object sender, EventArgs args) {
            if (_transitioning || !_toggleEnabled) return;
            _transitioning = true;
            try {
                if (_hook != null) DeactivateCompiler(true);
                else ActivateCompiler();
            } catch {
                RefuseToggle();
            } finally {
                _transitioning = false;
            }
        }

        /// <summary>
        /// Marks the plugin inactive and disables the menu, which also blocks further toggles.
        /// LoadFailureCode is left as it was, so the caption shows the last activation failure code
        /// or none. The evidence and diagnostic writes are best effort.
        /// </summary>
        private void RefuseToggle() {
            LoadState = PluginLoadState.Inactive;
            LoadFailureDiagnostic =
                "NSC9006: Compiler toggle refused: safe compiler ownership could not be established.";
            SetMenuState(false);
            RecordLifecycleEvidenceBestEffort(
                PluginLifecycleEvent.UnloadIncomplete,
                PluginLifecycleReason.HookOwnershipChanged);
            try { _diagnosticSink.Error(LoadFailureDiagnostic); }
            catch {}
        }

        /// <summary>
        /// The host argument is not used.
        /// </summary>
        public void Load(INWN2PluginHost host) {
            ActivateCompiler();
        }

        private void ActivateCompiler() {
            // This check sits outside the try, so a second activation throws to the caller instead
            // of being recorded as a failure.
            if (_hook != null)
                throw new InvalidOperationException(
                    "The Toolset compiler plugin is already loaded.");

            // Created before the try so the failure path can release it; it becomes _hook only on
            // success or when release leaves it holding the slot.
            var hook = new CompilerHookController(_lifecycleEvidence);
            NativeScriptCompilerAdapter adapter = null;
            PluginRuntimeContract settings;
            bool contractEvidenceRecorded = false;
            // Reset so that, until the handoff below, a failed stage record aborts this
            // activation.
            _configuredEvidenceReady = false;
            try {
                _activationStage = PluginActivationStage.SupportRoot;
                string supportRoot = _supportRootResolver.Resolve();
                PluginRuntimeContract.ValidateSupportRootAnchor(supportRoot);
                // Set directly, without a stage record, because the bootstrap sink may not be
                // initialized yet. On re-activation the stage is recorded instead of initializing
                // again; the earlier SupportRoot stage is recorded once the sink is usable.
                _activationStage = PluginActivationStage.BootstrapEvidence;
                if (!_bootstrapInitialized) {
                    _bootstrapEvidence.Initialize();
                    _bootstrapInitialized = true;
                }
                else EnterActivationStage(
                    PluginActivationStage.BootstrapEvidence);
                // LoadEntered must persist; a false result throws and ends activation as a
                // failure.
                RequireLifecycleEvidence(
                    PluginLifecycleEvent.LoadEntered,
                    PluginLifecycleReason.None);
                EnterActivationStage(PluginActivationStage.SupportRoot);
                EnterActivationStage(PluginActivationStage.RuntimeContract);
                // The product-root function runs on every activation, so its result is never
                // cached.
                settings = PluginRuntimeContract.CreateSelfContained(
                    supportRoot, typeof(PluginEntry).Assembly,
                    _installedProductRoot());
                // A non-null override replaces the expected stock compiler type taken from the
                // contract.
                if (_expectedStockCompilerTypeOverride != null)
                    settings.ExpectedStockCompilerType =
                        _expectedStockCompilerTypeOverride;
                EnterActivationStage(PluginActivationStage.LifecycleTarget);
                settings.ValidateLifecycleEvidenceTarget();
                EnterActivationStage(
                    PluginActivationStage.ConfiguredEvidence);
                // The lifecycle sink is configured once per instance; a later activation that
                // resolves a different path, ignoring case, fails instead of reconfiguring.
                if (_configuredLifecyclePath == null) {
                    _lifecycleEvidence.Configure(
                        settings.LifecycleEvidencePath);
                    _configuredLifecyclePath =
                        settings.LifecycleEvidencePath;
                }
                else if (!string.Equals(_configuredLifecyclePath,
                        settings.LifecycleEvidencePath,
                        StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException(
                        "The session lifecycle evidence target changed.");
                RequireLifecycleEvidence(
                    PluginLifecycleEvent.EvidenceSinkReady,
                    PluginLifecycleReason.None);
                // Once the handoff persists, stage records become best effort and
                // EnterActivationStage no longer throws when one fails.
                RequireBootstrapEvidenceHandoff();
                _configuredEvidenceReady = true;
                EnterActivationStage(PluginActivationStage.Identity);
                settings.ValidateForLoad(_identityVerifier,
                    _compilerOwnerType, _hostContractValidator);
                // Set once validation passes, so ContractRejected is recorded only for failures up
                // to and including validation; a failure while recording ContractAccepted is not
                // reported as a rejection.
                contractEvidenceRecorded = true;
                RequireLifecycleEvidence(
                    PluginLifecycleEvent.ContractAccepted,
                    PluginLifecycleReason.None);
                EnterActivationStage(PluginActivationStage.HookInstall);
                // The factory is handed a stock compiler by Install. It refuses any instance other
                // than the one captured for this session, and it assigns the outer adapter
                // variable so the catch can clean up if a later step throws.
                hook.Install(_compilerOwnerType,
                    settings.ExpectedStockCompilerType,
                    delegate(IScriptCompiler stockCompiler) {
                        if (_sessionStockCompiler != null &&
                            !ReferenceEquals(
                                stockCompiler, _sessionStockCompiler))
                            throw new InvalidOperationException(
                                "The original session stock compiler is no longer active.");
                        // Switches to the NativeCompiler stage so adapter construction failures
                        // are classified there, then switches back for the rest of Install.
                        EnterActivationStage(
                            PluginActivationStage.NativeCompiler);
                        adapter = new NativeScriptCompilerAdapter(
                            stockCompiler, settings, _resourceSource,
                            _nativeSessionFactory, _identityVerifier,
                            _diagnosticSink, _lifecycleEvidence,
                            _preferences);
                        EnterActivationStage(PluginActivationStage.HookInstall);
                        return adapter;
                    });
                // Fields are assigned only after this succeeds; until then _hook stays null, so
                // CompilerEnabled stays false.
                adapter.AssumeStockCompilerOwnershipForHostLifetime();
                _adapter = adapter;
                _hook = hook;
                _sessionStockCompiler = hook.StockCompiler;
                EnterActivationStage(PluginActivationStage.Active);
                LoadState = PluginLoadState.Active;
                LoadFailureDiagnostic = null;
                LoadFailureCode = null;
                // Unlike the earlier lifecycle records, this result is not checked.
                _lifecycleEvidence.Record(PluginLifecycleEvent.LoadActive,
                    PluginLifecycleReason.None);
                SetMenuState(true);
            } catch (Exception exception) {
                // Classified by the last stage entered. Example: a
                // PluginActivationContractException of kind Invalid carrying component C and
                // failure class F yields the NSC9004 text with " Component=C; Failure=F."
                // appended, followed by the failure code in brackets.
                PluginActivationFailure failure =
                    PluginActivationFailure.Classify(
                        _activationStage, exception);
                LoadState = PluginLoadState.Inactive;
                LoadFailureCode = failure.Code;
                LoadFailureDiagnostic =
                    SafeFailureDiagnostic(exception) +
                    " [" + LoadFailureCode + "]";
                SetMenuState(false);
                RecordBootstrapFailureBestEffort(failure);
                // A non-null adapter means the factory ran. If the hook never installed, or it
                // still owns the slot and release reports PluginRestored, the adapter is disposed
                // and both fields stay null; otherwise hook and adapter are kept so a later Unload
                // can retry the release. Errors here are swallowed.
                if (adapter != null) {
                    try {
                        adapter.PreserveStockCompilerForPluginUnload();
                        if (!hook.Installed ||
                            (hook.OwnsCompilerSlot &&
                             hook.Release().Outcome ==
                             CompilerHookReleaseOutcome.PluginRestored)) {
                            adapter.Dispose();
                            _adapter = null;
                            _hook = null;
                        }
                        else {
                            _adapter = adapter;
                            _hook = hook;
                        }
                    } catch {}
                }
                // ContractRejected is written only for failures before validation passed;
                // LoadInactive is written for every failure.
                if (!contractEvidenceRecorded)
                    RecordLifecycleEvidenceBestEffort(
                        PluginLifecycleEvent.ContractRejected,
                        FailureReason(exception));
                RecordLifecycleEvidenceBestEffort(
                    PluginLifecycleEvent.LoadInactive,
                    FailureReason(exception));
                // Called again after cleanup because the check mark reads CompilerEnabled, which
                // may have changed once _hook was assigned above.
                SetMenuState(false);
                try { _diagnosticSink.Error(LoadFailureDiagnostic); }
                catch {}
            }
        }

        /// <summary>
        /// Host unload is not a session toggle, so it proceeds even when the toggle precondition
        /// would fail.
        /// </summary>
        public void Unload(INWN2PluginHost host) {
            DeactivateCompiler(false);
        }

        private void DeactivateCompiler(bool sessionToggle) {
            // Turning the compiler off by toggle requires a hook that owns the slot, an adapter,
            // and a stock compiler not yet disposed; otherwise the toggle is refused before any
            // unload evidence is written.
            if (sessionToggle && (_hook == null || !_hook.OwnsCompilerSlot ||
                _adapter == null || _adapter.StockCompilerDisposed)) {
                RefuseToggle();
                return;
            }
            RecordLifecycleEvidenceBestEffort(
                PluginLifecycleEvent.UnloadEntered,
                PluginLifecycleReason.None);
            // Nothing to release, so the unload is recorded as skipped and completed.
            if (_hook == null) {
                SetMenuState(false);
                RecordLifecycleEvidenceBestEffort(
                    PluginLifecycleEvent.HookRestoreSkipped,
                    PluginLifecycleReason.HookNotInstalled);
                RecordLifecycleEvidenceBestEffort(
                    PluginLifecycleEvent.UnloadCompleted,
                    PluginLifecycleReason.HookNotInstalled);
                return;
            }

            CompilerHookReleaseResult result;
            try {
                // The adapter keeps the stock compiler before the hook is released, as on the
                // activation-failure path.
                if (_adapter != null)
                    _adapter.PreserveStockCompilerForPluginUnload();
                result = _hook.Release();
            } catch {
                CompleteIncompleteUnload(
                    PluginLifecycleReason.HookReleaseFailed);
                if (sessionToggle) RefuseToggle();
                return;
            }
            if (!result.Succeeded) {
                CompleteIncompleteUnload(
                    ReleaseReason(result.Outcome));
                if (sessionToggle) RefuseToggle();
                return;
            }
            // Read before the adapter is disposed, so it reflects the state before that call.
            bool stockWasDisposed = _adapter != null &&
                _adapter.StockCompilerDisposed;
            bool disposed = TryDispose(_adapter,
                PluginLifecycleReason.AdapterDisposeFailed);
            // On HostCleared the retained stock compiler is also disposed unless the adapter had
            // already disposed it. The new TryDispose sits left of && so it still runs after a
            // failed adapter disposal; either failure makes disposed false.
            if (result.Outcome == CompilerHookReleaseOutcome.HostCleared &&
                !stockWasDisposed)
                disposed = TryDispose(result.RetainedStockCompiler,
                    PluginLifecycleReason.RetainedStockDisposeFailed) &&
                    disposed;
            // References are dropped whether or not disposal succeeded.
            _adapter = null;
            _hook = null;
            LoadState = PluginLoadState.NotLoaded;
            PluginLifecycleReason completionReason =
                ReleaseReason(result.Outcome);
            // After a toggle-off the menu stays enabled so the compiler can be switched back on; a
            // host unload leaves it disabled. A disposal failure skips UnloadCompleted, since
            // TryDispose already recorded UnloadIncomplete.
            if (disposed) {
                RecordLifecycleEvidenceBestEffort(
                    PluginLifecycleEvent.UnloadCompleted, completionReason);
                SetMenuState(sessionToggle);
            }
            else {
                SetMenuState(false);
                if (sessionToggle) RefuseToggle();
            }
        }

        /// <summary>
        /// State is cleared even if deactivation was incomplete. BindMenu(null) detaches the
        /// handler. _configuredLifecyclePath and _bootstrapInitialized survive, so a later Load on
        /// this instance must resolve the same evidence path and skips bootstrap initialization.
        /// </summary>
        public void Shutdown(INWN2PluginHost host) {
            if (_hook != null) DeactivateCompiler(false);
            _hook = null;
            _adapter = null;
            BindMenu(null);
            _sessionStockCompiler = null;
            _toggleEnabled = false;
            LoadState = PluginLoadState.NotLoaded;
            LoadFailureDiagnostic = null;
            LoadFailureCode = null;
            _configuredEvidenceReady = false;
        }

        /// <summary>
        /// Forgets the hook and adapter without releasing or disposing them, so no later unload
        /// retries the release.
        /// </summary>
        private void CompleteIncompleteUnload(PluginLifecycleReason reason) {
            _adapter = null;
            _hook = null;
            LoadState = PluginLoadState.Inactive;
            RecordLifecycleEvidenceBestEffort(
                PluginLifecycleEvent.UnloadIncomplete, reason);
            SetMenuState(false);
        }

        /// <summary>
        /// Null counts as success; a throwing Dispose is recorded as UnloadIncomplete and reported
        /// as false instead of propagating.
        /// </summary>
        private bool TryDispose(IDisposable disposable,
            PluginLifecycleReason failureReason) {
            if (disposable == null) return true;
            try {
                disposable.Dispose();
                return true;
            } catch {
                RecordLifecycleEvidenceBestEffort(
                    PluginLifecycleEvent.UnloadIncomplete, failureReason);
                return false;
            }
        }

        /// <summary>
        /// Maps each release outcome to a lifecycle reason, and any outcome not listed falls back
        /// to HookReleaseFailed. Whether an outcome counts as success is decided by the release
        /// result, not here.
        /// </summary>
        internal static PluginLifecycleReason ReleaseReason(
            CompilerHookReleaseOutcome outcome) {
            switch (outcome) {
                case CompilerHookReleaseOutcome.PluginRestored:
                    return PluginLifecycleReason.PluginRestored;
                case CompilerHookReleaseOutcome.StockAlreadyActive:
                    return PluginLifecycleReason.StockAlreadyActive;
                case CompilerHookReleaseOutcome.HostCleared:
                    return PluginLifecycleReason.HostCleared;
                case CompilerHookReleaseOutcome.OwnershipChanged:
                    return PluginLifecycleReason.HookOwnershipChanged;
                case CompilerHookReleaseOutcome.StockCompilerRestoreFailed:
                    return PluginLifecycleReason.StockCompilerRestoreFailed;
                case CompilerHookReleaseOutcome.NotInstalled:
                    return PluginLifecycleReason.HookNotInstalled;
                default:
                    return PluginLifecycleReason.HookReleaseFailed;
            }
        }

        /// <summary>
        /// Ignores both a false result and exceptions; used where evidence must not block cleanup
        /// or failure handling.
        /// </summary>
        private void RecordLifecycleEvidenceBestEffort(
            PluginLifecycleEvent lifecycleEvent,
            PluginLifecycleReason reason) {
            try { _lifecycleEvidence.Record(lifecycleEvent, reason); }
            catch {}
        }

        /// <summary>
        /// _toggleEnabled is set before the null check so the toggle gate holds without a menu. The
        /// check mark comes from CompilerEnabled, not from the argument, and UI exceptions are
        /// swallowed.
        /// </summary>
        private void SetMenuState(bool enabled) {
            _toggleEnabled = enabled;
            if (_menuItem == null) return;
            try {
                _menuItem.Enabled = enabled;
                _menuItem.Text = LoadState == PluginLoadState.Inactive
                    ? InactiveMenuText : PluginDisplayName;
                _menuItem.Checked = CompilerEnabled;
            } catch {}
        }

        /// <summary>
        /// Only contract exceptions of kind Invalid or IdentityMismatch get specific texts;
        /// everything else gets the generic NSC9006 text. The exception message itself is never
        /// included.
        /// </summary>
        private static string SafeFailureDiagnostic(Exception exception) {
            var contractException =
                exception as PluginActivationContractException;
            if (contractException == null) {
                return "NSC9006: Native compiler plugin inactive: initialization failed.";
            }
            switch (contractException.Kind) {
                case PluginActivationContractFailureKind.Invalid:
                    return ContractDiagnostic(
                        "NSC9004: Native compiler plugin inactive: embedded activation contract is invalid.",
                        contractException);
                case PluginActivationContractFailureKind.IdentityMismatch:
                    return ContractDiagnostic(
                        "NSC9005: Native compiler plugin inactive: activation prerequisites did not validate.",
                        contractException);
                default:
                    return "NSC9006: Native compiler plugin inactive: initialization failed.";
            }
        }

        /// <summary>
        /// Used on the activation path, where an unpersisted record must abort the load.
        /// </summary>
        private void RequireLifecycleEvidence(
            PluginLifecycleEvent lifecycleEvent,
            PluginLifecycleReason reason) {
            if (!_lifecycleEvidence.Record(lifecycleEvent, reason))
                throw new InvalidOperationException(
                    "The plugin lifecycle evidence could not be persisted.");
        }

        /// <summary>
        /// The stage is stored before recording, so even a failed record is classified under the
        /// new stage. Recording failures, whether thrown or returned as false, abort only while
        /// configured evidence is not yet ready.
        /// </summary>
        private void EnterActivationStage(PluginActivationStage stage) {
            _activationStage = stage;
            bool recorded;
            try { recorded = _bootstrapEvidence.RecordStage(stage); }
            catch { recorded = false; }
            if (!recorded && !_configuredEvidenceReady)
                throw new PluginBootstrapEvidenceException(
                    "The bootstrap activation-stage record could not be persisted.");
        }

        /// <summary>
        /// Always required: a false result or an exception aborts activation regardless of
        /// _configuredEvidenceReady.
        /// </summary>
        private void RequireBootstrapEvidenceHandoff() {
            bool recorded;
            try { recorded = _bootstrapEvidence
                .RecordConfiguredEvidenceHandoff(); }
            catch { recorded = false; }
            if (!recorded)
                throw new PluginBootstrapEvidenceException(
                    "The configured-evidence handoff record could not be persisted.");
        }

        private void RecordBootstrapFailureBestEffort(
            PluginActivationFailure failure) {
            try { _bootstrapEvidence.RecordFailure(failure); }
            catch {}
        }

        /// <summary>
        /// Appends component and failure class only when both are non-blank; otherwise the base
        /// text is returned unchanged.
        /// </summary>
        private static string ContractDiagnostic(
            string diagnostic,
            PluginActivationContractException exception) {
            if (exception == null ||
                string.IsNullOrWhiteSpace(exception.LogicalComponent) ||
                string.IsNullOrWhiteSpace(exception.FailureClass))
                return diagnostic;
            return diagnostic + " Component=" +
                exception.LogicalComponent + "; Failure=" +
                exception.FailureClass + ".";
        }

        /// <summary>
        /// Makes the same kind-based choice as SafeFailureDiagnostic, but yields a lifecycle reason
        /// instead of text.
        /// </summary>
        private static PluginLifecycleReason FailureReason(
            Exception exception) {
            var contractException =
                exception as PluginActivationContractException;
            if (contractException == null)
                return PluginLifecycleReason.InitializationFailure;
            switch (contractException.Kind) {
                case PluginActivationContractFailureKind.Invalid:
                    return PluginLifecycleReason.InvalidContract;
                case PluginActivationContractFailureKind.IdentityMismatch:
                    return PluginLifecycleReason.IdentityMismatch;
                default:
                    return PluginLifecycleReason.InitializationFailure;
            }
        }
    }
}
