/*
 * Services an installed product through the ISetupEnvironment interface, combining the
 * bootstrapper engine, installation discovery and a VS Code extension tracked by a receipt.
 * InitializeAsync must run first: it detects the machine state, picks the default mode, looks for
 * VS Code and preselects the extension, then either validates the update target or runs discovery.
 * The validation and selection methods branch on Mode. Update accepts only the installed game
 * root, while other modes go to discovery. ExecuteAsync runs the transaction into a fresh log,
 * removing the extension before the transaction when it is deselected, restoring it on failure and
 * installing it after success. Failures become InitializationError or a Failed result instead of
 * escaping, except cancellation during initialization.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using WixToolset.BootstrapperApplicationApi;

namespace IxneTo;

internal sealed class ServicingEnvironment : ISetupEnvironment
{
    private readonly CompilerSetupClient compiler;
    private readonly ShellBootstrapper burn;
    private readonly bool uninstall;
    private readonly SetupEnvironment discovery;
    /// <summary>
    /// Set by update validation, both during initialization and again before executing; null makes
    /// update selection and game-folder validation reject every path.
    /// </summary>
    private DetectedInstallation updateSelection;
    private readonly ExtensionServicing extension;
    /// <summary>
    /// VS Code found during initialization; stays null when uninstalling or when detection finds
    /// nothing, which makes ExtensionAvailable false.
    /// </summary>
    private CodeInstallation code;

    public ServicingEnvironment(
        CompilerSetupClient compiler,
        ShellBootstrapper burn, bool uninstall)
    {
        this.compiler = compiler;
        this.burn = burn;
        this.uninstall = uninstall;
        this.discovery = new(compiler, null, true);
        this.extension = new ExtensionServicing(
            new ExtensionCli(),
            ExtensionServicing.ReceiptPath,
            ExtensionServicing.RequireUserContext);
    }
    internal InstalledProduct Installed { get; private set; }
    internal ServicingMode Mode { get; set; }
    internal string InitializationError { get; private set; }
    internal bool InitializationComplete { get; private set; }
    internal string LogPath => this.burn.LogFile?.Path;
    internal ServicingResult Result { get; private set; }

    public bool IsPreview => false;
    /// <summary>
    /// True when VS Code was detected or a receipt records an extension already managed by Setup.
    /// </summary>
    internal bool CanSelectExtension => this.code != null || this.extension.Read() != null;
    internal bool HasManagedExtension => this.extension.Read() != null;
    internal bool ExtensionAvailable => this.code != null;
    /// <summary>
    /// Changing components preselects the extension whenever it can be selected, and uninstall
    /// preselects it only when a managed desktop session exists; other modes keep the current
    /// selection.
    /// </summary>
    internal void SelectMaintenanceMode(ServicingMode mode)
    {
        this.Mode = mode;
        if (mode == ServicingMode.ChangeComponents)
            this.IncludeVisualStudioCode = this.CanSelectExtension;
        if (mode == ServicingMode.Uninstall)
            this.IncludeVisualStudioCode = UninstallUserSession.ManagedDesktop() != null;
    }
    public bool IncludeVisualStudioCode { get; internal set; }
    public bool FailNextRun { get; set; }
    public int InstallationCount => this.discovery.InstallationCount;
    public IReadOnlyList<DetectedInstallation> Installations => this.discovery.Installations;
    public string DiscoveryError => this.discovery.DiscoveryError;
    /// <summary>
    /// Only the change-installation mode gives a previous game root to compare against; every other
    /// mode yields null.
    /// </summary>
    public string ChangeFromGameRoot =>
        this.Mode == ServicingMode.ChangeInstallation ? this.Installed?.GameRoot : null;

    public async Task InitializeAsync(CancellationToken cancellation)
    {
        try
        {
            // Detection runs before the product state is read and the mode is chosen from it.
            await this.burn.DetectAsync();
            this.Installed = ProductState.Read();
            this.Mode = this.uninstall
                ? ServicingMode.Uninstall
                : ServicingPlan.DefaultMode(
                    ProductState.CandidateVersion,
                    this.Installed);
            // An uninstall with nothing installed fails here, and the message ends up in
            // InitializationError.
            if (this.uninstall && this.Installed == null)
                throw new InvalidOperationException("This product is not installed.");
            // Uninstall skips VS Code detection and discovery; extension removal depends only on
            // whether a managed desktop session exists.
            if (this.uninstall)
            {
                this.IncludeVisualStudioCode =
                    UninstallUserSession.ManagedDesktop() != null;
                return;
            }
            var receipt = this.extension.Read();
            this.code = VisualStudioCodeDetection.Find(receipt?.CodeExecutable);
            // The short-circuit means the presence check runs only when both a receipt and VS Code
            // exist.
            bool migratable = receipt != null && this.code != null
                && await this.extension.PresentAsync(this.code, cancellation);
            // Repair keeps the extension exactly when a receipt exists; other modes take the
            // default from detection, migratability and mode.
            this.IncludeVisualStudioCode = this.Mode == ServicingMode.Repair
                ? receipt != null
                : ExtensionServicing.DefaultSelected(
                    this.code != null,
                    migratable,
                    this.Mode);
            // Update validates the installed configuration instead of discovering installations.
            if (this.Mode == ServicingMode.Update)
            {
                this.updateSelection = await UpdateConfiguration.ValidateAsync(
                    this.compiler, this.Installed, cancellation);
            }
            else if (!this.uninstall)
            {
                await this.discovery.InitializeAsync(cancellation);
            }
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception exception) { this.InitializationError = exception.Message; }
        finally { this.InitializationComplete = true; }
    }
    public Task<DetectedInstallation> SelectAsync(
        string path, CancellationToken cancellation)
    {
        // In update mode only the installed game root is selectable. Any other path, or a failed
        // update validation, yields null without calling discovery.
        if (this.Mode == ServicingMode.Update)
            return Task.FromResult(
                this.updateSelection != null &&
                ProductState.SamePath(path, this.Installed.GameRoot)
                    ? this.updateSelection
                    : null);
        return this.discovery.SelectAsync(path, cancellation);
    }
    public string ValidateGameFolder(string value)
    {
        // Uninstall needs no game folder, so any value passes.
        if (this.Mode == ServicingMode.Uninstall)
            return null;
        if (this.Mode == ServicingMode.Update)
        {
            return this.updateSelection != null &&
                ProductState.SamePath(value, this.Installed.GameRoot)
                ? null
                : UpdateConfiguration.InvalidMessage;
        }
        // The change-specific check runs first, and discovery validates only when it reports no
        // error (null).
        string validation = ChangeSelectionValidation.Validate(
            this.ChangeFromGameRoot,
            value);
        return validation ?? this.discovery.ValidateGameFolder(value);
    }
    public string ValidateInstallFolder(string value)
    {
        // Any initialization failure blocks the install folder step with the same message.
        if (this.InitializationError != null)
            return this.InitializationError;
        // With a product installed, only its existing folder is accepted; a fresh install defers
        // entirely to discovery.
        return this.Installed == null ||
            ProductState.SamePath(value, this.Installed.ProductPath)
                ? this.discovery.ValidateInstallFolder(value)
                : "The installed product folder cannot be changed.";
    }
    internal async Task<ServicingResult> ExecuteAsync(
        string product, string game, IProgress<string> progress,
        CancellationToken cancellation,
        AdapterDisposition replacement = null)
    {
        try
        {
            // The request is built before any log exists, so a planning exception lands in the
            // outer catch as a Failed result.
            var request = ServicingPlan.Create(
                ProductState.CandidateVersion, this.Installed, this.Mode,
                product, game, replacement);
            // The update target is validated again right before executing, so the run uses the
            // current result rather than the one from initialization.
            if (this.Mode == ServicingMode.Update)
            {
                this.updateSelection = await UpdateConfiguration.ValidateAsync(
                    this.compiler, this.Installed, cancellation);
            }
            // Cancellation is checked before the previous log is replaced.
            cancellation.ThrowIfCancellationRequested();
            // Each execution closes any earlier log and writes to a new one under the common
            // application data folder.
            this.burn.LogFile?.Dispose();
            this.burn.LogFile = new SetupLog(Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "Legends", "NWN2 Script Compiler", "Logs"));
            this.burn.LogFile.Write($"Operation: {this.Mode}; product: {product}; game: {game}");
            if (replacement != null)
            {
                this.burn.LogFile.Write(
                    $"Explicit adapter replacement: {replacement.Target}; " +
                    $"before SHA256: {replacement.Hash}; " +
                    $"recovery journal: Legends-Adapter-{replacement.RecoveryId}");
            }
            // Every progress message from here on is written to the log and to the UI.
            var loggedProgress = new LogProgress(progress, this.burn.LogFile);
            // Uninstall recomputes the extension choice from the managed desktop session, ignoring
            // the earlier selection, and returns without reaching the extension steps below.
            if (this.Mode == ServicingMode.Uninstall)
            {
                var managed = UninstallUserSession.ManagedDesktop();
                this.IncludeVisualStudioCode = managed != null;
                if (this.IncludeVisualStudioCode)
                    loggedProgress.Report("Removing Visual Studio Code Extension");
                // The user session, when started, is disposed once the coordinator finishes.
                using var user = managed == null
                    ? null
                    : await UninstallUserSession.StartAsync(
                        managed, this.burn.LogFile.Write);
                // The coordinator gets a command runner only when a user session exists, plus a
                // factory that runs the servicing transaction.
                this.Result = await UninstallCoordinator.RunAsync(
                    user == null
                        ? null
                        : (program, arguments) => user.CommandAsync(
                            program, arguments),
                    () => new ServicingTransaction(
                        new BurnMachine(this.burn, keepDownloads: true),
                        this.compiler).ExecuteAsync(
                            request, loggedProgress, cancellation),
                    cancellation);
                this.burn.LogFile.Write(
                    this.Result.Outcome + ": " + this.Result.Message + "\n" +
                    this.Result.Details);
                return this.Result;
            }
            // Changing the installation leaves the extension alone entirely.
            bool serviceExtension =
                this.Mode != ServicingMode.ChangeInstallation;
            // A user context is required whenever the extension may be installed or removed.
            if (serviceExtension &&
                (this.IncludeVisualStudioCode || this.extension.Read() != null))
            {
                ExtensionServicing.RequireUserContext();
            }
            var priorReceipt = this.extension.Read();
            // Removal happens when a receipt exists and the extension is either deselected or the
            // mode is uninstall.
            bool removingExtension = serviceExtension && priorReceipt != null &&
                (this.Mode == ServicingMode.Uninstall ||
                    !this.IncludeVisualStudioCode);
            if (removingExtension)
            {
                // The progress message appears only in some modes, but removal runs either way.
                if (this.Mode == ServicingMode.ChangeComponents ||
                    (this.Mode == ServicingMode.Update &&
                        this.ExtensionAvailable))
                    loggedProgress.Report("Removing Visual Studio Code Extension");
                await this.extension.RemoveAsync(
                    this.code, cancellation);
            }
            this.Result = await new ServicingTransaction(
                new BurnMachine(this.burn, keepDownloads: true),
                this.compiler).ExecuteAsync(
                    request, loggedProgress, cancellation);
            // If the transaction did not succeed after the extension was removed, the prior
            // extension is reinstalled from the product folder and checked against the receipt's
            // SHA256.
            if (this.Result.Outcome != ServicingOutcome.Succeeded &&
                removingExtension)
            {
                try
                {
                    // CancellationToken.None lets the restore run even after the run was
                    // cancelled.
                    await this.extension.InstallAsync(this.code,
                        Path.Combine(product,
                            "vscode/legends-nwn2-compiler.vsix"),
                        priorReceipt.Sha256, CancellationToken.None);
                }
                catch (Exception exception)
                {
                    // A failed restore escalates to RecoveryRequired, keeping the transaction
                    // details and appending the restore exception.
                    this.Result = new ServicingResult(ServicingOutcome.RecoveryRequired,
                        "Setup did not complete; the removed VS Code extension " +
                        "also needs repair. Keep the Setup log and rerun Setup. " +
                        "Saved workspace state is preserved.",
                        this.Result.Details + "\n" + exception);
                }
            }
            // After a successful transaction the selected extension is installed, checked against
            // the hash expected in the product payload.
            if (this.Result.Outcome == ServicingOutcome.Succeeded &&
                serviceExtension && this.Mode != ServicingMode.Uninstall &&
                this.IncludeVisualStudioCode)
            {
                try
                {
                    if (this.code == null)
                        throw new IOException("Supported VS Code is unavailable.");
                    loggedProgress.Report("Installing Visual Studio Code Extension");
                    await this.extension.InstallAsync(this.code,
                        Path.Combine(product, "vscode/legends-nwn2-compiler.vsix"),
                        ProductState.ExpectedPayload()
                            ["product/vscode/legends-nwn2-compiler.vsix"],
                        CancellationToken.None);
                }
                catch (Exception exception)
                {
                    // An extension failure downgrades an otherwise successful run to
                    // RecoveryRequired and keeps only the extension exception as details.
                    this.Result = new ServicingResult(ServicingOutcome.RecoveryRequired,
                        "Compiler installation completed, but the VS Code extension " +
                        "needs repair. Rerun Setup and choose Change components. " +
                        "Saved workspace state is preserved.", exception.ToString());
                }
            }
            this.burn.LogFile.Write(this.Result.Outcome + ": " + this.Result.Message + "\n" + this.Result.Details);
            return this.Result;
        }
        catch (Exception exception)
        {
            // Every exception, cancellation included, becomes Failed. Only the
            // update-configuration message is shown as is; anything else gets a generic message,
            // with the full exception kept in the details.
            return this.Result = new ServicingResult(ServicingOutcome.Failed,
                this.Mode == ServicingMode.Update &&
                exception.Message == UpdateConfiguration.InvalidMessage
                    ? exception.Message
                    : "Setup could not start. Review the details and try again.",
                exception.ToString());
        }
    }

    /// <summary>
    /// Writes each message to the log before passing it to the UI.
    /// </summary>
    private sealed class LogProgress(IProgress<string> ui, SetupLog log) : IProgress<string>
    {
        public void Report(string value)
        {
            log.Write(value);
            ui.Report(value);
        }
    }
}
