/*
 * Drives a Burn bundle through detect, plan and apply, either behind the full WPF window or, when
 * run as an upgrade-related bundle without full display, through a hidden host window. Each engine
 * phase is awaited through a TaskCompletionSource that the matching Burn callback completes. The
 * Burn callbacks also steer which packages, features and related bundles are planned, cancel
 * execution on request, and feed UpgradeRecovery, UpgradeBoundary and RecoveryRegistration.
 * Recovery evidence is staged when the machine MSI finishes and written to engine variables only
 * in OnApplyComplete, after the whole Apply has succeeded.
 */
using System.Text.Json;
using System.Windows;
using System.Windows.Interop;
using WixToolset.BootstrapperApplicationApi;

namespace IxneTo;

internal sealed class ShellBootstrapper : BootstrapperApplication, IBurnOperations
{
    private Display display;
    private LaunchAction requestedAction;
    /// <summary>
    /// One completion source per engine phase; each is replaced before its engine call and
    /// completed by the matching OnDetectComplete, OnPlanComplete or OnApplyComplete callback.
    /// </summary>
    private TaskCompletionSource<int>? detecting, planning, applying;
    /// <summary>
    /// Holds only Upgrade-relation bundles found by the latest detect; DetectAsync clears it first,
    /// so counts never mix results from two detections.
    /// </summary>
    private readonly List<(string ProductCode, string Version, bool PerMachine, bool MissingFromCache)> related = [];
    private CancellationToken cancellation;
    /// <summary>
    /// executingForward follows ShouldExecute of the package Burn last began, so it is false while
    /// Burn runs rollback; recoveryOnly is true when the request names an adapter recovery
    /// operation.
    /// </summary>
    private bool executingForward, recoveryOnly;
    private ChangePlan? changePlan;
    private bool selectedCode;
    private ServicingMode plannedMode;
    private RelationType relation;
    private UpgradeRecovery? recovery;
    private UpgradeBoundary? upgrade;
    private bool restorePlanned;
    private Exception? packageEvidenceFailure;
    /// <summary>
    /// Replaced at the start of every ExecuteAsync, so a rejection recorded in one attempt never
    /// blocks the next one.
    /// </summary>
    private RecoveryRegistration recoveryRegistration = new();
    private ElevationForeground? elevationForeground;
    private readonly CandidateMsiIdentity candidate = CandidateMsiIdentity.Load();
    public bool UpgradeRestorationAttempted => upgrade?.RestorationAttempted ?? false;
    public void PrepareChange(ServicingRequest request, string previousIdentity) => changePlan = ChangePlan.Create(request, previousIdentity);
    internal SetupLog? LogFile { get; set; }
    internal IntPtr WindowHandle { get; set; }

    protected override void OnCreate(CreateEventArgs args)
    {
        base.OnCreate(args);
        display = args.Command.Display;
        requestedAction = args.Command.Action;
        relation = args.Command.Relation;
    }

    /// <summary>
    /// Starts with 1602 so that a run matching neither branch, or a WPF session without a
    /// successful result, reports failure. Any exception becomes 1603. The finally block releases
    /// the foreground helper, the log and the recovery cache, then always calls Quit with the
    /// chosen code.
    /// </summary>
    protected override void Run()
    {
        var code = 1602;
        try
        {
            if (relation == RelationType.Upgrade && display != Display.Full)
            {
                RelatedBundleHost.Run(async handle =>
                {
                    WindowHandle = handle;
                    try { await RunRelatedAsync(); }
                    finally { WindowHandle = IntPtr.Zero; }
                });
                code = 0;
            }
            else if (display == Display.Full)
            {
                // OnMainWindowClose ends the message loop when ShellWindow closes, so app.Run
                // returns and the outcome can be read from env.Result.
                var app = new System.Windows.Application { ShutdownMode = ShutdownMode.OnMainWindowClose };
                var env = new ServicingEnvironment(new CompilerSetupClient(Path.Combine(AppContext.BaseDirectory, "Discovery", "leg_compiler.exe")), this, requestedAction == LaunchAction.Uninstall);
                var window = new ShellWindow(env);
                elevationForeground = new ElevationForeground(window, WriteLog);
                // The handle exists only after SourceInitialized; until then WindowHandle stays
                // zero for any engine call made earlier.
                window.SourceInitialized += (_, _) => WindowHandle = new WindowInteropHelper(window).Handle;
                app.Run(window);
                code = env.Result?.Outcome == ServicingOutcome.Succeeded ? 0 : 1602;
            }
        }
        catch (Exception exception)
        {
            code = 1603;
            WriteLog(exception.ToString());
        }
        finally
        {
            elevationForeground?.Dispose();
            LogFile?.Dispose();
            recovery?.Dispose();
            engine.Quit(code);
        }
    }

    /// <summary>
    /// RunContinuationsAsynchronously keeps the awaiting code from running inline inside the Burn
    /// callback that calls TrySetResult.
    /// </summary>
    private static TaskCompletionSource<int> Completion() => new(TaskCreationOptions.RunContinuationsAsynchronously);
    private static void RequireSuccess(int result, string operation)
    {
        // A status is treated as failure only when negative, as HRESULTs with the high bit set
        // are; zero and positive values pass.
        if (result < 0) throw new IOException($"{operation} failed (0x{result:X8}).");
    }

    public async Task DetectAsync()
    {
        related.Clear();
        detecting = Completion();
        engine.Detect(WindowHandle);
        RequireSuccess(await detecting.Task, "Installer detection");
    }

    public Task ValidateCandidateAsync(ServicingRequest request, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        candidate.Validate(request.Previous, request.Previous is null ? null : ProductState.Info(request.Previous.ProductCode, "PackageCode"));
        return Task.CompletedTask;
    }

    public async Task CaptureUpgradeAsync(ServicingRequest request, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        await DetectAsync();
        var prior = request.Previous ?? throw new InvalidOperationException("Upgrade has no previous product.");
        // Requires one Upgrade-related bundle, per-machine, present in the package cache, with a
        // version equal to the previous product's. For example, two related bundles, or versions
        // 1.2 and 1.3, are refused. Version.Parse throws if the detected version string is
        // malformed.
        if (related.Count != 1 || !related[0].PerMachine || related[0].MissingFromCache || Version.Parse(related[0].Version) != prior.Version)
            throw new InvalidDataException("Upgrade needs exactly one matching, locally cached prior bundle.");
        recovery?.Dispose();
        // Variables of the prior bundle are read through the engine under that bundle's product
        // code.
        recovery = new UpgradeRecovery(related[0].ProductCode, prior, name => engine.GetRelatedBundleVariable(related[0].ProductCode, name));
        WriteLog($"Verified prior-release recovery cache: {recovery.BundleId}; product: {prior.ProductCode}; version: {prior.Version}");
    }

    /// <summary>
    /// Requires CaptureUpgradeAsync to have run. An error recorded by the boundary replaces the raw
    /// exception. The recovery cache is disposed whether Apply succeeds or fails. After success,
    /// the boundary must have been verified and retirement must pass recovery.VerifyRetired.
    /// </summary>
    public async Task ExecuteUpgradeAsync(ServicingRequest request, bool includeCode, Func<Task> verify, CancellationToken token)
    {
        if (recovery is null) throw new InvalidOperationException("Upgrade recovery was not captured before Apply.");
        upgrade = new UpgradeBoundary(verify);
        try { await ExecuteAsync(request, includeCode, token); }
        catch (Exception failure) { throw upgrade.Failure ?? failure; }
        finally { recovery.Dispose(); }
        if (!upgrade.Verified) throw new IOException("Burn did not reach the required upgrade verification boundary.");
        upgrade.VerifyRetirement(recovery.VerifyRetired);
    }

    public void VerifyUpgradeRestored() => recovery?.VerifyRestored();

    public async Task ExecuteAsync(ServicingRequest request, bool includeCode, CancellationToken token)
    {
        // Resets every per-attempt flag before the new detect and plan, because the Burn callbacks
        // read these fields during the phases.
        cancellation = token; selectedCode = includeCode; plannedMode = request.Mode; restorePlanned = false; packageEvidenceFailure = null;
        // Allocate fresh recovery protocol state for every servicing attempt.
        recoveryRegistration = new RecoveryRegistration();
        token.ThrowIfCancellationRequested();
        await DetectAsync();
        // Host modes hand the captured change transaction to the bundle through engine variables.
        // Without a prior PrepareChange, the attempt stops before any planning.
        if (ChangePlan.UsesHost(request.Mode))
        {
            if (changePlan is null) throw new InvalidDataException("No captured Change transaction exists.");
            engine.SetVariableString("ChangePlan", changePlan.Argument, false);
            engine.SetVariableString("ChangeOperation", ChangePlan.Operation(request.Recovery), false);
            WriteLog("Change host operation: " + ChangePlan.Operation(request.Recovery) + "; MSI excluded; recovery data under ProgramData\\Legends-Compiler-Change.");
        }
        if (request.Mode == ServicingMode.Update) ProductState.Check(request);
        engine.SetVariableString("ProductFolder", request.ProductPath, false);
        engine.SetVariableString("GameFolder", request.GameRoot, false);
        engine.SetVariableString("ServicingMode", request.Mode.ToString(), false);
        recoveryOnly = request.Recovery != AdapterRecoveryOperation.None;
        planning = Completion();
        // Maps servicing modes to Burn actions: Uninstall stays Uninstall; Repair,
        // ChangeComponents and RecoverCancelled all plan as Repair; every other mode, Update
        // included, plans as Install.
        var action = request.Mode switch { ServicingMode.Uninstall => LaunchAction.Uninstall, ServicingMode.Repair or ServicingMode.ChangeComponents or ServicingMode.RecoverCancelled => LaunchAction.Repair, _ => LaunchAction.Install };
        engine.Plan(action, BundleScope.PerMachine);
        RequireSuccess(await planning.Task, "Installer planning");
        // Update must have had OnPlanRestoreRelatedBundle request restoration of the captured
        // bundle. The bundle detected just now must still be that same single cached bundle, or
        // the attempt stops before anything is applied.
        if (request.Mode == ServicingMode.Update && (recovery is null || !restorePlanned || related.Count != 1 || related[0].ProductCode != recovery.BundleId || related[0].MissingFromCache))
            throw new InvalidDataException("Burn did not plan prior-release restoration; upgrade refused before Apply.");
        token.ThrowIfCancellationRequested();
        applying = Completion();
        engine.Apply(WindowHandle);
        RequireSuccess(await applying.Task, "Installer transaction");
        // For host modes that are not recovery-only, a cancellation that arrived during Apply is
        // still reported as cancellation even when Apply returned success.
        if (ChangePlan.UsesHost(request.Mode) && !recoveryOnly) token.ThrowIfCancellationRequested();
        // Errors recorded by package and apply callbacks surface here, because callbacks cannot
        // throw into this await.
        if (packageEvidenceFailure is not null) throw packageEvidenceFailure;
    }

    private async Task RunRelatedAsync()
    {
        // Runs only for the install, repair and uninstall actions, and only when the registered
        // protocol marker equals "1", the value CaptureRecoverySource records.
        if (requestedAction is not (LaunchAction.Uninstall or LaunchAction.Repair or LaunchAction.Install) ||
            engine.GetVariableString("RecoveryProtocol") != "1")
            throw new InvalidDataException("No supported registered related-bundle recovery operation.");
        var product = engine.GetVariableString("ProductFolder");
        var game = engine.GetVariableString("GameFolder");
        if (!Path.IsPathFullyQualified(product) || !Path.IsPathFullyQualified(game)) throw new InvalidDataException("Missing registered recovery paths.");
        var code = engine.GetVariableString("RecoveryIncludeCode") == "1";
        // Repair and Install both become an Install request, rebuilt from the registered folders
        // and code choice without a previous product.
        var request = new ServicingRequest(requestedAction == LaunchAction.Uninstall ? ServicingMode.Uninstall : ServicingMode.Install, product, game, null, null, AdapterRecoveryOperation.None);
        await ExecuteAsync(request, code, CancellationToken.None);
        if (requestedAction is not LaunchAction.Uninstall) ProductState.Verify(request, code);
    }

    protected override void OnDetectRelatedBundle(DetectRelatedBundleEventArgs args)
    {
        base.OnDetectRelatedBundle(args);
        if (args.RelationType == RelationType.Upgrade)
            related.Add((args.ProductCode, args.Version, args.PerMachine, args.MissingFromCache));
    }

    protected override void OnPlanRelatedBundle(PlanRelatedBundleEventArgs args)
    {
        base.OnPlanRelatedBundle(args);
        // In a related-bundle run, and in host modes, other bundles are left untouched rather than
        // planned.
        if (relation == RelationType.Upgrade || ChangePlan.UsesHost(plannedMode)) args.State = RequestState.None;
    }

    protected override void OnPlanRestoreRelatedBundle(PlanRestoreRelatedBundleEventArgs args)
    {
        base.OnPlanRestoreRelatedBundle(args);
        if (relation == RelationType.Upgrade || ChangePlan.UsesHost(plannedMode)) args.State = RequestState.None;
        else if (recovery is not null && args.BundleCode == recovery.BundleId && plannedMode == ServicingMode.Update)
        {
            // Burn's constructive restore path is Execute with rollback enabled.
            // Request it during the normal apply only after the forward MSI/staging transaction fails.
            args.State = RequestState.ForcePresent;
            restorePlanned = true;
        }
    }

    /// <summary>
    /// Builds the name-value pairs that RecoveryRegistration writes to engine variables once Apply
    /// succeeds; it throws if the installed product or the hash of its cached MSI cannot be read.
    /// </summary>
    private IReadOnlyDictionary<string, string> CaptureRecoverySource()
    {
        var prior = ProductState.Read() ?? throw new InvalidDataException("Installed product is unavailable for recovery registration.");
        var msi = UpgradeRecovery.CachedMsi(prior.ProductCode);
        var hash = ProductState.Hash(msi) ?? throw new InvalidDataException("The complete installed MSI cache is unavailable.");
        return new Dictionary<string, string>
        {
            ["RecoveryProductCode"] = prior.ProductCode, ["RecoveryMsiPath"] = msi, ["RecoveryMsiHash"] = hash,
            ["RecoveryPayload"] = JsonSerializer.Serialize(ProductState.ExpectedPayload()),
            ["RecoveryIncludeCode"] = selectedCode ? "1" : "0", ["RecoveryProtocol"] = "1",
        };
    }

    protected override void OnExecutePackageComplete(ExecutePackageCompleteEventArgs args)
    {
        base.OnExecutePackageComplete(args);
        // Only the forward run of the captured prior bundle counts as its retirement; a rollback
        // run leaves the boundary record unchanged.
        if (recovery is not null && upgrade is not null && executingForward && args.PackageId == recovery.BundleId)
        {
            upgrade.RecordRetirement(args.Status, args.Restart != ApplyRestart.None);
            WriteLog($"Prior-release cleanup result: 0x{args.Status:X8}; restart: {args.Restart}");
        }
        // Recovery evidence comes only from the machine MSI, and is not collected for uninstall or
        // recovery-only operations.
        if (args.PackageId != "CompilerMsi" || plannedMode == ServicingMode.Uninstall || recoveryOnly) return;
        // Cleared before staging so that a throwing capture leaves the machine boundary
        // uncommitted.
        if (upgrade is not null) upgrade.MachineCommitted = false;
        try
        {
            var established = recoveryRegistration.Stage(args.Status, executingForward, args.Restart != ApplyRestart.None, cancellation.IsCancellationRequested, CaptureRecoverySource);
            if (upgrade is not null) upgrade.MachineCommitted = established;
            // A forward package that did not establish evidence fails the attempt; a rollback run
            // of the MSI does not.
            if (!established && executingForward) packageEvidenceFailure = new IOException($"Machine package did not establish recovery evidence (0x{args.Status:X8}; restart: {args.Restart}).");
            WriteLog("Recovery source evidence staged: " + established + "; prior registration retained until successful Apply.");
        }
        catch (Exception exception) { packageEvidenceFailure = exception; }
    }

    private void WriteLog(string message) { engine.Log(LogLevel.Standard, message); LogFile?.Write(message); }
    protected override void OnElevateBegin(ElevateBeginEventArgs args)
    {
        base.OnElevateBegin(args);
        if (display == Display.Full) elevationForeground?.Begin();
    }
    protected override void OnElevateComplete(ElevateCompleteEventArgs args)
    {
        base.OnElevateComplete(args);
        if (display == Display.Full) elevationForeground?.Complete(args.Status);
    }
    protected override void OnDetectComplete(DetectCompleteEventArgs args) { base.OnDetectComplete(args); detecting?.TrySetResult(args.Status); }
    protected override void OnPlanComplete(PlanCompleteEventArgs args) { base.OnPlanComplete(args); planning?.TrySetResult(args.Status); }

    protected override void OnPlanMsiFeature(PlanMsiFeatureEventArgs args)
    {
        base.OnPlanMsiFeature(args);
        if (args.PackageId == "CompilerMsi")
        {
            // For the machine MSI, uninstall removes every feature; otherwise only CompilerProduct
            // is installed locally and every other feature is set absent.
            args.State = plannedMode == ServicingMode.Uninstall ? FeatureState.Absent
                : args.FeatureId == "CompilerProduct" ? FeatureState.Local : FeatureState.Absent;
        }
    }

    protected override void OnPlanMsiPackage(PlanMsiPackageEventArgs args)
    {
        base.OnPlanMsiPackage(args);
        // Replace equal or lower file versions and keep newer ones, so a
        // repair/reinstall never downgrades to the bundled MSI.
        if (args.PackageId == "CompilerMsi") args.FileVersioning = BOOTSTRAPPER_MSI_FILE_VERSIONING.Equal;
    }

    protected override void OnPlanPackageBegin(PlanPackageBeginEventArgs args)
    {
        base.OnPlanPackageBegin(args);
        // The host package runs only in host modes and is skipped otherwise; the MSI is skipped
        // for modes that do not use it.
        if (args.PackageId == ChangePlan.PackageId) args.State = ChangePlan.UsesHost(plannedMode) ? RequestState.ForcePresent : RequestState.None;
        // The host does not invoke the MSI engine; CompilerMsi is skipped
        // for modes that do not use it. Keep planning authority in one place.
        else if (args.PackageId == "CompilerMsi" && !ChangePlan.UsesMsi(plannedMode)) args.State = RequestState.None;
    }

    protected override void OnApplyComplete(ApplyCompleteEventArgs args)
    {
        base.OnApplyComplete(args);
        WriteLog($"Apply complete: 0x{args.Status:X8}; restart: {args.Restart}");
        try
        {
            // Committing uses the engine's own variables, reading each current value first for
            // restoration. A failure is stored so that ExecuteAsync throws it after Apply.
            var registered = recoveryRegistration.Complete(args.Status, args.Restart != ApplyRestart.None, cancellation.IsCancellationRequested, packageEvidenceFailure is not null, name => engine.GetVariableString(name), (name, value) => engine.SetVariableString(name, value, false));
            WriteLog("Recovery source registration: " + (registered ? "committed after successful Apply" : "prior record preserved"));
        } catch (Exception recoveryFailure) { packageEvidenceFailure = recoveryFailure; }
        // A pending restart is reported as a fixed negative code, so RequireSuccess fails the
        // transaction instead of treating it as complete.
        applying?.TrySetResult(args.Restart == ApplyRestart.None ? args.Status : unchecked((int)0x80070BC2));
    }

    protected override void OnExecutePackageBegin(ExecutePackageBeginEventArgs args)
    {
        base.OnExecutePackageBegin(args);
        // Set first, because the progress, cancel and package-complete callbacks all read it for
        // the package now running.
        executingForward = args.ShouldExecute;
        if (!ChangePlan.AllowsExecution(plannedMode, args.PackageId))
        {
            WriteLog($"Refusing package outside the servicing operation: {args.PackageId}");
            args.Cancel = true; return;
        }
        // For the captured prior bundle, a rollback run marks restoration as attempted. In an
        // Update, the forward run may proceed only after the boundary confirms the forward work,
        // with no recorded evidence error and no cancellation. The cache is disposed just before
        // Burn retires the bundle.
        if (recovery is not null && args.PackageId == recovery.BundleId && upgrade is not null)
        {
            if (!args.ShouldExecute)
            {
                upgrade.RestorationAttempted = true;
                WriteLog($"Burn is attempting restoration of the verified prior release: {recovery.BundleId}");
            }
            else if (plannedMode == ServicingMode.Update)
            {
                // Retirement must follow the committed forward machine/stage
                // boundary; retention during a forward rollback would remove the
                // only restoration source and mask Burn's restore attempt.
                var reachedRetirementBoundary = packageEvidenceFailure is null && upgrade.BeforeRetiringPrior();
                args.Cancel = !reachedRetirementBoundary || cancellation.IsCancellationRequested;
                if (!args.Cancel) recovery.Dispose();
                return;
            }
        }
        // Cancellation stops only forward packages; rollback packages still run so Burn can
        // restore.
        args.Cancel = executingForward && cancellation.IsCancellationRequested;
    }
    protected override void OnExecuteProgress(ExecuteProgressEventArgs args)
    {
        base.OnExecuteProgress(args);
        // The elevated host owns one transaction; progress events never
        // cancel it.
        args.Cancel = !ChangePlan.UsesHost(plannedMode) && executingForward && cancellation.IsCancellationRequested;
    }
    /// <summary>
    /// Cache acquisition cancels on request in both forward and rollback runs, because it does not
    /// check executingForward.
    /// </summary>
    protected override void OnCacheAcquireProgress(CacheAcquireProgressEventArgs args) { base.OnCacheAcquireProgress(args); args.Cancel = cancellation.IsCancellationRequested; }
    protected override void OnExecuteFilesInUse(ExecuteFilesInUseEventArgs args)
    {
        base.OnExecuteFilesInUse(args);
        WriteLog("Close locking applications and retry: " + string.Join(", ", args.Files));
        // Files in use are logged and always answered with Cancel; setup never retries or ignores
        // them.
        args.Result = Result.Cancel;
    }
    /// <summary>
    /// Every reported error is logged and answered with Cancel, so no error is retried or ignored.
    /// </summary>
    protected override void OnError(WixToolset.BootstrapperApplicationApi.ErrorEventArgs args) { base.OnError(args); WriteLog($"Installer error {args.ErrorCode}: {args.ErrorMessage}"); args.Result = Result.Cancel; }
    protected override void OnExecuteMsiMessage(ExecuteMsiMessageEventArgs args) { base.OnExecuteMsiMessage(args); WriteLog(args.Message); }
}
