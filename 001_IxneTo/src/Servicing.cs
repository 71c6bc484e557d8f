namespace IxneTo;

public enum ServicingMode { Install, Update, Repair, ChangeInstallation, ChangeComponents, Uninstall, RecoverCancelled }

public enum ServicingOutcome { Succeeded, Failed, Cancelled, RecoveryRequired }

/// <summary>
/// The Change host's operations: the forward change (None), putting back what the change replaced
/// (RestoreForeign), and removing the recovery journal after a verified change or restore.
/// </summary>
public enum AdapterRecoveryOperation { None, RestoreForeign, FinalizeSuccess, FinalizeRestored }

public sealed record DetectedInstallation(string Name, string Path);

public interface ICompilerSetupClient
{
    Task<IReadOnlyList<CompilerInstallation>> DiscoverAsync(CancellationToken cancellation);
    Task<CompilerInstallation> ValidateAsync(string root, CancellationToken cancellation);
    Task PrepareAsync(string root, string supportRoot, CancellationToken cancellation);
}

public interface IServicingSdk
{
    Task<ActiveSdkSelection?> CaptureAsync(string validatedRoot, CancellationToken cancellation);
    Task<ActiveSdkSelection> PrepareAndActivateAsync(string root, CancellationToken cancellation);
    Task VerifyAsync(string root, CancellationToken cancellation);
    Task RestoreAsync(ActiveSdkSelection? previous, ActiveSdkSelection expected, CancellationToken cancellation);
}

public interface IUpgradeSdkRestoration
{
    Task RestoreUpgradeAsync(ActiveSdkSelection? previous, ActiveSdkSelection expected, CancellationToken cancellation);
}

/// <summary>What the servicing transaction asks of Burn; ShellBootstrapper implements it.</summary>
public interface IBurnOperations
{
    Task DetectAsync();
    Task ValidateCandidateAsync(ServicingRequest request, CancellationToken token);
    Task CaptureUpgradeAsync(ServicingRequest request, CancellationToken token);
    Task ExecuteUpgradeAsync(ServicingRequest request, bool includeCode, Func<Task> verify, CancellationToken token);
    void VerifyUpgradeRestored();
    Task ExecuteAsync(ServicingRequest request, bool includeCode, CancellationToken token);
    void PrepareChange(ServicingRequest request, string previousIdentity);
    bool UpgradeRestorationAttempted { get; }
}

/// <summary>
/// The transaction's view of Burn. Nothing in Setup reads keepDownloads: it is kept as given.
/// </summary>
internal sealed class BurnMachine(IBurnOperations operations, bool keepDownloads)
{
    internal IBurnOperations Operations { get; } = operations;
    internal bool KeepDownloads { get; } = keepDownloads;
}

internal static class ServicingPlan
{
    /// <summary>
    /// Nothing installed: Install; an older version: Update; the same version: the maintenance
    /// page, which starts at Repair; a newer version is refused.
    /// </summary>
    internal static ServicingMode DefaultMode(Version candidate, InstalledProduct? installed) =>
        installed is null ? ServicingMode.Install
        : installed.Version < candidate ? ServicingMode.Update
        : installed.Version == candidate ? ServicingMode.Repair
        : throw new InvalidOperationException($"A newer version ({installed.Version}) is already installed.");

    /// <summary>
    /// Checks that the mode fits what is installed and that the folders are the installed ones
    /// wherever the mode keeps them. Only ChangeInstallation moves the game folder, and only it
    /// carries an adapter replacement.
    /// </summary>
    internal static ServicingRequest Create(Version candidate, InstalledProduct? installed, ServicingMode mode,
        string product, string game, AdapterDisposition? replacement)
    {
        if (mode == ServicingMode.Install)
        {
            if (installed is not null) throw new InvalidOperationException("The product is already installed.");
            if (FolderValidation.Validate(product) is { } folderError) throw new InvalidOperationException(folderError);
            if (string.IsNullOrWhiteSpace(game) || !Path.IsPathFullyQualified(game))
                throw new InvalidOperationException("A Neverwinter Nights 2: EE installation is required.");
        }
        else
        {
            if (installed is null) throw new InvalidOperationException("This product is not installed.");
            if (DefaultMode(candidate, installed) != (mode == ServicingMode.Update ? ServicingMode.Update : ServicingMode.Repair))
                throw new InvalidOperationException($"{mode} does not apply to the installed version {installed.Version}.");
            if (!ProductState.SamePath(product, installed.ProductPath))
                throw new InvalidOperationException("The installed product folder cannot be changed.");
            var moved = !ProductState.SamePath(game, installed.GameRoot);
            if (mode == ServicingMode.ChangeInstallation != moved)
                throw new InvalidOperationException(moved
                    ? "Only Change NWN2 installation can select another game folder."
                    : ChangeSelectionValidation.SameRootMessage);
        }
        if (replacement is not null && mode != ServicingMode.ChangeInstallation)
            throw new InvalidOperationException("Only a change of NWN2 installation replaces an existing plugin.");
        return new ServicingRequest(mode, product, game, installed, replacement);
    }
}

internal static class UpdateConfiguration
{
    internal const string InvalidMessage = "Setup cannot update because the currently configured NWN2 " +
        "installation could not be validated. Use the installed version's maintenance Change NWN2 " +
        "installation option to correct the configuration, then retry this update.";

    /// <summary>The installed game root must still validate, as itself.</summary>
    internal static async Task<DetectedInstallation> ValidateAsync(ICompilerSetupClient compiler,
        InstalledProduct? installed, CancellationToken cancellation)
    {
        try
        {
            var validated = await compiler.ValidateAsync(installed!.GameRoot, cancellation);
            if (!ProductState.SamePath(validated.Root, installed.GameRoot)) throw new InvalidDataException(validated.Root);
            return validated.Display;
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception exception) { throw new InvalidOperationException(InvalidMessage, exception); }
    }
}
