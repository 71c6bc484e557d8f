/*
 * Continues the setup window with the install run, the modal overlay and the servicing flow. In
 * preview, StartPreviewInstall builds a step list, and the 5-second progressTimer moves one step
 * per tick until the finish page; a run can be set to fail at the copy step. In production,
 * StartServicing may first ask to replace a plugin it did not install, then ExecuteServicing
 * awaits the environment's ExecuteAsync and mirrors the reported stages into the step rows. Every
 * prompt reuses one overlay: ShowModal records modalState and disables the main content, and the
 * two button handlers dispatch on that state. Closing on the progress page becomes a cancel
 * confirmation unless allowClose is set.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Threading;

namespace IxneTo;

public partial class ShellWindow : Window
{
    /// <summary>
    /// Index into previewSteps and stepTimes of the step currently shown as in progress.
    /// </summary>
    private int stepIndex;
    /// <summary>
    /// Captured when the run starts, so later option changes do not alter the step list or the
    /// final summary.
    /// </summary>
    private bool runIncludesCode;
    /// <summary>
    /// Copied from environment.FailNextRun, which is then reset, so a simulated failure happens
    /// once.
    /// </summary>
    private bool failThisRun;
    /// <summary>
    /// Lets Close get past the Closing handler while on the progress page.
    /// </summary>
    private bool allowClose;
    /// <summary>
    /// None means the overlay is hidden; the value also pauses preview ticks and blocks
    /// CanChangePreviewScenario.
    /// </summary>
    private ModalState modalState = ModalState.None;
    private IInputElement? focusBeforeModal;
    /// <summary>
    /// Exists only for the duration of ExecuteServicing.
    /// </summary>
    private CancellationTokenSource? servicingCancellation;
    /// <summary>
    /// Blocks a second servicing run, sends ConfirmCancel to the cancellation token instead of the
    /// Cancelled prompt, and hides the log link while set.
    /// </summary>
    private bool servicingRunning;
    /// <summary>
    /// Adapter state captured before the replacement prompt; it is consumed only if the user
    /// confirms.
    /// </summary>
    private AdapterDisposition? pendingReplacement;

    public bool CanChangePreviewScenario => page < 4 && modalState == ModalState.None;

    private void InitializePreviewProgress()
    {
        progressTimer.Tick += (_, _) => { AdvancePreviewProgress(); };
        Closing += (_, e) =>
        {
            // Outside the progress page, or once allowClose is set, the close proceeds normally.
            if (page != 4 || allowClose)
            {
                return;
            }

            e.Cancel = true;
            RequestPreviewCancellation();
        };
        Closed += (_, _) => progressTimer.Stop();
    }

    /// <summary>
    /// Ignored during a run or while a modal is open, so the summaries stay as they were when the
    /// run began.
    /// </summary>
    public void RefreshPreviewOptions()
    {
        if (!CanChangePreviewScenario)
        {
            return;
        }

        RefreshSummaries();
        ValidatePage();
    }

    /// <summary>
    /// change is the page a summary row's Change button opens; -1 hides the button through
    /// ChangeVisibility.
    /// </summary>
    private SummaryEntry Entry(string icon, string heading, string detail, int change = -1) =>
        new((ImageSource)Resources[icon], heading, detail, change);

    private void RefreshSummaries()
    {
        // The install-folder row links to page 1 only for a fresh install; the game row links to
        // page 2 except in Repair, Update and Uninstall modes.
        ReadyPaths.ItemsSource = new[]
        {
            Entry("FolderIcon", "Install Folder", InstallFolder.Text, Production?.Installed is null ? 1 : -1),
            Entry(
                "ToolsetIcon",
                "NWN2:EE Installation",
                GameFolder.Text,
                Production?.Mode is ServicingMode.Repair or ServicingMode.Update or ServicingMode.Uninstall ? -1 : 2)
        };
        ReadyComponents.ItemsSource = ReadyComponentSummary.Create(environment.IncludeVisualStudioCode)
            .Select(component => Entry(component.Icon, component.Heading, component.Detail)).ToArray();
    }

    private void ChangeSummaryPage(object sender, RoutedEventArgs e)
    {
        // Acts only on the ready page and only for targets 1 and 2; Update mode blocks both, and
        // an installed product blocks returning to the folder page.
        if (sender is Button { Tag: int target } && page == 3 && target is 1 or 2)
        {
            if (Production?.Mode == ServicingMode.Update)
            {
                return;
            }
            if (target == 1 && Production?.Installed is not null)
            {
                return;
            }

            page = target;
            ShowPage();
        }
    }

    private void StartPreviewInstall()
    {
        // A real environment never runs the simulated install.
        if (!environment.IsPreview)
        {
            return;
        }

        // Invalid folders make this return silently; it is also the Retry path from the failure
        // modal.
        if (environment.ValidateInstallFolder(InstallFolder.Text) is not null ||
            environment.ValidateGameFolder(GameFolder.Text) is not null)
        {
            return;
        }

        // Hides any failure modal left from a previous attempt before restarting.
        HideModal();
        runIncludesCode = environment.IncludeVisualStudioCode;
        failThisRun = environment.FailNextRun;
        environment.FailNextRun = false;
        previewSteps.Clear();
        // Nine steps, or ten when Visual Studio Code integration is included.
        previewSteps.AddRange([
            "Initializing setup...",
            "Validating installation folder...",
            "Detecting Neverwinter Nights 2: EE installation...",
            "Creating directories...",
            "Copying compiler files...",
            "Extracting NWScript compiler binaries...",
            "Configuring NWN2 Toolset integration...",
            .. runIncludesCode ? ["Configuring Visual Studio Code integration..."] : Array.Empty<string>(),
            "Creating shortcuts...",
            "Finalizing setup..."
        ]);
        stepTimes.Clear();
        // stepTimes is kept the same length as previewSteps; only the first step is timestamped at
        // start.
        stepTimes.AddRange(Enumerable.Repeat(string.Empty, previewSteps.Count));
        stepIndex = 0;
        stepTimes[0] = DateTime.Now.ToString("HH:mm:ss");
        page = 4;
        ShowPage();
        RenderProgress();
        progressTimer.Start();
    }

    private void AdvancePreviewProgress()
    {
        // Ticks that arrive off the progress page or while a modal is open are ignored.
        if (page != 4 || modalState != ModalState.None)
        {
            return;
        }

        // Index 4 is the copy step, so a failing run stops there and shows the Failed modal with
        // Retry and Close.
        if (failThisRun && stepIndex == 4)
        {
            progressTimer.Stop();
            ShowModal(ModalState.Failed, "Setup could not be completed.", "The Legends NWN2:EE Script Compiler could not be installed. Review the details below and try again.", "The compiler files could not be copied.", "Retry", "Close");
            return;
        }

        stepIndex++;
        // With nine steps, the ninth tick after start makes stepIndex equal 9, which ends the run
        // on the finish page about 45 seconds in.
        if (stepIndex == previewSteps.Count)
        {
            progressTimer.Stop();
            var summaries = new List<SummaryEntry>
            {
                Entry("FolderIcon", "Install Folder", InstallFolder.Text),
                Entry("ToolsetIcon", "NWN2:EE Installation", GameFolder.Text),
                Entry("CompilerIcon", "Standalone Compiler", "Installed and configured."),
                Entry("ToolsetIcon", "NWN2 Toolset Integration", "Configured successfully.")
            };
            if (runIncludesCode)
            {
                summaries.Add(Entry("CodeIcon", "Visual Studio Code Integration", "Configured successfully."));
            }

            FinishedComponents.ItemsSource = summaries;
            page = 5;
            ShowPage();
            NextButton.Focus();
            return;
        }

        stepTimes[stepIndex] = DateTime.Now.ToString("HH:mm:ss");
        RenderProgress();
    }

    private void RenderProgress()
    {
        CurrentAction.Text = previewSteps[stepIndex];
        // For example, step 3 of 10 shows 30%; the bar never reaches 100% here, because the last
        // tick switches to the finish page instead.
        InstallProgress.Value = stepIndex * 100.0 / previewSteps.Count;
        ProgressPercent.Text = $"{InstallProgress.Value:0}%";
        // Rows before the current step are marked done in green, the current row is highlighted in
        // blue, and later rows are grey.
        ProgressSteps.ItemsSource = previewSteps.Select((text, i) => new StepEntry(
            i < stepIndex ? "✓" : i == stepIndex ? "○" : "…",
            stepTimes[i],
            text,
            i < stepIndex ? Brushes.LightGreen : i == stepIndex ? Brushes.DeepSkyBlue : Brushes.LightGray)).ToArray();
    }

    /// <summary>
    /// Also used for production runs from the close button and the Closing handler; stopping the
    /// timer then has no effect.
    /// </summary>
    private void RequestPreviewCancellation()
    {
        // A prompt that is already open is left in place.
        if (modalState != ModalState.None)
        {
            return;
        }

        progressTimer.Stop();
        ShowModal(ModalState.ConfirmCancel, "Setup is still in progress.", "Are you sure you want to cancel?", "", "Cancel setup", "Continue setup");
    }

    private void ShowModal(ModalState state, string title, string message, string detail, string primary, string? secondary)
    {
        focusBeforeModal = Keyboard.FocusedElement;
        modalState = state;
        ModalTitle.Text = title;
        ModalMessage.Text = message;
        ModalDetail.Text = detail;
        // An empty detail hides both the detail text and its expander.
        ModalDetail.Visibility = detail.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
        ModalDetailsExpander.Visibility = ModalDetail.Visibility;
        ModalDetailsExpander.IsExpanded = false;
        // The log link appears only when a log path exists and no run is active.
        OpenSetupLog.Visibility = Production?.LogPath is not null && !servicingRunning ? Visibility.Visible : Visibility.Collapsed;
        ModalPrimary.Content = primary;
        ModalSecondary.Content = secondary;
        // The replacement prompt uses wider buttons to fit its longer labels.
        ModalPrimary.Width = state == ModalState.ConfirmReplacement ? 280 : 200;
        ModalSecondary.Width = state == ModalState.ConfirmReplacement ? 280 : 240;
        ModalSecondary.Visibility = secondary is null ? Visibility.Collapsed : Visibility.Visible;
        // Disabling the main content and title bar leaves only the overlay buttons usable.
        MainContent.IsEnabled = TitleBar.IsEnabled = false;
        ModalLayer.Visibility = Visibility.Visible;
        NextButton.IsDefault = false;
        // The cancel confirmation focuses Continue setup, so pressing Enter keeps setup running.
        if (state == ModalState.ConfirmCancel)
        {
            ModalSecondary.Focus();
        }
        else
        {
            ModalPrimary.Focus();
        }
    }

    private void HideModal()
    {
        ModalLayer.Visibility = Visibility.Collapsed;
        modalState = ModalState.None;
        MainContent.IsEnabled = TitleBar.IsEnabled = true;
        // Restores the keyboard focus recorded by ShowModal.
        if (focusBeforeModal is not null)
        {
            Keyboard.Focus(focusBeforeModal);
        }
    }

    private void PrimaryModalAction(object sender, RoutedEventArgs e)
    {
        if (modalState == ModalState.ConfirmReplacement)
        {
            // pendingReplacement is cleared before the run starts, so the confirmed disposition is
            // used once; ExecuteServicing itself hides the modal.
            var replacement = pendingReplacement;
            pendingReplacement = null;
            if (replacement is not null)
            {
                ExecuteServicing(replacement);
            }
            return;
        }

        if (modalState == ModalState.ConfirmCancel)
        {
            // During a real run, cancelling only signals the token and disables Cancel;
            // ExecuteServicing handles the outcome when ExecuteAsync returns.
            if (servicingRunning)
            {
                servicingCancellation?.Cancel();
                HideModal();
                CancelButton.IsEnabled = false;
                FooterText.Text = "Cancellation requested. Please wait while Setup reaches a safe stopping point.";
                return;
            }

            // The preview run is already paused; this replaces the prompt with the Cancelled
            // notice, whose Close then exits.
            ShowModal(ModalState.Cancelled, "Setup was cancelled.", "Any incomplete changes will be cleaned up where possible.", "", "Close", null);
        }
        else if (modalState == ModalState.Failed)
        {
            StartPreviewInstall();
        }
        else if (modalState == ModalState.Cancelled)
        {
            allowClose = true;
            Close();
        }
    }

    private void SecondaryModalAction(object sender, RoutedEventArgs e)
    {
        if (modalState == ModalState.ConfirmReplacement)
        {
            pendingReplacement = null;
            HideModal();
            NextButton.Focus();
        }
        else if (modalState == ModalState.ConfirmCancel)
        {
            HideModal();
            if (environment.IsPreview)
            {
                // Only the preview run is driven by the timer, so only it needs restarting.
                progressTimer.Start();
            }
            CancelButton.Focus();
        }
        else if (modalState == ModalState.Failed)
        {
            allowClose = true;
            Close();
        }
    }

    public void ReturnToReadyForReview()
    {
        progressTimer.Stop();
        HideModal();
        // Returns to the ready page if the game folder still validates, otherwise to the game
        // page.
        page = environment.ValidateGameFolder(GameFolder.Text) is null ? 3 : 2;
        ShowPage();
    }

    public void PreviewPluginReplacementConfirmation()
    {
        if (!environment.IsPreview)
        {
            throw new InvalidOperationException("Preview environment required.");
        }

        // Uses a fixed sample path purely for display.
        ShowPluginReplacementConfirmation(@"C:\Preview NWN2\nwn2toolset\Plugins64\leg_compiler.dll");
    }

    public void PreviewCompletion(bool changedInstallation)
    {
        if (!environment.IsPreview)
        {
            throw new InvalidOperationException("Preview environment required.");
        }

        ShowServicingCompletion(changedInstallation ? ServicingMode.ChangeInstallation : ServicingMode.Install, "Setup completed successfully.");
    }

    /// <summary>
    /// Null for preview environments; most servicing branches depend on this.
    /// </summary>
    private ServicingEnvironment? Production => environment as ServicingEnvironment;

    private void OpenServicingLog(object sender, RoutedEventArgs e)
    {
        var path = Production?.LogPath;
        if (path is not null && File.Exists(path))
        {
            // Opens the log with its shell-associated program and disposes the returned Process
            // handle.
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true })?.Dispose();
        }
    }

    private void InitializeServicingPresentation()
    {
        var production = Production;
        // Without servicing support, the window starts on the preview entry page.
        if (production is null)
        {
            page = ServicingPresentation.EntryPage(true, false, ServicingMode.Install);
            ShowPage();
            return;
        }
        if (production.InitializationError is not null)
        {
            // An initialization error leaves only a Close prompt.
            ShowModal(ModalState.Cancelled, "Setup cannot continue.", production.InitializationError, "", "Close", null);
            return;
        }
        var installed = production.Installed;
        if (installed is not null)
        {
            // The guard covers only Update mode, so in other modes writing GameFolder below starts
            // a selection run for the installed game root.
            updatingSelection = production.Mode == ServicingMode.Update;
            InstallFolder.Text = installed.ProductPath;
            GameFolder.Text = installed.GameRoot;
            updatingSelection = false;
            // An installed product keeps its folder, so the path becomes read-only.
            InstallFolder.IsReadOnly = true;
            MaintenancePaths.Text = $"Installed version: {installed.Version}\nInstall folder: {installed.ProductPath}\nNWN2 installation: {installed.GameRoot}";
            UpdateVersionSummary.Text = ServicingPresentation.UpdateVersions(installed.Version, ProductState.CandidateVersion);
        }
        page = ServicingPresentation.EntryPage(production.InitializationComplete, installed is not null, production.Mode);
        ShowPage();
    }

    private void ApplyServicingPresentation()
    {
        // The maintenance page visibility is set even without servicing support, so it stays
        // hidden in preview.
        MaintenancePage.Visibility = page == -1 ? Visibility.Visible : Visibility.Collapsed;
        var production = Production;
        if (production is null)
        {
            return;
        }
        if (page == -1)
        {
            PageTitle.Text = "Maintain Legends NWN2:EE Script Compiler";
            FooterText.Text = "Choose the operation you want to perform, then click Next.";
            BackButton.IsEnabled = false;
        }
        if (production.Installed is not null)
        {
            // Once a product is installed, the folder page is disabled; the game page is disabled
            // too in Update mode.
            FolderPage.IsEnabled = false;
        }
        if (production.Mode == ServicingMode.Update)
        {
            GamePage.IsEnabled = false;
        }
        if (page == 4)
        {
            ProgressBody.Text = ServicingPresentation.ProgressBody(production.Mode);
        }
        if (page == 5)
        {
            PageTitle.Text = ServicingPresentation.CompletionTitle(production.Mode);
            FinishedComponentsHeading.Text = ServicingPresentation.ComponentsHeading(production.Mode);
            OpenGuide.Visibility = ServicingPresentation.OffersGuide(production.Mode) ? Visibility.Visible : Visibility.Collapsed;
        }
        if (page == 3)
        {
            // Update lists what is already installed rather than what will be configured.
            ReadyComponentsHeading.Text = production.Mode == ServicingMode.Update ? "Installed Components" : "Components to be Configured";
            ReadyBody.Text = ServicingPresentation.ReadyBody(production.Mode);
            if (production.Mode == ServicingMode.Uninstall)
            {
                // Uninstall hides Back on the ready page.
                BackButton.Visibility = Visibility.Collapsed;
            }
            var action = production.Mode switch { ServicingMode.Repair => "Repair", ServicingMode.ChangeInstallation => "Change", ServicingMode.Update => "Update", ServicingMode.Uninstall => "Uninstall", _ => "Install" };
            PageTitle.Text = "Ready to " + action;
            NextButton.Content = action;
            FooterText.Text = production.Mode == ServicingMode.Uninstall ? "Remove installer-owned compiler files and integration. Generated SDK data and your projects will be preserved." : "Click " + action + " to continue. Windows will request approval for machine-wide changes.";
        }
    }

    private void MaintenanceNext()
    {
        var production = Production;
        if (production is null)
        {
            return;
        }
        // Anything other than the change option means Repair, which skips straight to the ready
        // page.
        production.Mode = ChangeInstallationOption.IsChecked == true ? ServicingMode.ChangeInstallation : ServicingMode.Repair;
        page = production.Mode == ServicingMode.Repair ? 3 : 2;
        ShowPage();
    }

    private void StartServicing()
    {
        var production = Production;
        if (production is null || servicingRunning)
        {
            return;
        }
        pendingReplacement = null;
        try
        {
            // Moving to a different game root that already has an adapter file requires
            // confirmation before any change is made.
            if (production.Mode == ServicingMode.ChangeInstallation && production.Installed is { } installed &&
                !ProductState.SamePath(installed.GameRoot, GameFolder.Text) && File.Exists(ProductState.Adapter(GameFolder.Text)))
            {
                pendingReplacement = AdapterDisposition.Capture(GameFolder.Text);
                ShowPluginReplacementConfirmation(pendingReplacement.Target);
                return;
            }
            ExecuteServicing(null);
        }
        catch (Exception error)
        {
            // Any failure while capturing the existing adapter ends with a Close-only prompt.
            ShowModal(ModalState.Cancelled, "Setup could not confirm the existing adapter.", "No installation changes were made.", error.Message, "Close", null);
        }
    }

    private void ShowPluginReplacementConfirmation(string target)
    {
        ShowModal(ModalState.ConfirmReplacement,
            "Replace Existing Plugin?",
            "This NWN2 installation already contains a compiler plugin that Setup does not own. To use this installation, Setup must replace that plugin. The original file will be preserved until the change completes successfully.",
            target,
            "Replace Plugin",
            "Go Back");
    }

    private async void ExecuteServicing(AdapterDisposition? replacement)
    {
        var production = Production;
        // Guards against a second run starting from repeated confirmations.
        if (production is null || servicingRunning)
        {
            return;
        }
        HideModal();
        servicingCancellation = new CancellationTokenSource();
        servicingRunning = true;
        servicingSteps.Clear();
        page = 4;
        ShowPage();
        PageTitle.Text = ServicingPresentation.Heading(production.Mode);
        InstallProgress.IsIndeterminate = false;
        InstallProgress.Value = 0;
        ProgressPercent.Text = "0%";
        var stages = ServicingPresentation.Stages(production.Mode);
        foreach (var stage in stages)
        {
            // Every stage starts as a grey pending row.
            servicingSteps.Add(new StepEntry("…", "", ServicingPresentation.StageLabel(production.Mode, stage), Brushes.LightGray));
        }
        ProgressSteps.ItemsSource = servicingSteps.ToArray();
        // reached holds the highest stage index reported so far; an earlier or repeated stage only
        // updates CurrentAction, and an unknown label gives -1, which never advances the rows.
        var reached = -1;
        // Progress<T> captures the UI synchronization context here, so the callback runs on the UI
        // thread and can update controls.
        var progress = new Progress<string>(text =>
        {
            CurrentAction.Text = ServicingPresentation.StageLabel(production.Mode, text);
            var index = Array.IndexOf(stages, text);
            if (index > reached)
            {
                reached = index;
                // For example, with five stages a report of index 2 ticks rows 0 and 1, marks row
                // 2 current and sets the bar to 40%.
                for (var completed = 0; completed < index; completed++)
                {
                    servicingSteps[completed] = servicingSteps[completed] with { Mark = "✓", Color = Brushes.LightGreen };
                }
                servicingSteps[index] = servicingSteps[index] with { Mark = "○", Time = DateTime.Now.ToString("HH:mm:ss"), Color = Brushes.DeepSkyBlue };
                InstallProgress.Value = index * 100.0 / stages.Length;
                ProgressPercent.Text = $"{InstallProgress.Value:0}%";
            }
            ProgressSteps.ItemsSource = servicingSteps.ToArray();
        });
        var result = await production.ExecuteAsync(InstallFolder.Text, GameFolder.Text, progress, servicingCancellation.Token, replacement);
        // Clears the run state before any prompt, so the log link and a later run become available
        // again.
        servicingRunning = false;
        InstallProgress.IsIndeterminate = false;
        CancelButton.IsEnabled = true;
        servicingCancellation.Dispose();
        servicingCancellation = null;
        HideModal();
        if (result.Outcome == ServicingOutcome.Success)
        {
            InstallProgress.Value = 100;
            ProgressPercent.Text = "100%";
            ShowServicingCompletion(production.Mode, result.Message);
        }
        else
        {
            // Any other outcome returns to the ready page with a Close-only prompt that includes
            // the details and the log path, or "Not created".
            page = 3;
            ShowPage();
            ShowModal(ModalState.Cancelled, result.Outcome == ServicingOutcome.RecoveryRequired ? "Recovery is required." : "Setup did not complete.", result.Message, result.Details + "\nSetup log: " + (production.LogPath ?? "Not created"), "Close", null);
        }
    }

    /// <summary>
    /// Shared by preview and production; its mode-specific text is applied after ShowPage so it
    /// overrides the generic finish-page text.
    /// </summary>
    private void ShowServicingCompletion(ServicingMode mode, string message)
    {
        FinishedComponents.ItemsSource = ServicingPresentation.Components(InstallFolder.Text, GameFolder.Text, environment.IncludeVisualStudioCode, mode)
            .Select(row => Entry(row.Icon, row.Heading, row.Detail)).ToArray();
        page = 5;
        ShowPage();
        PageTitle.Text = ServicingPresentation.CompletionTitle(mode);
        FinishedComponentsHeading.Text = ServicingPresentation.ComponentsHeading(mode);
        OpenGuide.Visibility = ServicingPresentation.OffersGuide(mode) ? Visibility.Visible : Visibility.Collapsed;
        FinishMessage.Text = ServicingPresentation.CompletionMessage(mode, message);
        FooterText.Text = ServicingPresentation.CompletionStatus(mode, message);
    }

    private void FinishSetup()
    {
        try
        {
            // ServicingPresentation decides from the checkbox, a successful non-uninstall result
            // and the mode whether to open the guide; the delegate opens a path through the shell.
            ServicingPresentation.OpenGuide(
                OpenGuide.IsChecked == true,
                Production?.Result?.Outcome == ServicingOutcome.Success && Production.Mode != ServicingMode.Uninstall,
                InstallFolder.Text,
                path => { using var _ = Process.Start(new ProcessStartInfo(path) { UseShellExecute = true }); },
                Production?.Mode ?? ServicingMode.Install);
        }
        catch (Exception error) when (error is IOException or System.ComponentModel.Win32Exception or InvalidOperationException or UnauthorizedAccessException)
        {
            // A guide that cannot be opened shows a prompt instead of closing; that prompt's Close
            // then exits through the Cancelled state.
            ShowModal(ModalState.Cancelled, "Setup completed, but the guide could not be opened.", "You can open README.md from the installation folder.", error.Message, "Close", null);
            return;
        }
        allowClose = true;
        Close();
    }

    public sealed record SummaryEntry(ImageSource Icon, string Heading, string Detail, int ChangePage = -1)
    {
        /// <summary>
        /// A negative ChangePage hides the row's Change button.
        /// </summary>
        public Visibility ChangeVisibility => ChangePage >= 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    public sealed record StepEntry(string Mark, string Time, string Text, Brush Color);

    /// <summary>
    /// Each value selects what PrimaryModalAction and SecondaryModalAction do; Cancelled shows only
    /// a Close button.
    /// </summary>
    private enum ModalState
    {
        None,
        ConfirmCancel,
        ConfirmReplacement,
        Cancelled,
        Failed
    }
}
