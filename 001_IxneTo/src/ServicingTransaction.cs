/*
 * Drives one servicing request through Burn, the compiler setup client and the SDK, picking a
 * route by mode. Uninstall removes and then checks that no registration remains. Update and
 * ChangeInstallation have their own routines. Every other mode runs Burn, prepares the compiler
 * after the machine commit, then verifies the product. A local committed flag lets ExecuteAsync's
 * catch choose between RecoveryRequired and the Cancelled or Failed result from Stopped. Undo
 * steps run with CancellationToken.None, so cancelling cannot interrupt them.
 */
namespace IxneTo;

/// <summary>
/// Runs one servicing operation through Burn and the Script SDK, reporting the Stages texts as it
/// goes, and turns every outcome into a result: Cancelled or Failed while nothing committed stays
/// changed, RecoveryRequired once a committed change could not be completed or undone.
/// </summary>
internal sealed class ServicingTransaction
{
    private readonly IBurnOperations burn;
    private readonly ICompilerSetupClient compiler;
    private readonly IServicingSdk sdk;
    private readonly IUpgradeSdkRestoration upgradeSdk;
    private readonly Func<bool> isOriginalUser;
    private readonly Action<ServicingRequest, bool> verifyProduct;
    /// <summary>
    /// Maps a game root to the identity string handed to PrepareChange; in production this captures
    /// the plugin there, so a missing plugin throws before anything changes.
    /// </summary>
    private readonly Func<string, string> adapterIdentity;
    private readonly string supportRoot;

    /// <summary>
    /// The production client serves as setup client, SDK and upgrade restoration at once; the
    /// original-user check is captured here, once, when the transaction is built.
    /// </summary>
    internal ServicingTransaction(BurnMachine machine, CompilerSetupClient compiler)
        : this(machine, compiler, compiler, compiler, SetupOrchestration.CaptureOriginalUser(), ProductState.Verify,
            game => AdapterDisposition.Capture(game).Identity, compiler.SupportRoot)
    { }

    internal ServicingTransaction(BurnMachine machine, ICompilerSetupClient compiler, IServicingSdk sdk,
        IUpgradeSdkRestoration upgradeSdk, Func<bool> isOriginalUser, Action<ServicingRequest, bool> verifyProduct,
        Func<string, string> adapterIdentity, string supportRoot)
    {
        burn = machine.Operations;
        this.compiler = compiler;
        this.sdk = sdk;
        this.upgradeSdk = upgradeSdk;
        this.isOriginalUser = isOriginalUser;
        this.verifyProduct = verifyProduct;
        this.adapterIdentity = adapterIdentity;
        this.supportRoot = supportRoot;
    }

    private const string Checking = "Checking installation and running applications";
    private const string Installing = "Installing compiler files and Toolset integration";
    private const string Removing = "Removing installer-owned files";
    private const string Verifying = "Verifying installation";

    internal async Task<ServicingResult> ExecuteAsync(ServicingRequest request, IProgress<string> progress, CancellationToken token)
    {
        // The VS Code files take part in the product's payload exactly when the installed product
        // recorded them.
        var includeCode = request.Previous?.IncludeVisualStudioCode ?? false;
        // Set right after Burn's execute returns; from then on an exception means the machine
        // already changed, so the catch reports Recovery instead of saying no changes were kept.
        var committed = false;
        try
        {
            switch (request.Mode)
            {
                case ServicingMode.Uninstall:
                    progress.Report(Checking);
                    // Cancellation is checked here only before removal starts; after that the
                    // token is only passed to Burn.
                    token.ThrowIfCancellationRequested();
                    progress.Report(Removing);
                    // Verify returns early for Uninstall after checking the registration is gone,
                    // so the false flag has no effect on verification.
                    await burn.ExecuteAsync(request, false, token);
                    committed = true;
                    progress.Report(Verifying);
                    verifyProduct(request, false);
                    return Succeeded();
                case ServicingMode.Update:
                    return await UpdateAsync(request, includeCode, progress, token);
                case ServicingMode.ChangeInstallation:
                    return await ChangeAsync(request, includeCode, progress, token);
                default:
                    progress.Report(Checking);
                    await burn.ValidateCandidateAsync(request, token);
                    progress.Report(Installing);
                    await burn.ExecuteAsync(request, includeCode, token);
                    committed = true;
                    // Preparation failure comes back as a result rather than an exception; because
                    // the commit already happened it becomes Recovery, with technical details
                    // appended after a newline only when there are any.
                    var prepared = await new SetupOrchestration(compiler, isOriginalUser)
                        .AfterMachineCommitAsync(true, request.GameRoot, supportRoot, progress, token);
                    if (!prepared.Success)
                        return Recovery(prepared.Message + (prepared.TechnicalDetails.Length == 0 ? "" : "\n" + prepared.TechnicalDetails));
                    progress.Report(Verifying);
                    verifyProduct(request, includeCode);
                    return Succeeded();
            }
        }
        catch (Exception exception)
        {
            return committed ? Recovery(exception.ToString()) : Stopped(exception);
        }
    }

    /// <summary>
    /// The new release is verified (SDK activated and checked, product verified) at Burn's
    /// boundary before the prior release is retired; a failure there lets Burn restore the prior
    /// release, and the SDK selection is put back as it was. An activation whose outcome is
    /// uncertain cannot be put back and needs recovery.
    /// </summary>
    private async Task<ServicingResult> UpdateAsync(ServicingRequest request, bool includeCode, IProgress<string> progress, CancellationToken token)
    {
        progress.Report(Checking);
        await burn.ValidateCandidateAsync(request, token);
        await burn.CaptureUpgradeAsync(request, token);
        // Captured before any change so that a failed update can put the previous SDK selection
        // back.
        var previous = await sdk.CaptureAsync(request.GameRoot, token);
        // Stays null until activation returns inside Burn's callback; the catch uses null to skip
        // SDK restoration when nothing was activated.
        ActiveSdkSelection? activated = null;
        progress.Report(Installing);
        try
        {
            await burn.ExecuteUpgradeAsync(request, includeCode, async () =>
            {
                progress.Report(SetupOrchestration.PreparingStage);
                // Inside Burn's boundary, activation and verification ignore the caller's token
                // and run to completion; an exception thrown from this callback makes
                // ExecuteUpgradeAsync fail.
                activated = await sdk.PrepareAndActivateAsync(request.GameRoot, CancellationToken.None);
                await sdk.VerifyAsync(request.GameRoot, CancellationToken.None);
                progress.Report(Verifying);
                verifyProduct(request, includeCode);
            }, token);
            return Succeeded();
        }
        catch (UpgradeCleanupRequiredException cleanup) { return Recovery(cleanup.Message + "\n" + cleanup); }
        catch (SdkActivationUncertainException uncertain) { return Recovery(uncertain.ToString()); }
        catch (Exception failure)
        {
            try
            {
                // The prior release is checked only when Burn reports it attempted the
                // restoration; if that check or the SDK restore throws, both exceptions go into
                // the Recovery details.
                if (burn.UpgradeRestorationAttempted) burn.VerifyUpgradeRestored();
                if (activated is not null) await upgradeSdk.RestoreUpgradeAsync(previous, activated, CancellationToken.None);
            }
            catch (Exception restore) { return Recovery(failure + "\n" + restore); }
            return Stopped(failure);
        }
    }

    /// <summary>
    /// The new game root's SDK is activated first, then the Change host moves the integration;
    /// after verification the host finalizes. A failure after activation restores the integration
    /// and the SDK selection, and finalizes the restore.
    /// </summary>
    private async Task<ServicingResult> ChangeAsync(ServicingRequest request, bool includeCode, IProgress<string> progress, CancellationToken token)
    {
        var prior = request.Previous ?? throw new InvalidOperationException("Change requires an installed product.");
        progress.Report(Checking);
        await burn.ValidateCandidateAsync(request, token);
        // The plugin identity is read at the prior game root before anything is changed, and
        // handed to Burn for the Change host.
        burn.PrepareChange(request, adapterIdentity(prior.GameRoot));
        var previous = await sdk.CaptureAsync(prior.GameRoot, token);
        progress.Report(SetupOrchestration.PreparingStage);
        ActiveSdkSelection activated;
        // Activation uses the caller's token; an uncertain outcome cannot be undone and needs
        // recovery, while any other failure reaches ExecuteAsync's catch with committed still
        // false and ends as Cancelled or Failed.
        try { activated = await sdk.PrepareAndActivateAsync(request.GameRoot, token); }
        catch (SdkActivationUncertainException uncertain) { return Recovery(uncertain.ToString()); }
        var hostStarted = false;
        try
        {
            progress.Report(Installing);
            // Set before the host runs, so a failure partway through the host's own run still
            // triggers the integration restore.
            hostStarted = true;
            await burn.ExecuteAsync(request, includeCode, token);
            progress.Report(Verifying);
            await sdk.VerifyAsync(request.GameRoot, token);
            verifyProduct(request, includeCode);
        }
        catch (Exception failure)
        {
            try
            {
                if (hostStarted)
                {
                    // Copies of the request differ only in Recovery: first the replaced plugin is
                    // put back, then the journal is finalized as restored; the SDK selection is
                    // restored in both branches because activation already succeeded.
                    await burn.ExecuteAsync(request with { Recovery = AdapterRecoveryOperation.RestoreForeign }, includeCode, CancellationToken.None);
                    await burn.ExecuteAsync(request with { Recovery = AdapterRecoveryOperation.FinalizeRestored }, includeCode, CancellationToken.None);
                }
                await sdk.RestoreAsync(previous, activated, CancellationToken.None);
            }
            catch (Exception restore) { return Recovery(failure + "\n" + restore); }
            return Stopped(failure);
        }
        // Finalizing runs only after verification passed; a failure here leaves a verified change
        // whose journal remains, so it is reported as Recovery.
        try { await burn.ExecuteAsync(request with { Recovery = AdapterRecoveryOperation.FinalizeSuccess }, includeCode, CancellationToken.None); }
        catch (Exception finalize) { return Recovery(finalize.ToString()); }
        return Succeeded();
    }

    private static ServicingResult Succeeded() => new(ServicingOutcome.Succeeded, "Setup completed successfully.", "");

    /// <summary>
    /// An OperationCanceledException, including one from a token-aware step, becomes Cancelled;
    /// anything else becomes Failed; both keep the full exception text as details.
    /// </summary>
    private static ServicingResult Stopped(Exception exception) => exception is OperationCanceledException
        ? new(ServicingOutcome.Cancelled, "Setup was cancelled. No changes were kept.", exception.ToString())
        : new(ServicingOutcome.Failed, "Setup could not complete. No changes were kept; review the details and try again.", exception.ToString());

    private static ServicingResult Recovery(string details) => new(ServicingOutcome.RecoveryRequired,
        "Setup could not complete after changing this computer. Keep the Setup log and rerun Setup to repair the installation.", details);
}
