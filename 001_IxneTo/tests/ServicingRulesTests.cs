/*
 * Checks the rules that decide which servicing mode applies and which inputs are accepted. These
 * cover the default mode from installed versus candidate version, the folder rules
 * ServicingPlan.Create enforces per mode, and update validation through the SDK. They also cover
 * the candidate MSI identity check, install folder validation, and adapter dispositions that hold
 * only while the plugin file is unchanged. Same is an installation at the candidate version, and
 * with-copies derive older or newer ones.
 */
namespace IxneTo.Tests;

public class ServicingRulesTests
{
    private static readonly Version Candidate = ProductState.CandidateVersion;
    /// <summary>
    /// Installed at exactly the candidate version, so DefaultMode treats it as a repair.
    /// </summary>
    private static readonly InstalledProduct Same = new(Candidate, "/opt/legends", "/games/nwn2", "", "{P}");

    [Fact]
    public void DefaultModeFollowsTheInstalledVersion()
    {
        Assert.Equal(ServicingMode.Install, ServicingPlan.DefaultMode(Candidate, null));
        // Version 1.0.1 is expected to be below the candidate and so selects Update. Version 9.0
        // is above it, and that downgrade throws.
        Assert.Equal(ServicingMode.Update, ServicingPlan.DefaultMode(Candidate, Same with { Version = new Version(1, 0, 1) }));
        Assert.Equal(ServicingMode.Repair, ServicingPlan.DefaultMode(Candidate, Same));
        Assert.Throws<InvalidOperationException>(() => ServicingPlan.DefaultMode(Candidate, Same with { Version = new Version(9, 0) }));
    }

    [Fact]
    public void RequestsKeepTheInstalledFoldersExceptForAChange()
    {
        var install = ServicingPlan.Create(Candidate, null, ServicingMode.Install, "/opt/new", "/games/nwn2", null);
        Assert.Null(install.Previous);
        // Install refuses an existing installation and a relative product folder.
        Assert.Throws<InvalidOperationException>(() => ServicingPlan.Create(Candidate, Same, ServicingMode.Install, "/opt/new", "/games/nwn2", null));
        Assert.Throws<InvalidOperationException>(() => ServicingPlan.Create(Candidate, null, ServicingMode.Install, "relative", "/games/nwn2", null));

        // Trailing separators and letter case are ignored when folders are compared, so this still
        // counts as the installed location.
        var repair = ServicingPlan.Create(Candidate, Same, ServicingMode.Repair, "/opt/legends/", "/GAMES/nwn2", null);
        Assert.Same(Same, repair.Previous);
        Assert.Throws<InvalidOperationException>(() => ServicingPlan.Create(Candidate, null, ServicingMode.Repair, "/opt/legends", "/games/nwn2", null));
        Assert.Throws<InvalidOperationException>(() => ServicingPlan.Create(Candidate, Same, ServicingMode.Repair, "/opt/other", "/games/nwn2", null));
        Assert.Throws<InvalidOperationException>(() => ServicingPlan.Create(Candidate, Same, ServicingMode.Repair, "/opt/legends", "/games/other", null));
        // Update needs an older installed version; Same is current, so it throws.
        Assert.Throws<InvalidOperationException>(() => ServicingPlan.Create(Candidate, Same, ServicingMode.Update, "/opt/legends", "/games/nwn2", null));

        Assert.Equal(ServicingMode.ChangeInstallation,
            ServicingPlan.Create(Candidate, Same, ServicingMode.ChangeInstallation, "/opt/legends", "/games/other", null).Mode);
        // A change must move to a different game root. Reusing the installed one fails with
        // SameRootMessage.
        Assert.Equal(ChangeSelectionValidation.SameRootMessage, Assert.Throws<InvalidOperationException>(() =>
            ServicingPlan.Create(Candidate, Same, ServicingMode.ChangeInstallation, "/opt/legends", "/games/nwn2", null)).Message);
    }

    [Fact]
    public void AnUpdateValidatesOnlyTheConfiguredInstallation()
    {
        var sdk = new FakeSdk();
        // GetAwaiter().GetResult() rethrows the original exception rather than AggregateException,
        // which Assert.Throws needs for its exact type match.
        var selected = UpdateConfiguration.ValidateAsync(sdk, Same, default).GetAwaiter().GetResult();
        // Only the configured game root is validated, and the result is expected as a custom
        // installation at that root.
        Assert.Equal(new DetectedInstallation("Custom installation", "/games/nwn2"), selected);
        sdk.Faults.Add("validate");
        // A validation failure is reported with the fixed InvalidMessage.
        Assert.Equal(UpdateConfiguration.InvalidMessage, Assert.Throws<InvalidOperationException>(
            () => UpdateConfiguration.ValidateAsync(sdk, Same, default).GetAwaiter().GetResult()).Message);
    }

    [Fact]
    public void TheCandidateMsiMustMatchTheInstalledRelease()
    {
        var candidate = CandidateMsiIdentity.Load();
        var packageCode = Guid.NewGuid().ToString("B");
        // With nothing installed, a null package code passes. At the same version the product code
        // must equal the candidate's, and an older version must have a different one.
        candidate.Validate(null, null);
        candidate.Validate(Same with { ProductCode = Legends.ProductVersion.MsiProductCode }, packageCode);
        candidate.Validate(Same with { Version = new Version(1, 0, 1), ProductCode = "{OLD}" }, packageCode);
        Assert.Throws<InvalidDataException>(() => candidate.Validate(Same with { ProductCode = "{OTHER}" }, packageCode));
        Assert.Throws<InvalidDataException>(() => candidate.Validate(
            Same with { Version = new Version(1, 0, 1), ProductCode = Legends.ProductVersion.MsiProductCode }, packageCode));
        // An empty package code fails even when version and product code match.
        Assert.Throws<InvalidDataException>(() => candidate.Validate(Same with { ProductCode = Legends.ProductVersion.MsiProductCode }, ""));
    }

    [Fact]
    public void InstallFoldersMustBeFullyQualifiedFoldersBelowARoot()
    {
        // Validate returns null for an acceptable folder and a message otherwise. Blank, relative,
        // root, an invalid character and an existing file are all refused here.
        Assert.Null(FolderValidation.Validate("/opt/legends"));
        Assert.NotNull(FolderValidation.Validate(" "));
        Assert.NotNull(FolderValidation.Validate("relative/folder"));
        Assert.NotNull(FolderValidation.Validate("/"));
        Assert.NotNull(FolderValidation.Validate("/opt/le?gends"));
        // A real temporary file shows that an existing file path is refused; it is deleted
        // afterwards.
        var file = Path.GetTempFileName();
        Assert.NotNull(FolderValidation.Validate(file));
        File.Delete(file);
    }

    [Fact]
    public void AnAdapterDispositionHoldsOnlyWhileThePluginIsUnchanged()
    {
        var game = Directory.CreateTempSubdirectory().FullName;
        // Capturing with no plugin present throws FileNotFoundException.
        Assert.Throws<FileNotFoundException>(() => AdapterDisposition.Capture(game));
        Directory.CreateDirectory(Path.GetDirectoryName(ProductState.Adapter(game))!);
        File.WriteAllText(ProductState.Adapter(game), "foreign plugin");
        var disposition = AdapterDisposition.Capture(game);
        Assert.Equal(ProductState.Hash(ProductState.Adapter(game)), disposition.Hash);
        // RecoveryId is an upper-case GUID in braces, 38 characters in all.
        Assert.Matches("^{[0-9A-F-]{36}}$", disposition.RecoveryId);
        var request = new ServicingRequest(ServicingMode.ChangeInstallation, "/opt/legends", game, Same, disposition);
        disposition.Validate(request);
        // A disposition captured for one game root fails validation for a request on another.
        Assert.Throws<InvalidDataException>(() => disposition.Validate(request with { GameRoot = "/games/other" }));
        // Rewriting the plugin changes its hash, so the same request now fails.
        File.WriteAllText(ProductState.Adapter(game), "changed plugin");
        Assert.Throws<InvalidDataException>(() => disposition.Validate(request));
    }
}
