/*
 * Turns a ServicingMode, plus a few flags, into the strings, page numbers, stage lists and
 * component rows that a setup wizard shows, and opens the installed README once a run ends. Every
 * member is a pure function of its arguments except OpenGuide, which checks the file system and
 * calls back into the caller. Pages are plain ints shared with the caller. Named negative
 * constants mark the checking and update-introduction pages, and EntryPage and
 * PreviousInstalledPage return -1 when no specific page applies. StageLabel rewrites the labels
 * that Stages produces for Repair, so both must keep exactly the same wording.
 */
namespace IxneTo;

/// <summary>
/// One row of a component summary: Icon holds a name such as "CompilerIcon", Heading names the
/// part, and Detail holds its path or status text.
/// </summary>
public sealed record CompletionComponent(string Icon, string Heading, string Detail);

internal static class ServicingPresentation
{
    /// <summary>
    /// These are negative so they never collide with the numbered pages 0, 2 and 3 used below.
    /// </summary>
    internal const int CheckingPage = -2;
    internal const int UpdateIntroductionPage = -3;

    internal static string UpdateVersions(Version installed, Version candidate) =>
        $"Installed version: {installed}\nNew version: {candidate}";

    /// <summary>
    /// Update always goes back to its introduction page. From page 3 (Ready), ChangeInstallation
    /// goes back to page 2, the game page, and everything else yields -1. For example, page 3 with
    /// ChangeComponents gives -1, because that mode reaches Ready straight from maintenance.
    /// </summary>
    internal static int PreviousInstalledPage(int page, ServicingMode mode) =>
        mode == ServicingMode.Update
            ? UpdateIntroductionPage
            : page == 3 && mode == ServicingMode.ChangeInstallation
                ? 2
                : -1;

    /// <summary>
    /// Checks run in order: an uninitialized run reports CheckingPage even when installed is true.
    /// Otherwise a missing install gives page 0, Update gives its introduction, Uninstall gives
    /// page 3 (Ready), and the remaining modes give -1.
    /// </summary>
    internal static int EntryPage(bool initialized, bool installed, ServicingMode mode) =>
        !initialized ? CheckingPage : !installed ? 0 : mode == ServicingMode.Update ? UpdateIntroductionPage : mode == ServicingMode.Uninstall ? 3 : -1;

    /// <summary>
    /// Any value outside the six named modes throws, as in Heading.
    /// </summary>
    internal static string ReadyBody(ServicingMode mode) => mode switch { ServicingMode.Install => "Setup is ready to install the Legends NWN2:EE Script Compiler with the following configuration. Click Install to begin.", ServicingMode.Update => "Setup is ready to update your Legends NWN2:EE Script Compiler installation. Your installation folder, selected NWN2 installation and installed components will be preserved. Click Update to begin.", ServicingMode.Repair => "Setup is ready to repair your Legends NWN2:EE Script Compiler installation and verify its integration. Your projects and generated SDK data will be preserved. Click Repair to begin.", ServicingMode.ChangeInstallation => "Setup is ready to change the NWN2 installation used by your compiler. The new selection will be prepared before integration moves. Click Change to begin.", ServicingMode.ChangeComponents => "Setup is ready to change the installed components of your Legends NWN2:EE Script Compiler installation. Your projects and generated SDK data will be preserved. Click Change to begin.", ServicingMode.Uninstall => "Setup is ready to remove the Legends NWN2:EE Script Compiler and its Toolset integration. Your projects and generated SDK data will be preserved. Click Uninstall to begin.", _ => throw new ArgumentOutOfRangeException(nameof(mode))};

    internal static string Heading(ServicingMode mode) => mode switch { ServicingMode.Install => "Installing Legends NWN2:EE Script Compiler", ServicingMode.Repair => "Repairing your compiler installation", ServicingMode.ChangeInstallation => "Changing your NWN2 installation", ServicingMode.Update => "Updating your compiler installation", ServicingMode.ChangeComponents => "Changing your installed components", ServicingMode.Uninstall => "Removing Legends NWN2:EE Script Compiler", _ => throw new ArgumentOutOfRangeException(nameof(mode))};

    /// <summary>
    /// Only Update and Repair get their own text; Install, both Change modes and Uninstall share
    /// the generic install wording.
    /// </summary>
    internal static string ProgressBody(ServicingMode mode) =>
        mode == ServicingMode.Update
            ? "Please wait while Setup updates your existing compiler installation and verifies its integration and Script SDK."
            : mode == ServicingMode.Repair
                ? "Please wait while Setup repairs your compiler files and integration and verifies the Script SDK."
                : "Please wait while setup installs and configures the selected components.";

    /// <summary>
    /// Only Repair rewrites the four stage names; any other mode or stage passes through unchanged.
    /// The keys must match the Stages text exactly, case included, or the Repair label is silently
    /// skipped.
    /// </summary>
    internal static string StageLabel(ServicingMode mode, string stage) => mode == ServicingMode.Repair ? stage switch
    {
        "Checking installation and running applications" => "Checking repair requirements and running applications",
        "Installing compiler files and Toolset integration" => "Restoring compiler files and Toolset integration",
        "Preparing Neverwinter Nights 2 Script SDK" => "Verifying and repairing Neverwinter Nights 2 Script SDK",
        "Verifying installation" => "Verifying repaired files and integration",
        _ => stage
    } : stage;

    internal static string CompletionTitle(ServicingMode mode) => mode == ServicingMode.Repair ? "Repair Complete" : mode == ServicingMode.ChangeInstallation ? "NWN2 Installation Changed" : mode == ServicingMode.Uninstall ? "Uninstall Complete" : mode == ServicingMode.Update ? "Update Complete" : "Setup Complete";

    /// <summary>
    /// result is used only for ChangeComponents and any unnamed mode; the five named modes ignore
    /// it.
    /// </summary>
    internal static string CompletionMessage(ServicingMode mode, string result) => mode == ServicingMode.Repair ? "The Legends NWN2:EE Script Compiler has been repaired successfully." : mode == ServicingMode.ChangeInstallation ? "Legends NWN2:EE Script Compiler is now configured to use the selected NWN2:EE installation." : mode == ServicingMode.Install ? "The Legends NWN2:EE Script Compiler has been installed successfully." : mode == ServicingMode.Update ? "The Legends NWN2:EE Script Compiler has been updated successfully. Your installation folder, NWN2 selection and installed components have been preserved." : mode == ServicingMode.Uninstall ? "The Legends NWN2:EE Script Compiler has been uninstalled successfully." : result;
    /// <summary>
    /// Install and ChangeComponents show the caller's result with " Click Finish to exit."
    /// appended, and Repair gets its fixed sentence with the same suffix. ChangeInstallation's text
    /// has no Finish prompt.
    /// </summary>
    internal static string CompletionStatus(ServicingMode mode, string result) => mode == ServicingMode.Uninstall ? "Your generated SDK data and user projects have been preserved. Click Finish to exit." : mode == ServicingMode.Update ? "Update completed successfully. Click Finish to exit." : mode == ServicingMode.ChangeInstallation ? "The active NWN2 installation was changed successfully." : (mode == ServicingMode.Repair ? "Repair completed successfully." : result) + " Click Finish to exit.";
    internal static string ComponentsHeading(ServicingMode mode) => mode == ServicingMode.Repair ? "Repaired Components" : mode == ServicingMode.ChangeInstallation ? "Updated Configuration" : mode == ServicingMode.Uninstall ? "Removed Components" : mode == ServicingMode.Update ? "Updated Components" : "Configured Components";
    /// <summary>
    /// Install, Update and ChangeComponents offer the guide; OpenGuide checks this before touching
    /// the disk.
    /// </summary>
    internal static bool OffersGuide(ServicingMode mode) => mode switch { ServicingMode.Repair or ServicingMode.ChangeInstallation or ServicingMode.Uninstall => false, _ => true };
    /// <summary>
    /// ChangeInstallation prepares the SDK before installing integration, Uninstall has three
    /// stages, and every other mode uses the install order.
    /// </summary>
    internal static string[] Stages(ServicingMode mode) => mode == ServicingMode.ChangeInstallation ? ["Checking installation and running applications", "Preparing Neverwinter Nights 2 Script SDK", "Installing compiler files and Toolset integration", "Verifying installation"] : mode == ServicingMode.Uninstall ? ["Checking installation and running applications", "Removing installer-owned files", "Verifying installation"] : ["Checking installation and running applications", "Installing compiler files and Toolset integration", "Preparing Neverwinter Nights 2 Script SDK", "Verifying installation"];

    /// <summary>
    /// The stages of one run: the extension's removal first when a managed extension is dropped
    /// (always shown for ChangeComponents, for Update only when VS Code is available), or when an
    /// uninstall removes it; then the mode's stages; then the extension's installation when it is
    /// selected in a mode that services it.
    /// </summary>
    internal static string[] Stages(ServicingMode mode, bool includeCode, bool removeManagedExtension, bool extensionAvailable)
    {
        // For example, Update with removeManagedExtension true, includeCode false and
        // extensionAvailable false adds no removal stage, while ChangeComponents with the same
        // flags adds one.
        var removing = mode == ServicingMode.Uninstall ? includeCode
            : removeManagedExtension && !includeCode && (mode == ServicingMode.ChangeComponents || extensionAvailable);
        // ChangeInstallation and Uninstall never install the extension, even with includeCode set.
        var installing = includeCode && mode is not (ServicingMode.ChangeInstallation or ServicingMode.Uninstall);
        // For example, ChangeComponents with includeCode true gives no removal, the four default
        // stages, and then the extension install: five stages in all.
        return [.. removing ? ["Removing Visual Studio Code Extension"] : Array.Empty<string>(), .. Stages(mode),
            .. installing ? ["Installing Visual Studio Code Extension"] : Array.Empty<string>()];
    }

    /// <summary>The ready page's rows, with the Visual Studio Code row on the same terms as Components.</summary>
    internal static IReadOnlyList<CompletionComponent> ReadyComponents(ServicingMode mode, bool includeCode) =>
        ReadyComponentSummary.Create(includeCode && mode != ServicingMode.ChangeInstallation);

    /// <summary>
    /// Update lists what is already installed; every other mode describes what will be configured.
    /// </summary>
    internal static string ReadyComponentsHeading(ServicingMode mode) =>
        mode == ServicingMode.Update ? "Installed Components" : "Components to be Configured";

    /// <summary>The maintenance page's choice; with none checked it is Repair.</summary>
    internal static ServicingMode MaintenanceMode(bool changeInstallation, bool changeComponents, bool uninstall) =>
        changeInstallation ? ServicingMode.ChangeInstallation : changeComponents ? ServicingMode.ChangeComponents
        : uninstall ? ServicingMode.Uninstall : ServicingMode.Repair;

    /// <summary>Changing the installation goes to the game page; every other choice goes straight to Ready.</summary>
    internal static int MaintenanceNextPage(ServicingMode mode) => mode == ServicingMode.ChangeInstallation ? 2 : 3;

    /// <summary>
    /// Uninstall lists removals and ChangeInstallation only the game and Toolset rows. Update gives
    /// four fixed rows, and Install, Repair and ChangeComponents share the default list with Repair
    /// wording. product fills the folder row and game the installation row, and code adds a Visual
    /// Studio Code row in every mode except ChangeInstallation.
    /// </summary>
    internal static IReadOnlyList<CompletionComponent> Components(string product, string game, bool code, ServicingMode mode = ServicingMode.Install)
    {
        if (mode == ServicingMode.Uninstall)
        {
            var removed = new List<CompletionComponent> { new("CompilerIcon", "Standalone Compiler", "Removed from " + product), new("ToolsetIcon", "NWN2 Toolset Integration", "Removed from " + game) };
            if (code) removed.Add(new("CodeIcon", "Visual Studio Code Integration", "Compiler support files removed. Your project configuration has been preserved."));
            return removed;
        }
        // This mode ignores code, matching ReadyComponents, which drops the Visual Studio Code row
        // for ChangeInstallation.
        if (mode == ServicingMode.ChangeInstallation) return [new("ToolsetIcon", "NWN2:EE Installation", game), new("ToolsetIcon", "NWN2 Toolset Integration", "Configured successfully.")];
        if (mode == ServicingMode.Update) { var updated = new List<CompletionComponent> { new("FolderIcon", "Install Folder", product), new("ToolsetIcon", "NWN2:EE Installation", game), new("CompilerIcon", "Standalone Compiler", "Updated and verified."), new("ToolsetIcon", "NWN2 Toolset Integration", "Updated and verified for the existing NWN2 installation.") }; if (code) updated.Add(new("CodeIcon", "Visual Studio Code Integration", "Updated and verified.")); return updated; }
        // ChangeComponents also lands here and gets the Install wording.
        var repair = mode == ServicingMode.Repair;
        var components = new List<CompletionComponent>
        {
            new("FolderIcon", repair ? "Product Folder" : "Install Folder", product),
            new("ToolsetIcon", "NWN2:EE Installation", game),
            new("CompilerIcon", "Standalone Compiler", repair ? "Repaired and verified." : "Installed and configured."),
            new("ToolsetIcon", "NWN2 Toolset Integration", repair ? "Restored and verified." : "Configured successfully.")
        };
        if (code) components.Add(new("CodeIcon", "Visual Studio Code Integration", repair ? "Repaired and verified." : "Configured successfully."));
        return components;
    }

    /// <summary>
    /// Does nothing unless the guide was requested, the run succeeded and the mode offers it. A
    /// missing README.md throws FileNotFoundException carrying the path instead of calling open.
    /// </summary>
    internal static void OpenGuide(bool requested, bool installedSuccessfully, string product, Action<string> open, ServicingMode mode = ServicingMode.Install)
    {
        if (!requested || !installedSuccessfully || !OffersGuide(mode)) return;
        // GetFullPath resolves a relative product folder against the current directory, so open
        // always receives an absolute path.
        var guide = Path.Combine(Path.GetFullPath(product), "README.md");
        if (!File.Exists(guide))
            throw new FileNotFoundException("The installed Getting Started Guide could not be found.", guide);
        open(guide);
    }
}
