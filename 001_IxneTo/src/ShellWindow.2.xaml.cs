/*
 * Runs a wizard-style setup window whose visible page is the integer field page. ShowPage rebuilds
 * titles, footer text and buttons for that page, then calls ValidatePage to decide whether Next is
 * enabled. The constructor checks that the bundled fonts resolve from pack URIs and sizes the
 * window to the work area. Outside preview it starts environment discovery on Loaded. Typed
 * game-folder edits and picks from the detected list both go through ValidateGameSelectionAsync,
 * which completes a TaskCompletionSource that a pending Next click can await. The flags
 * updatingSelection and selecting suppress re-entrant change events, and navigationVersion lets
 * Back invalidate a Next that is still waiting.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Threading;
using M = Microsoft.Win32;

namespace IxneTo;

public partial class ShellWindow : Window
{
    private readonly ISetupEnvironment environment;
    /// <summary>
    /// Source of the current game-folder selection run; each run replaces it, so an older run can
    /// tell it has been superseded.
    /// </summary>
    private CancellationTokenSource? validation;
    /// <summary>
    /// True while a selection run is in flight; ValidatePage keeps Next disabled meanwhile except
    /// in the noChange case.
    /// </summary>
    private bool selecting;
    /// <summary>
    /// Set when the running selection came from the detected-installation list rather than typed
    /// text, which changes the message ValidatePage shows.
    /// </summary>
    private bool selectingDetectedGame;
    /// <summary>
    /// Wizard page number: -3 update introduction, -2 checking, -1 maintenance, 0 welcome, 1
    /// install folder, 2 game folder, 3 ready, 4 progress, 5 finish.
    /// </summary>
    private int page;
    /// <summary>
    /// Stays false until the constructor has assigned its defaults, so change events raised during
    /// InitializeComponent and setup return early.
    /// </summary>
    private bool ready;
    /// <summary>
    /// Set while this code writes GameFolder.Text or DetectedGames.SelectedItem, so the resulting
    /// change events do not start another selection run.
    /// </summary>
    private bool updatingSelection;
    /// <summary>
    /// Completed in the finally block of each selection run; NextPage awaits it before advancing
    /// from page 2.
    /// </summary>
    private TaskCompletionSource<bool>? selectionFinished;
    private bool waitingToAdvance;
    /// <summary>
    /// Incremented by PreviousPage; a waiting NextPage compares it with its captured value and
    /// drops the advance if Back was clicked meanwhile.
    /// </summary>
    private int navigationVersion;
    /// <summary>
    /// Each tick advances the preview install by one step.
    /// </summary>
    private readonly DispatcherTimer progressTimer = new() { Interval = TimeSpan.FromSeconds(5) };
    /// <summary>
    /// previewSteps and stepTimes are parallel lists indexed by stepIndex; servicingSteps holds the
    /// rows of a real servicing run.
    /// </summary>
    private readonly List<string> previewSteps = [];
    private readonly List<string> stepTimes = [];
    private readonly List<StepEntry> servicingSteps = [];
    /// <summary>
    /// Cancelled when the window closes; discovery receives its token and every selection token is
    /// linked to it.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new();
    /// <summary>
    /// True when no change-from game root and no installed product are known, so the first detected
    /// installation may be preselected.
    /// </summary>
    private bool NewInstallationSelection =>
        environment.ChangeFromGameRoot is null && (Production?.Installed is null);

    public ShellWindow(ISetupEnvironment environment)
    {
        this.environment = environment;
        // Provisional page; outside preview, InitializeServicingPresentation recomputes it once
        // discovery has finished.
        page = ServicingPresentation.EntryPage(environment.IsPreview, false, ServicingMode.Install);
        InitializeComponent();

        // Each bundled font must resolve to a glyph typeface loaded from a pack URI; if either
        // fails, the constructor throws instead of showing the window with a substituted font.
        foreach (var font in new[] { "HeadingFont", "BodyFont" })
        {
            if (new Typeface((FontFamily)Resources[font], FontStyles.Normal, FontWeights.Normal, FontStretches.Normal)
                    .TryGetGlyphTypeface(out var glyph)
                && glyph.FontUri is { IsAbsoluteUri: true, Scheme: "pack" })
            {
                continue;
            }

            throw new InvalidOperationException($"Bundled font did not resolve: {font}");
        }

        var work = SystemParameters.WorkArea;
        // Scale is capped at 1, so the window only ever shrinks; for example, a 1366×728 work area
        // gives min(1.186, 0.948) = 0.948, which is about 1092×728.
        var scale = Math.Min(1, Math.Min(work.Width / 1152, work.Height / 768));
        Width = 1152 * scale;
        Height = 768 * scale;
        Left = work.Left + (work.Width - Width) / 2;
        Top = work.Top + (work.Height - Height) / 2;
        InstallFolder.Text = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Legends", "NWN2 Script Compiler");
        // Set only after InstallFolder.Text is assigned, so the FolderChanged call that assignment
        // triggers returns early.
        ready = true;
        RefreshPreviewScenario();
        ShowPage();
        InitializePreviewProgress();
        // Cancelling lifetime also cancels linked validation tokens and any discovery still
        // running.
        Closed += (_, _) =>
        {
            lifetime.Cancel();
            validation?.Cancel();
        };
        if (!environment.IsPreview)
        {
            Loaded += async (_, _) =>
            {
                // The game page stays disabled while discovery runs; finally re-enables it whether
                // discovery completes or is cancelled.
                GamePage.IsEnabled = false;
                DetectionStatus.Text = "Searching for Neverwinter Nights 2: EE installations...";
                try
                {
                    await environment.InitializeAsync(lifetime.Token);
                    // Reloads the detected list first, then chooses the entry page from the
                    // discovery result.
                    RefreshPreviewScenario();
                    InitializeServicingPresentation();
                }
                catch (OperationCanceledException)
                {
                }
                finally
                {
                    GamePage.IsEnabled = true;
                }
            };
        }
    }

    public void RefreshPreviewScenario()
    {
        // Guards the ItemsSource, SelectedIndex and GameFolder writes below so they do not start
        // selection runs.
        updatingSelection = true;
        DetectedGames.ItemsSource = environment.Installations;
        // Auto-selects the first entry only for a fresh install or a single match; with two
        // installations and an installed product, nothing is selected and GameFolder becomes
        // empty.
        DetectedGames.SelectedIndex = environment.InstallationCount > 0 && (NewInstallationSelection || environment.InstallationCount == 1) ? 0 : -1;
        GameFolder.Text = (DetectedGames.SelectedItem as DetectedInstallation)?.Path ?? string.Empty;
        // A discovery error replaces the count-based message.
        DetectionStatus.Text = environment.DiscoveryError ?? environment.InstallationCount switch
        {
            0 => "No Neverwinter Nights 2: EE installation was found automatically. Click Browse to locate your game folder.",
            1 => "One Neverwinter Nights 2: EE installation was found and selected automatically.",
            _ => "More than one Neverwinter Nights 2: EE installation was found. Choose the installation you want to use."
        };
        updatingSelection = false;
        ValidatePage();
    }

    /// <summary>
    /// Visibility is set per page; the maintenance page (-1) is handled in
    /// ApplyServicingPresentation, and page -2 has a title but no panel here.
    /// </summary>
    private void ShowPage()
    {
        UpdateIntroductionPage.Visibility = page == -3 ? Visibility.Visible : Visibility.Collapsed;
        WelcomePage.Visibility = page == 0 ? Visibility.Visible : Visibility.Collapsed;
        FolderPage.Visibility = page == 1 ? Visibility.Visible : Visibility.Collapsed;
        GamePage.Visibility = page == 2 ? Visibility.Visible : Visibility.Collapsed;
        ReadyPage.Visibility = page == 3 ? Visibility.Visible : Visibility.Collapsed;
        ProgressPage.Visibility = page == 4 ? Visibility.Visible : Visibility.Collapsed;
        // The chained assignment shows or hides the finish page, its icon and the guide option
        // together.
        FinishPage.Visibility = FinishIcon.Visibility = OpenGuide.Visibility = page == 5 ? Visibility.Visible : Visibility.Collapsed;
        FinishInformation.Visibility = page == 5 ? Visibility.Visible : Visibility.Collapsed;
        FooterText.Margin = new Thickness(page == 5 ? 116 : 72, 0, 48, 137);
        PageTitle.Text = page switch
        {
            -3 => "Update Available",
            -2 => "Checking installation...",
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
            -3 => "Click Next to review the update.",
            -2 => "Please wait while Setup checks the installed product.",
            0 => "Click Next to begin setup.",
            1 => "Click Next to continue.",
            3 => "Click Install to begin setup. Setup will install the Legends NWN2:EE Script Compiler and configure the selected components. Components are only configured when available on this machine.",
            4 => "Please do not close setup while installation is in progress.",
            5 => "Setup has completed successfully. Click Finish to exit the installer.",
            _ => string.Empty
        };
        FooterText.FontSize = page < 3 ? 30 : 25;
        // Back can be clicked only on pages 1–3, but it is visible, though disabled, on every page
        // below 4, including the negative ones.
        BackButton.IsEnabled = page is > 0 and < 4;
        BackButton.Visibility = page < 4 ? Visibility.Visible : Visibility.Collapsed;
        NextButton.Visibility = page == 4 ? Visibility.Collapsed : Visibility.Visible;
        NextButton.Content = page switch { 3 => "Install", 5 => "Finish", _ => "Next" };
        NextButton.Margin = new Thickness(0, 0, page == 5 ? 0 : 24, 0);
        // On the progress page Next is hidden and not default, so Enter does nothing there.
        NextButton.IsDefault = page != 4;
        CancelButton.Visibility = page == 5 ? Visibility.Collapsed : Visibility.Visible;
        if (page == 3)
        {
            // Rebuilt on every visit so the summary reflects folders edited on earlier pages.
            RefreshSummaries();
        }

        ValidatePage();
        // Runs last so its servicing-specific title, footer and button text override the generic
        // values set above.
        ApplyServicingPresentation();
    }

    private void ValidatePage()
    {
        if (!ready)
        {
            return;
        }

        // The change-from check applies on pages 2 and 3 and takes precedence over folder
        // validation.
        var changeError = page is 2 or 3 ? ChangeSelectionValidation.Validate(environment.ChangeFromGameRoot, GameFolder.Text) : null;
        var error = changeError ?? page switch
        {
            1 => environment.ValidateInstallFolder(InstallFolder.Text),
            2 => environment.ValidateGameFolder(GameFolder.Text),
            3 => environment.ValidateInstallFolder(InstallFolder.Text) ?? environment.ValidateGameFolder(GameFolder.Text),
            _ => null
        };
        // While a list pick is still being processed on page 2, only the change error is shown, so
        // a folder-validation message does not flash for a path taken from the list.
        var displayed = page == 2 && selecting && selectingDetectedGame ? changeError : error;
        ValidationText.Text = displayed == null ? string.Empty : displayed;
        ValidationPanel.Visibility = displayed == null ? Visibility.Collapsed : Visibility.Visible;
        FooterDivider.Visibility = displayed == null && page < 3 ? Visibility.Visible : Visibility.Collapsed;
        // Keeps Next usable during a list pick for a fresh install when the path exactly matches a
        // detected installation; NextPage then waits for the run to finish.
        var noChange = page == 2 && NewInstallationSelection && selecting && selectingDetectedGame &&
            environment.Installations.Any(item => item.Path == GameFolder.Text);
        // Next is never enabled on page -2. It also needs no error and no run in flight, unless
        // noChange applies, plus finished production initialization; page 3 additionally needs
        // preview mode or a production environment.
        NextButton.IsEnabled = page != -2 && ((error == null && !selecting) || noChange) &&
            (Production is null || Production.InitializationComplete) && (environment.IsPreview || Production is not null || page != 3);
        // A non-preview environment without servicing support cannot install, so the ready page
        // explains why Install is disabled.
        if (!environment.IsPreview && Production is null && page == 3)
        {
            FooterText.Text = "Development review only. Installation is disabled. Use Back to review your choices or Cancel to close Setup.";
        }
    }

    private void PreviousPage(object sender, RoutedEventArgs e)
    {
        // Bumped first so any Next click still waiting on a selection run gives up.
        navigationVersion++;
        if (Production?.Installed is not null)
        {
            // With an installed product, ServicingPresentation maps the backward step for the
            // current mode instead of simply decrementing.
            page = ServicingPresentation.PreviousInstalledPage(page, Production.Mode);
            ShowPage();
        }
        else if (page > 0)
        {
            page--;
            ShowPage();
        }
    }

    private async void NextPage(object sender, RoutedEventArgs e)
    {
        // Ignores further clicks while an earlier click is waiting.
        if (waitingToAdvance)
        {
            return;
        }
        // Revalidates, because state may have changed since the button was last enabled.
        ValidatePage();
        if (!NextButton.IsEnabled)
        {
            return;
        }
        if (page == 2 && selecting)
        {
            var requestedNavigation = navigationVersion;
            waitingToAdvance = true;
            try
            {
                // Loops because a newer run can replace selectionFinished while this one waits; it
                // stops early if the page changes, Back is clicked or the window closes.
                while (selecting && selectionFinished is { } finished && page == 2 &&
                    requestedNavigation == navigationVersion && !lifetime.IsCancellationRequested)
                {
                    await finished.Task;
                }
            }
            finally
            {
                waitingToAdvance = false;
            }

            if (page != 2 || requestedNavigation != navigationVersion || lifetime.IsCancellationRequested)
            {
                return;
            }
            // The finished run may have rewritten GameFolder, so validation is repeated before
            // advancing.
            ValidatePage();
            if (!NextButton.IsEnabled)
            {
                return;
            }
        }
        if (page == -3)
        {
            // From the update introduction, the wizard jumps straight to the ready page.
            page = 3;
            ShowPage();
        }
        else if (page == -1)
        {
            MaintenanceNext();
        }
        else if (page < 3)
        {
            page++;
            ShowPage();
        }
        else if (page == 3)
        {
            // A servicing environment runs the real operation; otherwise the timed preview install
            // runs.
            if (Production is not null)
            {
                StartServicing();
            }
            else
            {
                StartPreviewInstall();
            }
        }
        else if (page == 5)
        {
            FinishSetup();
        }
    }

    private void FolderChanged(object sender, TextChangedEventArgs e) => ValidatePage();

    /// <summary>
    /// Typed edits run without the detected flag, which adds the debounce delay.
    /// </summary>
    private async void GameFolderChanged(object sender, TextChangedEventArgs e)
        => await ValidateGameSelectionAsync(false);

    private async Task ValidateGameSelectionAsync(bool detectedSelection)
    {
        // Returns early before setup is complete and when this code is itself writing the fields.
        if (!ready || updatingSelection)
        {
            return;
        }
        updatingSelection = true;
        // Case-insensitively syncs the list to the typed path; with no match the list selection is
        // cleared.
        DetectedGames.SelectedItem = environment.Installations.FirstOrDefault(item =>
            string.Equals(item.Path, GameFolder.Text, StringComparison.OrdinalIgnoreCase));
        updatingSelection = false;
        // Preview skips the asynchronous selection entirely and only validates.
        if (!environment.IsPreview)
        {
            // Cancels the previous run; that run's finally then sees validation no longer equal to
            // its own source and leaves the selecting state alone.
            validation?.Cancel();
            validation = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
            var cancellation = validation;
            // Asynchronous continuations keep an awaiting NextPage from running inline inside this
            // run's finally block.
            var finished = selectionFinished = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            selecting = true;
            selectingDetectedGame = detectedSelection;
            ValidatePage();
            try
            {
                if (!detectedSelection)
                {
                    // 300 ms debounce: each keystroke cancels the previous delay, so only the last
                    // edit in a burst reaches SelectAsync.
                    await Task.Delay(300, cancellation.Token);
                }
                DetectedInstallation? selected = await environment.SelectAsync(GameFolder.Text, cancellation.Token);
                // Covers cancellation that happened without an exception being thrown.
                if (cancellation.IsCancellationRequested)
                {
                    return;
                }
                // Normalizes the text to the selected installation's path and selects the matching
                // list item, both under the guard.
                if (selected is not null)
                {
                    updatingSelection = true;
                    GameFolder.Text = selected.Path;
                    DetectedGames.SelectedItem = environment.Installations.FirstOrDefault(item =>
                        item.Path == selected.Path);
                    updatingSelection = false;
                }
            }
            catch (OperationCanceledException)
            {
            }
            finally
            {
                // Only the run that is still current clears the selecting state; superseded runs
                // only release their own wait.
                if (validation == cancellation)
                {
                    validation = null;
                    selecting = selectingDetectedGame = false;
                    ValidatePage();
                }
                // finished is signalled last, so a waiting NextPage already sees the cleared
                // state.
                cancellation.Dispose();
                finished.TrySetResult(true);
            }
        }
        ValidatePage();
    }

    /// <summary>
    /// A list pick copies its path into GameFolder under the guard, which avoids a debounced typed
    /// run, then starts an immediate detected-selection run; a cleared selection only revalidates.
    /// </summary>
    private async void GameSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!ready || updatingSelection)
        {
            return;
        }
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
        ValidatePage();
    }

    private void BrowseInstallFolder(object sender, RoutedEventArgs e) => BrowseFolder(InstallFolder, "Choose Installation Folder");
    private void BrowseGameFolder(object sender, RoutedEventArgs e) => BrowseFolder(GameFolder, "Locate Neverwinter Nights 2: EE");

    /// <summary>
    /// Cancelling the dialog leaves the text box unchanged.
    /// </summary>
    private void BrowseFolder(TextBox target, string title)
    {
        var dialog = new M.OpenFolderDialog { Title = title, Multiselect = false };
        if (dialog.ShowDialog(this) == true)
        {
            target.Text = dialog.FolderName;
        }
    }

    private void DragTitleBar(object sender, MouseButtonEventArgs e)
    {
        // Only a left-button press starts the window drag.
        if (e.ChangedButton == MouseButton.Left)
        {
            DragMove();
        }
    }

    private void ClosePreview(object sender, RoutedEventArgs e)
    {
        // On the progress page, closing asks for confirmation instead of closing.
        if (page == 4)
        {
            RequestPreviewCancellation();
            return;
        }
        Close();
    }

    private void MinimizePreview(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;
}
