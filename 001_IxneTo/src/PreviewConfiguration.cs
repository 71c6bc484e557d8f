/*
 * Defines the setup environment contract and a live implementation that asks an
 * ICompilerSetupClient to discover or validate game installations and keeps the chosen one.
 * InitializeAsync fills Installations and preselects the first entry, and SelectAsync replaces the
 * selection with a browsed path. ValidateGameFolder then accepts a value only when it equals the
 * current selection. The listed failure types become user-facing messages, with the exception text
 * kept in TechnicalDetails; ChangeSelectionValidation separately refuses a change to the same game
 * root.
 */
namespace IxneTo;

public interface ISetupEnvironment
{
    bool IsPreview { get; }
    bool IncludeVisualStudioCode { get; }
    bool FailNextRun { get; set; }
    int InstallationCount { get; }
    IReadOnlyList<DetectedInstallation> Installations { get; }
    string? DiscoveryError { get; }
    Task InitializeAsync(CancellationToken cancellation);
    Task<DetectedInstallation?> SelectAsync(string path, CancellationToken cancellation);
    string? ValidateGameFolder(string value);
    string? ValidateInstallFolder(string value);
    /// <summary>
    /// Default interface member: it returns null unless an implementation supplies its own;
    /// SetupEnvironment does not.
    /// </summary>
    string? ChangeFromGameRoot => null;
}

public static class ChangeSelectionValidation
{
    public const string SameRootMessage = "Select a different NWN2 installation to change to.";

    /// <summary>
    /// Returns SameRootMessage only when both roots are fully qualified and resolve to the same
    /// path, ignoring case and trailing separators. For example, C:\Games\NWN2\ and c:\games\nwn2
    /// match. Blank, relative or malformed paths yield null, so they never block the change.
    /// </summary>
    public static string? Validate(string? activeRoot, string candidateRoot)
    {
        if (string.IsNullOrWhiteSpace(activeRoot) || string.IsNullOrWhiteSpace(candidateRoot)) return null;
        try
        {
            return !Path.IsPathFullyQualified(activeRoot) || !Path.IsPathFullyQualified(candidateRoot) ? null :
                string.Equals(Path.GetFullPath(activeRoot).TrimEnd('\\', '/'), Path.GetFullPath(candidateRoot).TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase) ? SameRootMessage : null;
        }
        catch (Exception exception) when (exception is ArgumentException or IOException or NotSupportedException) { return null; }
    }
}

public sealed class SetupEnvironment(ICompilerSetupClient compiler, Func<bool>? detectVisualStudioCode = null, bool visualStudioCodeSelected = true) : ISetupEnvironment
{
    private readonly ICompilerSetupClient compiler = compiler;
    private readonly Func<bool>? visualStudioCodeDetector = detectVisualStudioCode;
    private readonly bool visualStudioCodeSelected = visualStudioCodeSelected;
    private string? selectionError;
    public bool IsPreview => false;
    public bool IncludeVisualStudioCode { get; private set; }
    public bool FailNextRun { get; set; }
    public int InstallationCount => Installations.Count;
    public IReadOnlyList<DetectedInstallation> Installations { get; private set; } = [];
    public string? DiscoveryError { get; private set; }
    public string? TechnicalDetails { get; private set; } = "";
    public DetectedInstallation? Selected { get; private set; }
    /// <summary>
    /// Built once per environment from the same compiler client and the value
    /// SetupOrchestration.CaptureOriginalUser returns at construction.
    /// </summary>
    public SetupOrchestration Orchestration { get; } = new(compiler, SetupOrchestration.CaptureOriginalUser());

    public async Task InitializeAsync(CancellationToken cancellation)
    {
        Selected = null;
        DiscoveryError = null;
        // With no injected detector, VisualStudioCodeDetection.IsAvailable is used; when
        // visualStudioCodeSelected is false, && skips detection entirely.
        IncludeVisualStudioCode = visualStudioCodeSelected && (visualStudioCodeDetector ?? VisualStudioCodeDetection.IsAvailable)();
        try
        {
            var candidates = await compiler.DiscoverAsync(cancellation);
            // Roots are compared case-insensitively, and two candidates sharing a root fail the
            // whole discovery instead of listing duplicates.
            if (candidates.Select(c => c.Root).Distinct(StringComparer.OrdinalIgnoreCase).Count() != candidates.Count) throw new InvalidDataException("Compiler returned duplicate candidates.");
            Installations = candidates.Select(c => c.Display).ToArray();
            // Preselecting the first candidate lets ValidateGameFolder accept its path without a
            // Browse.
            if (Installations.Count > 0) Selected = Installations[0];
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception exception) when (exception is InvalidDataException or IOException or System.Text.Json.JsonException or KeyNotFoundException or InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            // Selected stays null from the reset above, so the game folder check accepts nothing
            // until a folder is browsed.
            Installations = [];
            DiscoveryError = "Setup could not search for installations. Click Browse to select your game folder.";
            TechnicalDetails = exception.Message;
        }
    }
    public async Task<DetectedInstallation?> SelectAsync(string path, CancellationToken cancellation)
    {
        // Clearing Selected first means a blank or failed path leaves no earlier selection valid.
        Selected = null;
        selectionError = null;
        if (string.IsNullOrWhiteSpace(path)) return null;
        // The second cancellation check drops a result that arrives after cancellation, so
        // Selected is set only while the run is still wanted.
        try { var selected = (await compiler.ValidateAsync(path, cancellation)).Display; cancellation.ThrowIfCancellationRequested(); return Selected = selected; }
        catch (OperationCanceledException) { throw; }
        catch (Exception exception) when (exception is InvalidDataException or IOException or System.Text.Json.JsonException or KeyNotFoundException or InvalidOperationException or System.ComponentModel.Win32Exception) { selectionError = "The selected folder does not appear to be a valid Neverwinter Nights 2: EE installation."; TechnicalDetails = exception.Message; return null; }
    }
    /// <summary>
    /// This is an exact, case-sensitive match against the selected path; otherwise it returns the
    /// last selection error, or a generic prompt when none occurred.
    /// </summary>
    public string? ValidateGameFolder(string value) => Selected is not null && value == Selected.Path ? null : selectionError ?? "Please select a Neverwinter Nights 2: EE installation.";
    public string? ValidateInstallFolder(string value) => FolderValidation.Validate(value);
}
