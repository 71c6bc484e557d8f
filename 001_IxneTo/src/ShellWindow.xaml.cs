/*
 * Runs a page-based setup wizard. The integer page chooses which panel is visible, ShowPage
 * redraws titles, footers and buttons for that page, and ValidatePage decides whether Next is
 * enabled. Two run paths share the progress and finish pages. The preview path advances simulated
 * steps on a timer. The production path awaits ServicingEnvironment.ExecuteAsync and turns the
 * stage names it reports into step rows. One overlay modal, tracked by modalState, handles
 * failure, cancellation and plugin-replacement prompts and disables the rest of the window while
 * open. Game-folder choices are validated asynchronously; the selecting flag and selectionFinished
 * let NextPage wait for that result, and updatingSelection stops programmatic edits from
 * re-triggering change handlers.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Markup;
using System.Windows.Threading;
using Microsoft.Win32;

namespace IxneTo;

public partial class ShellWindow : Window
{
    /// <summary>
    /// Each tick moves the preview run one step, so a nine-step run reaches the finish page after
    /// nine ticks, about 45 seconds.
    /// </summary>
    readonly DispatcherTimer progressTimer = new() { Interval = TimeSpan.FromSeconds(5) };
    /// <summary>
    /// Labels of the current preview run, rebuilt by StartPreviewInstall. stepTimes runs parallel
    /// to it index for index and holds an empty string until that step is reached.
    /// </summary>
    readonly List<string> previewSteps = [];
    readonly List<string> stepTimes = [];
    /// <summary>
    /// Rows of the production progress list. StepEntry is a record, so rows are replaced with
    /// `with` copies rather than changed in place.
    /// </summary>
    readonly List<StepEntry> servicingSteps = [];
    /// <summary>
    /// Index into previewSteps of the step in progress. It equals previewSteps.Count only at the
    /// moment the run completes.
    /// </summary>
    int stepIndex;
    /// <summary>
    /// Option snapshots taken at run start, so changing options later does not alter a run already
    /// in progress.
    /// </summary>
    bool runIncludesCode;
    bool failThisRun;
    /// <summary>
    /// Set just before a deliberate Close so the Closing handler lets the window close even on the
    /// progress page.
    /// </summary>
    bool allowClose;
    ModalState modalState = ModalState.None;
    /// <summary>
    /// The element focused before the modal opened; HideModal gives focus back to it.
    /// </summary>
    IInputElement? focusBeforeModal;
    CancellationTokenSource? servicingCancellation;
    bool servicingRunning;
    /// <summary>
    /// Adapter state captured before the replacement prompt opens. The primary modal action takes
    /// it and clears it; Go Back discards it.
    /// </summary>
    AdapterDisposition? pendingReplacement;
    readonly ISetupEnvironment environment;
    /// <summary>
    /// Cancelled when the window closes. Every validation source is linked to it, and NextPage
    /// checks it to abandon a pending wait.
    /// </summary>
    readonly CancellationTokenSource lifetime = new();
    /// <summary>
    /// Source for the newest game-folder validation. Starting a new one cancels the old one, and
    /// only the source still stored here may clear the selecting flags.
    /// </summary>
    CancellationTokenSource? validation;
    /// <summary>
    /// True while a game-folder validation is in flight. ValidatePage keeps Next disabled during
    /// that time unless sameNewDetectedGame holds.
    /// </summary>
    bool selecting;
    bool selectingDetectedGame;
    int page;
    bool ready;
    /// <summary>
    /// Guard that makes the selection and text-changed handlers return early while the code itself
    /// writes GameFolder or DetectedGames.
    /// </summary>
    bool updatingSelection;
    /// <summary>
    /// Completed when the current validation finishes. NextPage awaits it, and a newer validation
    /// installs a fresh one.
    /// </summary>
    TaskCompletionSource<bool>? selectionFinished;
    /// <summary>
    /// Stops a second Next click from starting another wait while one is already pending.
    /// </summary>
    bool waitingToAdvance;
    /// <summary>
    /// Incremented by Back. A NextPage wait compares its captured value with this to learn that the
    /// user has navigated away.
    /// </summary>
    int navigationVersion;

    public ShellWindow(ISetupEnvironment environment)
    {
        this.environment = environment;
        // The entry page is chosen before InitializeComponent, while ready is still false.
        // Handlers raised while the controls are built therefore return early from ValidatePage
        // and game-selection validation.
        page = ServicingPresentation.EntryPage(environment.IsPreview, false, ServicingMode.Install);
        InitializeComponent();
        // Each bundled font must resolve to a glyph typeface loaded from a pack URI. Otherwise
        // construction throws, instead of WPF quietly falling back to a system font.
        foreach (string key in new[] { "HeadingFont", "BodyFont" })
        {
            if (!new Typeface((FontFamily)Resources[key], FontStyles.Normal, FontWeights.Normal, FontStretches.Normal)
                .TryGetGlyphTypeface(out var glyph) || !glyph.FontUri.IsAbsoluteUri || glyph.FontUri.Scheme != "pack")
                throw new InvalidOperationException("Bundled font did not resolve: " + key);
        }
        var area = SystemParameters.WorkArea;
        // Scales the 1152×768 design to fit the work area, never larger than its design size. For
        // example, a 1024×728 work area gives min(0.889, 0.948) = 0.889, so the window becomes
        // about 1024×683.
        double scale = Math.Min(1.0, Math.Min(area.Width / 1152, area.Height / 768));
        Width = 1152 * scale;
        Height = 768 * scale;
        // Centres the window inside the work area. Adding area.Left and area.Top accounts for a
        // taskbar docked on the left or top.
        Left = area.Left + (area.Width - Width) / 2;
        Top = area.Top + (area.Height - Height) / 2;
        InstallFolder.Text = System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Legends", "NWN2 Script Compiler");
        // Set only after the default folder is filled in, so the ValidatePage calls that follow do
        // real work.
        ready = true;
        RefreshPreviewScenario();
        ShowPage();
        InitializePreviewProgress();
        // Closing the window cancels discovery and any pending game-folder validation.
        Closed += (_, _) =>
        {
            lifetime.Cancel();
            validation?.Cancel();
        };
        // Discovery runs only outside preview. A preview environment shows its installations
        // straight away.
        if (!environment.IsPreview)
        {
            Loaded += async (_, _) =>
            {
                // The game page is disabled while installations are still being discovered.
                GamePage.IsEnabled = false;
                DetectionStatus.Text = "Searching for Neverwinter Nights 2: EE installations...";
                try
                {
                    await environment.InitializeAsync(lifetime.Token);
                    // Redraws the detected list with the discovery results, then chooses the entry
                    // page for the installed state.
                    RefreshPreviewScenario();
                    InitializeServicingPresentation();
                }
                catch (OperationCanceledException)
                {
                    // The setup window has intentionally been closed before discovery completed.
                }
                finally
                {
                    // Runs whether discovery completed or was cancelled by closing the window.
                    GamePage.IsEnabled = true;
                }
            };
        }
    }

    /// <summary>
    /// Row in the summary lists. ChangePage is the page a Change link jumps to; -1 hides the link.
    /// </summary>
    public sealed record SummaryEntry(ImageSource Icon, string Heading, string Detail, int ChangePage = -1)
    {
        public Visibility ChangeVisibility => ChangePage >= 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// One row of the progress list: a status mark, the time the step started, its label and its
    /// colour.
    /// </summary>
    public sealed record StepEntry(string Mark, string Time, string Text, Brush Color);

    /// <summary>
    /// Scenario options can change only before the progress page and while no modal is open.
    /// </summary>
    public bool CanChangePreviewScenario => page < 4 && modalState == ModalState.None;

    /// <summary>
    /// The Closing handler covers the progress page in both modes. A close request there turns into
    /// the cancellation prompt unless allowClose has been set.
    /// </summary>
    void InitializePreviewProgress()
    {
        progressTimer.Tick += (_, _) => AdvancePreviewProgress();
        Closing += (_, e) =>
        {
            if (page != 4 || allowClose)
                return;
            e.Cancel = true;
            RequestPreviewCancellation();
        };
        Closed += (_, _) => progressTimer.Stop();
    }

    /// <summary>
    /// Ignored during a run or while a modal is open.
    /// </summary>
    public void RefreshPreviewOptions()
    {
        if (!CanChangePreviewScenario)
            return;
        RefreshSummaries();
        ValidatePage();
    }

    SummaryEntry Entry(string icon, string heading, string detail, int change = -1) =>
        new((ImageSource)Resources[icon], heading, detail, change);

    void RefreshSummaries()
    {
        // The folder Change link appears only when nothing is installed. The game Change link is
        // hidden for Repair, ChangeComponents and Update.
        ReadyPaths.ItemsSource = new[]
        {
            Entry("FolderIcon", "Install Folder", InstallFolder.Text,
                Production?.Installed == null ? 1 : -1),
            Entry("ToolsetIcon", "NWN2:EE Installation", GameFolder.Text,
                Production?.Mode is ServicingMode.Repair or ServicingMode.ChangeComponents
                    or ServicingMode.Update ? -1 : 2)
        };
        // Without a ServicingEnvironment the component list is built as for a plain Install.
        ReadyComponents.ItemsSource = ServicingPresentation.ReadyComponents(
            Production?.Mode ?? ServicingMode.Install,
            environment.IncludeVisualStudioCode)
                .Select(component => Entry(component.Icon, component.Heading, component.Detail)).ToArray();
    }

    /// <summary>
    /// Applies the same rules that decide whether a Change link is shown: only from the ready page,
    /// only to page 1 or 2, never in Update mode, and page 1 only when nothing is installed.
    /// </summary>
    void ChangeSummaryPage(object sender, RoutedEventArgs e)
    {
        if (page == 3 && sender is Button { Tag: int summaryPage }
            && summaryPage is 1 or 2 && Production?.Mode != ServicingMode.Update
            && (summaryPage != 1 || Production?.Installed == null))
        {
            page = summaryPage;
            ShowPage();
        }
    }

    void StartPreviewInstall()
    {
        // Production runs go through StartServicing, so this path is for preview only.
        if (!environment.IsPreview)
            // Production servicing uses ExecuteAsync. The preview choices
            // (scenario, failure simulation, cancellation, and timed steps) must not
            // become an alternate installer path.
            return;
        // Checks both folders again and returns without a message if either is invalid.
        if (environment.ValidateInstallFolder(InstallFolder.Text) != null
            || environment.ValidateGameFolder(GameFolder.Text) != null)
            return;
        // Closes the Failed modal when this is called as its Retry action.
        HideModal();
        runIncludesCode = environment.IncludeVisualStudioCode;
        failThisRun = environment.FailNextRun;
        // The failure flag is consumed, so only one run fails and a Retry then completes.
        environment.FailNextRun = false;
        previewSteps.Clear();
        previewSteps.AddRange([
            "Initializing setup...",
            "Validating installation folder...",
            "Detecting Neverwinter Nights 2: EE installation...",
            "Creating directories...",
            "Copying compiler files...",
            "Extracting NWScript compiler binaries...",
            "Configuring NWN2 Toolset integration..."
        ]);
        // The run has nine steps, or ten when the Visual Studio Code step is included.
        if (runIncludesCode) previewSteps.Add("Configuring Visual Studio Code integration...");
        previewSteps.AddRange(["Creating shortcuts...", "Finalizing setup..."]);
        stepTimes.Clear();
        // Every step starts with an empty time, and the first step is stamped when the run begins.
        stepTimes.AddRange(Enumerable.Repeat("", previewSteps.Count));
        stepIndex = 0;
        stepTimes[0] = DateTime.Now.ToString("HH:mm:ss");
        page = 4;
        ShowPage();
        RenderProgress();
        progressTimer.Start();
    }

    void AdvancePreviewProgress()
    {
        // Does nothing while a modal is open or after leaving the progress page, so a tick
        // arriving after Stop changes nothing.
        if (page != 4 || modalState != ModalState.None)
            return;
        // Index 4 is the "Copying compiler files..." step, which matches the failure detail text.
        if (failThisRun && stepIndex == 4)
        {
            progressTimer.Stop();
            ShowModal(ModalState.Failed, "Setup could not be completed.",
                "The Legends NWN2:EE Script Compiler could not be installed. Review the details below and try again.",
                "The compiler files could not be copied.", "Retry", "Close");
            return;
        }
        stepIndex++;
        // When the index moves past the last step, the run completes and the finish page is filled
        // in.
        if (stepIndex == previewSteps.Count)
        {
            progressTimer.Stop();
            List<SummaryEntry> rows =
            [
                Entry("FolderIcon", "Install Folder", InstallFolder.Text),
                Entry("ToolsetIcon", "NWN2:EE Installation", GameFolder.Text),
                Entry("CompilerIcon", "Standalone Compiler", "Installed and configured."),
                Entry("ToolsetIcon", "NWN2 Toolset Integration", "Configured successfully.")
            ];
            if (runIncludesCode)
                rows.Add(Entry("CodeIcon", "Visual Studio Code Integration", "Configured successfully."));
            FinishedComponents.ItemsSource = rows;
            page = 5;
            ShowPage();
            // Focus goes to Finish so that Enter ends setup.
            NextButton.Focus();
        }
        else
        {
            stepTimes[stepIndex] = DateTime.Now.ToString("HH:mm:ss");
            RenderProgress();
        }
    }

    void RenderProgress()
    {
        CurrentAction.Text = previewSteps[stepIndex];
        // Percent is completed steps over total steps; for example, step 3 of 9 shows 33%. It
        // never shows 100% here, because reaching Count switches to the finish page.
        InstallProgress.Value = stepIndex * 100.0 / previewSteps.Count;
        ProgressPercent.Text = $"{InstallProgress.Value:0}%";
        // Steps before the current one show a green check, the current one a blue circle, and
        // later ones a grey ellipsis.
        ProgressSteps.ItemsSource = previewSteps.Select((text, i) => new StepEntry(
            i < stepIndex ? "✓" : i == stepIndex ? "○" : "…",
            stepTimes[i], text,
            i < stepIndex ? Brushes.LightGreen : i == stepIndex ? Brushes.DeepSkyBlue : Brushes.LightGray)).ToArray();
    }

    /// <summary>
    /// The timer stays stopped while the prompt is open. Continue restarts it in preview only.
    /// </summary>
    void RequestPreviewCancellation()
    {
        if (modalState != ModalState.None) return;
        progressTimer.Stop();
        ShowModal(ModalState.ConfirmCancel, "Setup is still in progress.",
            "Are you sure you want to cancel?", "", "Cancel setup", "Continue setup");
    }

    void ShowModal(ModalState state, string title, string message, string detail, string primary, string? secondary)
    {
        // Saved so HideModal can give focus back to where it was.
        focusBeforeModal = Keyboard.FocusedElement;
        modalState = state;
        ModalTitle.Text = title;
        ModalMessage.Text = message;
        ModalDetail.Text = detail;
        // WPF can keep a disclosed Expander mounted after visibility changes.
        // Clear it deterministically for every modal so a prior failure diagnostic
        // cannot remain visible behind cancellation or confirmation prompts.
        ModalDetail.Visibility = detail.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
        ModalDetailsExpander.Visibility = ModalDetail.Visibility;
        ModalDetailsExpander.IsExpanded = false;
        // The log link appears only when a log path exists and no run is in progress.
        OpenSetupLog.Visibility = Production?.LogPath != null && !servicingRunning ? Visibility.Visible : Visibility.Collapsed;
        ModalPrimary.Content = primary;
        ModalSecondary.Content = secondary;
        // The replacement prompt uses wider buttons for its longer labels.
        ModalPrimary.Width = state == ModalState.ConfirmReplacement ? 280 : 200;
        ModalSecondary.Width = state == ModalState.ConfirmReplacement ? 280 : 240;
        ModalSecondary.Visibility = secondary == null ? Visibility.Collapsed : Visibility.Visible;
        // Main content and title bar are disabled, so only the modal buttons respond.
        MainContent.IsEnabled = TitleBar.IsEnabled = false;
        ModalLayer.Visibility = Visibility.Visible;
        NextButton.IsDefault = false;
        // A modal must never inherit the outer window's keyboard activation. During
        // installation the default would otherwise be Cancel setup (Continue setup
        // is first), so Enter could dismiss an error/cancellation prompt by accident.
        if (state == ModalState.ConfirmCancel)
            ModalSecondary.Focus();
        else
            ModalPrimary.Focus();
    }

    void HideModal()
    {
        // Detail text is left in place; the next ShowModal always sets it again.
        ModalLayer.Visibility = Visibility.Collapsed;
        modalState = ModalState.None;
        MainContent.IsEnabled = TitleBar.IsEnabled = true;
        if (focusBeforeModal != null)
            Keyboard.Focus(focusBeforeModal);
    }

    void PrimaryModalAction(object sender, RoutedEventArgs e)
    {
        // One handler serves every modal, and modalState decides which action the primary button
        // takes.
        if (modalState == ModalState.ConfirmReplacement)
        {
            // The disposition is taken and cleared before executing, so it is used at most once.
            var replacement = pendingReplacement;
            pendingReplacement = null;
            if (replacement != null)
                ExecuteServicing(replacement);
        }
        else if (modalState == ModalState.ConfirmCancel)
        {
            if (servicingRunning)
            {
                // A running production service is asked to cancel, and the page waits for
                // ExecuteAsync to return. Cancel stays disabled so the request cannot be repeated;
                // ExecuteServicing enables it again afterwards.
                servicingCancellation?.Cancel();
                HideModal();
                CancelButton.IsEnabled = false;
                FooterText.Text = "Cancellation requested. Please wait while Setup reaches a safe stopping point.";
            }
            else
                ShowModal(ModalState.Cancelled, "Setup was cancelled.",
                    "Any incomplete changes will be cleaned up where possible.", "", "Close", null);
        }
        else if (modalState == ModalState.Failed) StartPreviewInstall();
        else if (modalState == ModalState.Cancelled)
        {
            // Set so the Closing handler lets this close through on the progress page.
            allowClose = true;
            Close();
        }
    }

    void SecondaryModalAction(object sender, RoutedEventArgs e)
    {
        if (modalState == ModalState.ConfirmReplacement)
        {
            // Go Back drops the captured adapter state and returns to the ready page.
            pendingReplacement = null;
            HideModal();
            NextButton.Focus();
        }
        else if (modalState == ModalState.ConfirmCancel)
        {
            HideModal();
            // Only preview runs use the timer; a production run keeps going without it.
            if (environment.IsPreview)
                progressTimer.Start();
            CancelButton.Focus();
        }
        else if (modalState == ModalState.Failed)
        {
            // The Failed modal's Close ends setup.
            allowClose = true;
            Close();
        }
    }

    enum ModalState { None, ConfirmCancel, ConfirmReplacement, Cancelled, Failed }

    /// <summary>
    /// Returns to the ready page if the game folder is valid, otherwise to the game page to fix it.
    /// </summary>
    public void ReturnToReadyForReview()
    {
        progressTimer.Stop();
        HideModal();
        page = environment.ValidateGameFolder(GameFolder.Text) == null ? 3 : 2;
        ShowPage();
    }

    public void PreviewPluginReplacementConfirmation()
    {
        // Shows the replacement prompt with a sample path; available only in preview.
        if (!environment.IsPreview)
            throw new InvalidOperationException("Preview environment required.");
        ShowPluginReplacementConfirmation(@"C:\Preview NWN2\nwn2toolset\Plugins64\leg_compiler.dll");
    }

    public void PreviewCompletion(bool changedInstallation)
    {
        // Shows the finish page for a chosen mode; available only in preview.
        if (!environment.IsPreview)
            throw new InvalidOperationException("Preview environment required.");
        ShowServicingCompletion(changedInstallation ? ServicingMode.ChangeInstallation : ServicingMode.Install,
            "Setup completed successfully.");
    }

    /// <summary>
    /// Null when the environment is not a ServicingEnvironment, which includes preview.
    /// </summary>
    ServicingEnvironment? Production => environment as ServicingEnvironment;

    void OpenServicingLog(object sender, RoutedEventArgs e)
    {
        var log = Production?.LogPath;
        // A missing log file is ignored. The shell opens the file with its associated app, and the
        // returned Process is disposed at once.
        if (log != null && File.Exists(log))
            Process.Start(new ProcessStartInfo(log) { UseShellExecute = true })?.Dispose();
    }

    void InitializeServicingPresentation()
    {
        var production = Production;
        // Without a production environment, the entry page is chosen as in preview.
        if (production == null)
        {
            page = ServicingPresentation.EntryPage(true, false, ServicingMode.Install);
            ShowPage();
            return;
        }
        // An initialization error leaves only a Close-only modal, and the page is not changed.
        if (production.InitializationError != null)
        {
            ShowModal(ModalState.Cancelled, "Setup cannot continue.", production.InitializationError,
                "", "Close", null);
            return;
        }
        if (production.Installed is { } installed)
        {
            // In Update mode the guard suppresses GameFolderChanged, so the installed game root is
            // not validated again. Other modes run the normal validation.
            updatingSelection = production.Mode == ServicingMode.Update;
            InstallFolder.Text = installed.ProductPath;
            GameFolder.Text = installed.GameRoot;
            updatingSelection = false;
            // An existing installation's folder is fixed and cannot be edited.
            InstallFolder.IsReadOnly = true;
            MaintenancePaths.Text = $"Installed version: {installed.Version}\nInstall folder: {installed.ProductPath}\nNWN2 installation: {installed.GameRoot}";
            UpdateVersionSummary.Text = ServicingPresentation.UpdateVersions(
                installed.Version, ProductState.CandidateVersion);
        }
        page = ServicingPresentation.EntryPage(production.InitializationComplete,
            production.Installed != null, production.Mode);
        ShowPage();
    }

    void ApplyServicingPresentation()
    {
        // Page -1 is the maintenance page. Its visibility is set before the null check, so it
        // stays hidden in preview.
        MaintenancePage.Visibility = page == -1
            ? Visibility.Visible : Visibility.Collapsed;
        var production = Production;
        if (production == null) return;
        // This runs last in ShowPage, so it overrides the generic title, footer and buttons for
        // the current mode.
        if (page == -1)
        {
            PageTitle.Text = "Maintain Legends NWN2:EE Script Compiler";
            FooterText.Text = "Choose the operation you want to perform, then click Next.";
            BackButton.IsEnabled = false;
        }
        // With a product already installed the folder page is locked, and Update also locks the
        // game page.
        if (production.Installed != null)
            FolderPage.IsEnabled = false;
        if (production.Mode == ServicingMode.Update)
            GamePage.IsEnabled = false;
        if (page == 4)
            ProgressBody.Text = ServicingPresentation.ProgressBody(production.Mode);
        if (page == 5)
        {
            PageTitle.Text = ServicingPresentation.CompletionTitle(production.Mode);
            FinishedComponentsHeading.Text = ServicingPresentation.ComponentsHeading(production.Mode);
            OpenGuide.Visibility = ServicingPresentation.OffersGuide(production.Mode)
                ? Visibility.Visible : Visibility.Collapsed;
        }
        if (page == 3)
        {
            // The extension choice appears only for Install, Update or ChangeComponents, and only
            // when CanSelectExtension is true.
            CodeExtensionChoice.Visibility = production.Mode is ServicingMode.Install
                or ServicingMode.Update or ServicingMode.ChangeComponents &&
                production.CanSelectExtension ? Visibility.Visible : Visibility.Collapsed;
            // Shows the stored choice. Any change event this raises writes the same value back.
            CodeExtensionChoice.IsChecked = production.IncludeVisualStudioCode;
            ReadyComponentsHeading.Text = ServicingPresentation.ReadyComponentsHeading(production.Mode);
            ReadyBody.Text = ServicingPresentation.ReadyBody(production.Mode);
            if (production.Mode == ServicingMode.Uninstall) BackButton.Visibility = Visibility.Collapsed;
            // The verb fills both the title and the Next button; for example, ChangeInstallation
            // shows "Ready to Change" and a Change button.
            var actionText = production.Mode switch
            {
                ServicingMode.Repair => "Repair",
                ServicingMode.ChangeInstallation or ServicingMode.ChangeComponents => "Change",
                ServicingMode.Update => "Update",
                ServicingMode.Uninstall => "Uninstall",
                _ => "Install"
            };
            PageTitle.Text = "Ready to " + actionText;
            NextButton.Content = actionText;
            FooterText.Text = production.Mode == ServicingMode.Uninstall
                ? "Remove installer-owned compiler files and integration. Generated SDK data and your projects will be preserved."
                : "Click " + actionText + " to continue. Windows will request approval for machine-wide changes.";
        }
    }

    /// <summary>
    /// Turns the maintenance radio buttons into a mode, records it, and moves to the page that mode
    /// starts on.
    /// </summary>
    void MaintenanceNext()
    {
        var production = Production;
        if (production == null) return;
        production.SelectMaintenanceMode(ServicingPresentation.MaintenanceMode(
            ChangeInstallationOption.IsChecked == true, ChangeComponentsOption.IsChecked == true,
            UninstallOption.IsChecked == true));
        page = ServicingPresentation.MaintenanceNextPage(production.Mode);
        ShowPage();
    }

    void StartServicing()
    {
        var production = Production;
        // Ignored while a run is already in progress.
        if (production == null || servicingRunning) return;
        pendingReplacement = null;
        try
        {
            // Replacement needs confirmation only when a ChangeInstallation moves to a different
            // game root that already has an adapter file.
            if (production.Mode == ServicingMode.ChangeInstallation
                && production.Installed is { } installed && !ProductState.SamePath(installed.GameRoot, GameFolder.Text)
                && File.Exists(ProductState.Adapter(GameFolder.Text)))
            {
                // Capture may throw; the catch below then shows a Close-only modal and nothing is
                // changed.
                pendingReplacement = AdapterDisposition.Capture(GameFolder.Text);
                ShowPluginReplacementConfirmation(pendingReplacement.Target);
                return;
            }
            ExecuteServicing(null);
        }
        catch (Exception ex)
        {
            ShowModal(ModalState.Cancelled, "Setup could not confirm the existing adapter.",
                "No installation changes were made.", ex.Message, "Close", null);
        }
    }

    void ExtensionChoiceChanged(object sender, RoutedEventArgs e)
    {
        var production = Production;
        // Ignored in preview and while the window is still being built.
        if (production == null || !ready) return;
        production.IncludeVisualStudioCode = CodeExtensionChoice.IsChecked == true;
        RefreshSummaries();
    }

    void ShowPluginReplacementConfirmation(string target)
    {
        // The target path is shown in the modal's detail section.
        ShowModal(ModalState.ConfirmReplacement, "Replace Existing Plugin?",
            "This NWN2 installation already contains a compiler plugin that Setup does not own. To use this installation, Setup must replace that plugin. The original file will be preserved until the change completes successfully.",
            target, "Replace Plugin", "Go Back");
    }

    /// <summary>
    /// Runs from an async void handler; servicingRunning stops a second run from overlapping.
    /// </summary>
    async void ExecuteServicing(AdapterDisposition? replacement)
    {
        var production = Production;
        if (production == null || servicingRunning) return;
        HideModal();
        // A new cancellation source is made for each run and disposed when the run returns.
        servicingCancellation = new CancellationTokenSource();
        servicingRunning = true;
        servicingSteps.Clear();
        page = 4;
        ShowPage();
        PageTitle.Text = ServicingPresentation.Heading(production.Mode);
        InstallProgress.IsIndeterminate = false;
        InstallProgress.Value = 0;
        ProgressPercent.Text = "0%";
        // The stage list depends on the mode, the extension choice, whether a managed extension
        // exists (only for Update and ChangeComponents), and whether the extension is available.
        var stages = ServicingPresentation.Stages(
            production.Mode, production.IncludeVisualStudioCode,
            production.Mode is ServicingMode.Update or ServicingMode.ChangeComponents && production.HasManagedExtension,
            production.ExtensionAvailable);
        // All stages start grey and pending.
        foreach (var stage in stages)
            servicingSteps.Add(new("…", "", ServicingPresentation.StageLabel(production.Mode, stage), Brushes.LightGray));
        ProgressSteps.ItemsSource = servicingSteps.ToArray();
        // Highest stage index shown so far. Reports for earlier, repeated or unknown stages
        // (IndexOf returns -1) update only CurrentAction.
        int reached = -1;
        // Progress<T> captures the UI synchronization context when created, so this callback runs
        // on the UI thread.
        var progress = new Progress<string>(text =>
        {
            CurrentAction.Text = ServicingPresentation.StageLabel(production.Mode, text);
            int index = Array.IndexOf(stages, text);
            if (index > reached)
            {
                reached = index;
                // Every earlier row is marked done, including stages that were never reported.
                for (int complete = 0; complete < index; complete++)
                    servicingSteps[complete] = servicingSteps[complete] with { Mark = "✓", Color = Brushes.LightGreen };
                servicingSteps[index] = servicingSteps[index] with
                    { Mark = "○", Time = DateTime.Now.ToString("HH:mm:ss"), Color = Brushes.DeepSkyBlue };
                // For example, stage index 2 of 8 shows 25%. The bar reaches 100% only after a
                // Succeeded outcome.
                InstallProgress.Value = index * 100.0 / stages.Length;
                ProgressPercent.Text = $"{InstallProgress.Value:0}%";
            }
            // A new array is assigned each time so the list redraws the replaced records.
            ProgressSteps.ItemsSource = servicingSteps.ToArray();
        });
        // After the await the code continues on the UI thread and cleans up the run state.
        var result = await production.ExecuteAsync(InstallFolder.Text, GameFolder.Text, progress,
            servicingCancellation.Token, replacement);
        servicingRunning = false;
        InstallProgress.IsIndeterminate = false;
        CancelButton.IsEnabled = true;
        servicingCancellation.Dispose();
        servicingCancellation = null;
        // Closes a cancellation prompt that was still open when the run ended.
        HideModal();
        if (result.Outcome == ServicingOutcome.Succeeded)
        {
            InstallProgress.Value = 100;
            ProgressPercent.Text = "100%";
            // Only Succeeded reaches the finish page with the bar at 100%.
            ShowServicingCompletion(production.Mode, result.Message);
        }
        else
        {
            // On any outcome other than Succeeded, return to the ready page underneath a
            // Close-only modal, so the user can review before closing.
            page = 3;
            ShowPage();
            // RecoveryRequired gets its own title, and the log path is added to the detail text.
            ShowModal(ModalState.Cancelled,
                result.Outcome == ServicingOutcome.RecoveryRequired ? "Recovery is required." : "Setup did not complete.",
                result.Message, result.Details + "\nSetup log: " + (production.LogPath ?? "Not created"), "Close", null);
        }
    }

    /// <summary>
    /// Shared by production runs and PreviewCompletion. ShowPage runs first, then the generic
    /// finish texts it set are replaced with the mode's texts.
    /// </summary>
    void ShowServicingCompletion(ServicingMode mode, string message)
    {
        FinishedComponents.ItemsSource = ServicingPresentation.Components(
            InstallFolder.Text, GameFolder.Text, environment.IncludeVisualStudioCode, mode)
                .Select(row => Entry(row.Icon, row.Heading, row.Detail)).ToArray();
        page = 5;
        ShowPage();
        PageTitle.Text = ServicingPresentation.CompletionTitle(mode);
        FinishedComponentsHeading.Text = ServicingPresentation.ComponentsHeading(mode);
        OpenGuide.Visibility = ServicingPresentation.OffersGuide(mode) ?
            Visibility.Visible : Visibility.Collapsed;
        FinishMessage.Text = ServicingPresentation.CompletionMessage(mode, message);
        FooterText.Text = ServicingPresentation.CompletionStatus(mode, message);
    }

    void FinishSetup()
    {
        try
        {
            // The guide is allowed only after a successful production run that was not an
            // uninstall. In preview Production is null, so the flag is false.
            bool canOpenGuide = Production is { Result.Outcome: ServicingOutcome.Succeeded } production
                && production.Mode is not ServicingMode.Uninstall;
            ServicingPresentation.OpenGuide(
                OpenGuide.IsChecked == true, canOpenGuide,
                InstallFolder.Text,
                path =>
                {
                    var startInfo = new ProcessStartInfo(path) { UseShellExecute = true };
                    // The started process is disposed at once; only the launch matters.
                    using var _ = Process.Start(startInfo);
                },
                Production?.Mode ?? ServicingMode.Install);
        }
        catch (Exception ex) when (ex is IOException or Win32Exception or InvalidOperationException or UnauthorizedAccessException)
        {
            // On the listed errors the window stays open, and this modal's Close ends setup.
            ShowModal(ModalState.Cancelled, "Setup completed, but the guide could not be opened.",
                "You can open README.md from the installation folder.", ex.Message, "Close", null);
            return;
        }
        // Set so the Closing handler does not stop the close.
        allowClose = true;
        Close();
    }

    /// <summary>
    /// True when neither an existing game root nor an installed product limits the selection.
    /// </summary>
    bool NewInstallationSelection =>
        environment.ChangeFromGameRoot == null &&
        (Production == null || Production.Installed == null);

    /// <summary>Refreshes only uncommitted setup content; never changes page or progress.</summary>
    public void RefreshPreviewScenario()
    {
        // Guards the list and text writes below so they do not start validation.
        updatingSelection = true;
        DetectedGames.ItemsSource = environment.Installations;
        // Selects the first entry automatically only for a new installation or when exactly one
        // was found. For example, an installed product with two detected installations gets no
        // automatic choice.
        DetectedGames.SelectedIndex = environment.InstallationCount > 0 &&
            (NewInstallationSelection || environment.InstallationCount == 1) ? 0 : -1;
        // Empty when nothing is selected, so the user has to browse or pick.
        GameFolder.Text = (DetectedGames.SelectedItem as DetectedInstallation)?.Path ?? "";
        // A discovery error message takes priority over the count message.
        DetectionStatus.Text = environment.DiscoveryError ?? environment.InstallationCount switch
        {
            0 => "No Neverwinter Nights 2: EE installation was found automatically. Click Browse to locate your game folder.",
            1 => "One Neverwinter Nights 2: EE installation was found and selected automatically.",
            _ => "More than one Neverwinter Nights 2: EE installation was found. Choose the installation you want to use."
        };
        updatingSelection = false;
        ValidatePage();
    }

    void ShowPage()
    {
        // Every panel's visibility comes from page alone; values with no panel, such as -1, hide
        // all of them here, and the maintenance panel is handled in ApplyServicingPresentation.
        UpdateIntroductionPage.Visibility = page == ServicingPresentation.UpdateIntroductionPage ? Visibility.Visible : Visibility.Collapsed;
        WelcomePage.Visibility = page == 0 ? Visibility.Visible : Visibility.Collapsed;
        FolderPage.Visibility = page == 1 ? Visibility.Visible : Visibility.Collapsed;
        GamePage.Visibility = page == 2 ? Visibility.Visible : Visibility.Collapsed;
        ReadyPage.Visibility = page == 3 ? Visibility.Visible : Visibility.Collapsed;
        ProgressPage.Visibility = page == 4 ? Visibility.Visible : Visibility.Collapsed;
        // A chained assignment, so all four finish elements show or hide together.
        FinishPage.Visibility = FinishIcon.Visibility = OpenGuide.Visibility =
            FinishInformation.Visibility = page == 5 ? Visibility.Visible : Visibility.Collapsed;
        FooterText.Margin = new Thickness(page == 5 ? 116 : 72, 0, 48, 137);
        PageTitle.Text = page switch
        {
            ServicingPresentation.UpdateIntroductionPage => "Update Available",
            ServicingPresentation.CheckingPage => "Checking installation...",
            0 => "Welcome to Legends NWN2:EE Script Compiler Setup",
            1 => "Choose Installation Folder",
            2 => "Locate Neverwinter Nights 2: EE",
            3 => "Ready to Install",
            4 => "Installing Legends NWN2:EE Script Compiler",
            _ => "Setup Complete"
        };
        PageTitle.FontSize = page is 2 or 4 ? 38 : 46;
        PageTitle.Margin = new Thickness(page == 5 ? 184 : 72, 78, 62, 0);
        ValidationPanel.Margin = new Thickness(56, 0, 48, page == 2 ? 112 : 191);
        FooterDivider.Margin = new Thickness(48, 0, 48, page == 2 ? 120 : 184);
        FooterText.Text = page switch
        {
            ServicingPresentation.UpdateIntroductionPage => "Click Next to review the update.",
            ServicingPresentation.CheckingPage => "Please wait while Setup checks the installed product.",
            0 => "Click Next to begin setup.",
            1 => "Click Next to continue.",
            3 => "Click Install to begin setup. Setup will install the Legends NWN2:EE Script Compiler and configure the selected components. Components are only configured when available on this machine.",
            4 => "Please do not close setup while installation is in progress.",
            5 => "Setup has completed successfully. Click Finish to exit the installer.",
            _ => ""
        };
        // The pattern `< 3` also matches -1 and any other negative page value.
        FooterText.FontSize = page is < 3 ? 30 : 25;
        // Back is enabled only on pages 1 to 3, and both buttons are hidden from the progress page
        // on.
        BackButton.IsEnabled = page is > 0 and < 4;
        BackButton.Visibility = page < 4 ? Visibility.Visible : Visibility.Collapsed;
        NextButton.Visibility = page == 4 ? Visibility.Collapsed : Visibility.Visible;
        NextButton.Content = page switch { 3 => "Install", 5 => "Finish", _ => "Next" };
        NextButton.Margin = new Thickness(0, 0, page == 5 ? 0 : 24, 0);
        // On the progress page Next is hidden and is not the default button, so Enter does nothing
        // there.
        NextButton.IsDefault = page != 4;
        CancelButton.Visibility = page == 5 ? Visibility.Collapsed : Visibility.Visible;
        if (page == 3)
            RefreshSummaries();
        // Validation runs before the servicing overrides, so mode-specific texts win.
        ValidatePage();
        ApplyServicingPresentation();
    }

    void ValidatePage()
    {
        if (!ready) return;
        // On the game and ready pages, an error from ChangeSelectionValidation comes before the
        // normal folder checks.
        var changeError = page is 2 or 3
            ? ChangeSelectionValidation.Validate(environment.ChangeFromGameRoot, GameFolder.Text) : null;
        var pageError = changeError ?? (page switch
        {
            1 => environment.ValidateInstallFolder(InstallFolder.Text),
            2 => environment.ValidateGameFolder(GameFolder.Text),
            3 => environment.ValidateInstallFolder(InstallFolder.Text) ?? environment.ValidateGameFolder(GameFolder.Text),
            _ => null
        });
        // While a detected entry is being validated, only the change-selection error is shown, so
        // an error for the previous text does not flash.
        var error = page == 2 && selecting && selectingDetectedGame ? changeError : pageError;
        ValidationText.Text = error ?? "";
        ValidationPanel.Visibility = error == null ? Visibility.Collapsed : Visibility.Visible;
        // The divider is hidden when an error panel takes its place, and from the ready page on.
        FooterDivider.Visibility = error == null && page < 3 ? Visibility.Visible : Visibility.Collapsed;
        // Lets Next stay enabled while a detected entry of a new installation is still validating.
        bool sameNewDetectedGame = page == 2 && NewInstallationSelection && selecting && selectingDetectedGame &&
            environment.Installations.Any(item => item.Path == GameFolder.Text);
        // Next needs a real page, no error and no pending validation (unless the exception above
        // applies), and finished initialization. Outside preview without a ServicingEnvironment,
        // it is also disabled on the ready page.
        NextButton.IsEnabled = page != ServicingPresentation.CheckingPage &&
            ((pageError == null && !selecting) || sameNewDetectedGame) &&
            (Production == null || Production.InitializationComplete) &&
            (!environment.IsPreview && Production == null ? page != 3 : true);
        // Replaces the footer to explain why installation is disabled in that case.
        if (!environment.IsPreview && Production == null && page == 3)
            FooterText.Text = "Development review only. Installation is disabled. Use Back to review your choices or Cancel to close Setup.";
    }

    void PreviousPage(object sender, RoutedEventArgs e)
    {
        // Bumped so that any NextPage still waiting on validation gives up.
        navigationVersion++;
        if (Production?.Installed != null)
        {
            // An installed product follows ServicingPresentation's back order instead of counting
            // down.
            page = ServicingPresentation.PreviousInstalledPage(page, Production.Mode);
            ShowPage();
        }
        else if (page > 0) { page--; ShowPage(); }
    }

    async void NextPage(object sender, RoutedEventArgs e)
    {
        // A second click while waiting is ignored.
        if (waitingToAdvance) return;
        ValidatePage();
        if (!NextButton.IsEnabled) return;
        // On the game page with validation in flight, waits for the result before moving on.
        if (page == 2 && selecting)
        {
            // Captured so the wait can tell whether Back was pressed meanwhile.
            int requestedNavigation = navigationVersion;
            waitingToAdvance = true;
            try
            {
                // Loops because a newer validation replaces selectionFinished, and Next must wait
                // for the newest result.
                while (selecting)
                {
                    var finished = selectionFinished;
                    // Back/Cancel can supersede only the wait, not the asynchronous
                    // same-installation validation. Another valid selection change
                    // supplies a new completion source, so wait for that result.
                    if (finished == null || page != 2 || requestedNavigation != navigationVersion ||
                        lifetime.IsCancellationRequested)
                        break;
                    await finished.Task;
                }
            }
            finally
            {
                waitingToAdvance = false;
            }
            // Abandons the advance if the page changed, Back was used, or the window is closing.
            if (page != 2 || requestedNavigation != navigationVersion || lifetime.IsCancellationRequested)
                return;
            ValidatePage();
            if (!NextButton.IsEnabled) return;
        }
        // The update introduction skips straight to the ready page.
        if (page == ServicingPresentation.UpdateIntroductionPage)
        {
            page = 3;
            ShowPage();
        }
        else if (page == -1)
        {
            MaintenanceNext();
        }
        else if (page < 3) { page++; ShowPage(); }
        else if (page == 3)
        {
            if (Production != null)
                StartServicing();
            else
                StartPreviewInstall();
        }
        else if (page == 5) FinishSetup();
    }

    void FolderChanged(object sender, TextChangedEventArgs e) => ValidatePage();

    /// <summary>
    /// Manual edits of the game folder go through the debounced validation.
    /// </summary>
    async void GameFolderChanged(object sender, TextChangedEventArgs e) =>
        await ValidateGameSelectionAsync(false);

    async Task ValidateGameSelectionAsync(bool detectedSelection)
    {
        if (!ready || updatingSelection)
            return;
        updatingSelection = true;
        // Keeps the detected list in step with the typed path, ignoring case; if no entry matches,
        // nothing is selected.
        DetectedGames.SelectedItem = environment.Installations
            .FirstOrDefault(item => string.Equals(item.Path, GameFolder.Text, StringComparison.OrdinalIgnoreCase));
        updatingSelection = false;

        // Preview has no asynchronous selection, so it only checks the page again.
        if (environment.IsPreview)
        {
            ValidatePage();
            return;
        }

        // Manual typing remains debounced. A detected-card choice gives immediate
        // feedback and cannot be classified by a delayed edit of an unrelated box.
        var previous = validation;
        // Linked to lifetime, so closing the window cancels this validation.
        validation = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
        var current = validation;
        // Continuations run asynchronously, so the awaiting NextPage does not run inside this
        // method's finally block.
        var finished = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        selectionFinished = finished;
        selecting = true;
        selectingDetectedGame = detectedSelection;
        // Cancelled after the new source is stored, so the older call's finally sees it was
        // replaced and leaves the flags alone.
        previous?.Cancel();
        ValidatePage();
        try
        {
            // Typed edits wait 300 ms first, and each keystroke cancels the previous wait; a card
            // choice skips the delay.
            if (!detectedSelection)
                await Task.Delay(300, current.Token);
            var selected = await environment.SelectAsync(GameFolder.Text, current.Token);
            // A superseded result is dropped.
            if (current.IsCancellationRequested)
                return;
            // The path returned by SelectAsync replaces the text, under the guard so the write
            // does not start another validation.
            if (selected != null)
            {
                updatingSelection = true;
                GameFolder.Text = selected.Path;
                DetectedGames.SelectedItem = environment.Installations
                    .FirstOrDefault(item => item.Path == selected.Path);
                updatingSelection = false;
            }
        }
        catch (OperationCanceledException) { }
        finally
        {
            // Only the newest validation clears the flags and checks the page again.
            if (ReferenceEquals(validation, current))
            {
                validation = null;
                selecting = selectingDetectedGame = false;
                ValidatePage();
            }
            current.Dispose();
            // Signalled on every exit path, so a waiting NextPage always resumes.
            finished.TrySetResult(true);
        }
        ValidatePage();
    }

    async void GameSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!ready || updatingSelection) return;
        // A card choice writes its path under the guard, then validates immediately instead of
        // after the typing delay.
        if (DetectedGames.SelectedItem is DetectedInstallation selected)
        {
            updatingSelection = true;
            try
            {
                GameFolder.Text = selected.Path;
            }
            finally
            {
                updatingSelection = false;
            }
            await ValidateGameSelectionAsync(true);
        }
        // A cleared selection also checks the page again.
        ValidatePage();
    }

    void BrowseInstallFolder(object sender, RoutedEventArgs e) =>
        BrowseFolder(InstallFolder, "Choose Installation Folder");

    void BrowseGameFolder(object sender, RoutedEventArgs e) =>
        BrowseFolder(GameFolder, "Locate Neverwinter Nights 2: EE");

    void BrowseFolder(TextBox target, string title)
    {
        var dialog = new OpenFolderDialog { Title = title, Multiselect = false };
        // Setting Text raises the matching text-changed handler, which validates the new folder.
        if (dialog.ShowDialog(this) == true) target.Text = dialog.FolderName;
    }

    void DragTitleBar(object sender, MouseButtonEventArgs e)
    {
        // Lets the borderless window be dragged by its custom title bar.
        if (e.ChangedButton == MouseButton.Left) DragMove();
    }

    void ClosePreview(object sender, RoutedEventArgs e)
    {
        // On the progress page, closing asks for confirmation; other pages close directly, and the
        // Closing handler does not step in.
        if (page == 4) RequestPreviewCancellation();
        else Close();
    }

    void MinimizePreview(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;
}
