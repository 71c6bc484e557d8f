/*
 * Drives ServicingTransaction end to end against FakeBurn and FakeSdk, checking outcome, call
 * order and reported stages for each mode. Run builds a request for the installed 1.1.3 product,
 * or with no installed product for Install. It wires in the fakes and a verify callback that
 * records the mode and throws whatever VerifyFault returns. Fakes belong to each test instance, so
 * calls pile up across the several runs inside one test, and later asserts look at the tail of
 * Calls.
 */
namespace IxneTo.Tests;

public class ServicingTransactionTests
{
    private static readonly InstalledProduct Installed = new(new Version(1, 1, 3), "/opt/legends", "/games/old", new string('C', 64), "{P}");
    private readonly FakeBurn burn = new();
    private readonly FakeSdk sdk = new();
    private readonly ListProgress progress = new();
    private readonly List<string> verified = [];
    /// <summary>
    /// Returns an exception for the verify callback to throw; null lets verification pass.
    /// </summary>
    internal Func<ServicingRequest, Exception?> VerifyFault = _ => null;

    private Task<ServicingResult> Run(ServicingMode mode, string game = "/games/old", CancellationToken token = default)
    {
        var request = new ServicingRequest(mode, "/opt/legends", game, mode == ServicingMode.Install ? null : Installed);
        // One FakeSdk fills all three SDK roles. The identity function prefixes the root so tests
        // can see which root was passed; for example, /games/old gives identity:/games/old.
        var transaction = new ServicingTransaction(new BurnMachine(burn, keepDownloads: true), sdk, sdk, sdk, () => true,
            (r, code) => { verified.Add(r.Mode.ToString()); if (VerifyFault(r) is { } fault) throw fault; },
            root => "identity:" + root, "/support");
        return transaction.ExecuteAsync(request, progress, token);
    }

    [Fact]
    public async Task MachineModesInstallThenPrepareTheSdkThenVerify()
    {
        var result = await Run(ServicingMode.Install);
        Assert.Equal(ServicingOutcome.Succeeded, result.Outcome);
        Assert.Equal(["validate-candidate", "execute:Install:None"], burn.Calls);
        // Install validates and prepares the SDK, with no capture or activation.
        Assert.Equal(["validate", "prepare"], sdk.Calls);
        Assert.Equal(ServicingPresentation.Stages(ServicingMode.Install), progress.Reported);
        Assert.Equal(["Install"], verified);
    }

    [Fact]
    public async Task MachineModesFailBeforeCommitAndNeedRecoveryAfterIt()
    {
        // A Burn failure gives Failed, and no SDK call is made.
        burn.ExecuteFault = _ => new IOException("Installer transaction failed");
        Assert.Equal(ServicingOutcome.Failed, (await Run(ServicingMode.Install)).Outcome);
        Assert.Empty(sdk.Calls);

        burn.ExecuteFault = _ => null;
        using var cancelled = new CancellationTokenSource();
        cancelled.Cancel();
        // An already cancelled token gives Cancelled rather than Failed.
        Assert.Equal(ServicingOutcome.Cancelled, (await Run(ServicingMode.Repair, token: cancelled.Token)).Outcome);

        // A failed SDK prepare after Burn succeeds gives RecoveryRequired, with the fake's
        // "prepare failed" message in the details.
        sdk.Faults.Add("prepare");
        var result = await Run(ServicingMode.Install);
        Assert.Equal(ServicingOutcome.RecoveryRequired, result.Outcome);
        Assert.Contains("prepare failed", result.Details);
    }

    [Fact]
    public async Task UninstallRemovesThenVerifiesAbsence()
    {
        var result = await Run(ServicingMode.Uninstall);
        Assert.Equal(ServicingOutcome.Succeeded, result.Outcome);
        // Uninstall makes a single Burn execute and no candidate validation.
        Assert.Equal(["execute:Uninstall:None"], burn.Calls);
        Assert.Equal(ServicingPresentation.Stages(ServicingMode.Uninstall), progress.Reported);

        // When verification still finds the product, the outcome is RecoveryRequired, not Failed.
        VerifyFault = _ => new InvalidDataException("still registered");
        Assert.Equal(ServicingOutcome.RecoveryRequired, (await Run(ServicingMode.Uninstall)).Outcome);
    }

    [Fact]
    public async Task UpdateVerifiesAtTheBoundaryAndRestoresTheSdkWhenBurnRestores()
    {
        var result = await Run(ServicingMode.Update);
        Assert.Equal(ServicingOutcome.Succeeded, result.Outcome);
        // An update captures the current SDK selection, activates the new one and verifies it,
        // while Burn captures and runs the upgrade.
        Assert.Equal(["validate-candidate", "capture-upgrade", "execute-upgrade"], burn.Calls);
        Assert.Equal(["capture", "activate", "verify"], sdk.Calls);
        Assert.Equal(ServicingPresentation.Stages(ServicingMode.Update), progress.Reported);

        burn.Calls.Clear(); sdk.Calls.Clear();
        // A failure after the verify callback makes the fake attempt restoration. The last calls
        // are then Burn's restore check and the SDK's restore-upgrade.
        burn.FailUpgradeAfterVerify = true;
        Assert.Equal(ServicingOutcome.Failed, (await Run(ServicingMode.Update)).Outcome);
        Assert.Equal("verify-restored", burn.Calls[^1]);
        Assert.Equal("restore-upgrade", sdk.Calls[^1]);

        // FailUpgradeAfterVerify stays set, so this run fails the same way, and the failed SDK
        // restore turns it into RecoveryRequired.
        sdk.Faults.Add("restore-upgrade");
        Assert.Equal(ServicingOutcome.RecoveryRequired, (await Run(ServicingMode.Update)).Outcome);

        sdk.Faults.Clear();
        // An uncertain activation also gives RecoveryRequired.
        sdk.Faults.Add("activate");
        Assert.Equal(ServicingOutcome.RecoveryRequired, (await Run(ServicingMode.Update)).Outcome);
    }

    [Fact]
    public async Task ChangeActivatesTheNewSdkMovesTheIntegrationAndFinalizes()
    {
        var result = await Run(ServicingMode.ChangeInstallation, "/games/new");
        Assert.Equal(ServicingOutcome.Succeeded, result.Outcome);
        // Burn first records the old game root's identity, then executes the change and finalizes
        // it with FinalizeSuccess.
        Assert.Equal(["validate-candidate", "prepare-change:identity:/games/old",
            "execute:ChangeInstallation:None", "execute:ChangeInstallation:FinalizeSuccess"], burn.Calls);
        Assert.Equal(["capture", "activate", "verify"], sdk.Calls);
        Assert.Equal(ServicingPresentation.Stages(ServicingMode.ChangeInstallation), progress.Reported);
    }

    [Fact]
    public async Task AFailedChangeIsRestoredOrNeedsRecovery()
    {
        sdk.Faults.Add("verify");
        Assert.Equal(ServicingOutcome.Failed, (await Run(ServicingMode.ChangeInstallation, "/games/new")).Outcome);
        // A failed SDK verify makes Burn restore the foreign adapter and finalize that restore,
        // and the SDK is restored too. Calls[^2..] takes the last two entries because earlier runs
        // are not cleared.
        Assert.Equal(["execute:ChangeInstallation:RestoreForeign", "execute:ChangeInstallation:FinalizeRestored"], burn.Calls[^2..]);
        Assert.Equal("restore", sdk.Calls[^1]);

        sdk.Faults.Add("restore");
        // When the SDK cannot be restored, the change gives RecoveryRequired.
        Assert.Equal(ServicingOutcome.RecoveryRequired, (await Run(ServicingMode.ChangeInstallation, "/games/new")).Outcome);

        sdk.Faults.Clear();
        sdk.Faults.Add("activate");
        Assert.Equal(ServicingOutcome.RecoveryRequired, (await Run(ServicingMode.ChangeInstallation, "/games/new")).Outcome);

        sdk.Faults.Clear();
        // With SDK faults cleared, Burn fails only the FinalizeSuccess step, after every earlier
        // step has succeeded.
        burn.ExecuteFault = r => r.Recovery == AdapterRecoveryOperation.FinalizeSuccess ? new IOException("finalize") : null;
        Assert.Equal(ServicingOutcome.RecoveryRequired, (await Run(ServicingMode.ChangeInstallation, "/games/new")).Outcome);
    }
}
