/*
 * Pins how ServicingPresentation maps servicing modes and flags to wizard pages, stage lists,
 * component rows and status text. Each test feeds literal inputs and checks exact page numbers,
 * labels or row counts. Changing any of these mappings means updating the expected values here.
 */
namespace IxneTo.Tests;

public class PresentationTests
{
    [Fact]
    public void EveryMaintenanceChoiceHasItsModeAndPage()
    {
        // Each of the three flags selects one mode on its own, and all false falls back to Repair.
        Assert.Equal(ServicingMode.Repair, ServicingPresentation.MaintenanceMode(false, false, false));
        Assert.Equal(ServicingMode.ChangeInstallation, ServicingPresentation.MaintenanceMode(true, false, false));
        Assert.Equal(ServicingMode.ChangeComponents, ServicingPresentation.MaintenanceMode(false, true, false));
        Assert.Equal(ServicingMode.Uninstall, ServicingPresentation.MaintenanceMode(false, false, true));
        Assert.Equal(2, ServicingPresentation.MaintenanceNextPage(ServicingMode.ChangeInstallation));
        Assert.Equal(3, ServicingPresentation.MaintenanceNextPage(ServicingMode.ChangeComponents));
    }

    [Fact]
    public void EntryAndBackPagesFollowTheMode()
    {
        // Entry pages are compared with named constants or literal indices. Repair with both flags
        // set gives -1.
        Assert.Equal(ServicingPresentation.CheckingPage, ServicingPresentation.EntryPage(false, true, ServicingMode.Update));
        Assert.Equal(0, ServicingPresentation.EntryPage(true, false, ServicingMode.Uninstall));
        Assert.Equal(ServicingPresentation.UpdateIntroductionPage, ServicingPresentation.EntryPage(true, true, ServicingMode.Update));
        Assert.Equal(3, ServicingPresentation.EntryPage(true, true, ServicingMode.Uninstall));
        Assert.Equal(-1, ServicingPresentation.EntryPage(true, true, ServicingMode.Repair));
        // Going back from page 3 lands on 2 in a ChangeInstallation but gives -1 in a Repair.
        Assert.Equal(2, ServicingPresentation.PreviousInstalledPage(3, ServicingMode.ChangeInstallation));
        Assert.Equal(-1, ServicingPresentation.PreviousInstalledPage(3, ServicingMode.Repair));
    }

    [Fact]
    public void StagesAddTheExtensionStepsWhereSetupServicesTheExtension()
    {
        const string removing = "Removing Visual Studio Code Extension", installing = "Installing Visual Studio Code Extension";
        // The first flag puts the removal stage before Uninstall's base stages. With all flags
        // false the list is unchanged.
        Assert.Equal([removing, .. ServicingPresentation.Stages(ServicingMode.Uninstall)],
            ServicingPresentation.Stages(ServicingMode.Uninstall, true, false, false));
        Assert.Equal(ServicingPresentation.Stages(ServicingMode.Uninstall), ServicingPresentation.Stages(ServicingMode.Uninstall, false, false, false));
        // For ChangeComponents the second flag alone adds the removal stage, but Update also needs
        // the third flag.
        Assert.Equal([removing, .. ServicingPresentation.Stages(ServicingMode.ChangeComponents)],
            ServicingPresentation.Stages(ServicingMode.ChangeComponents, false, true, false));
        Assert.Equal(ServicingPresentation.Stages(ServicingMode.Update), ServicingPresentation.Stages(ServicingMode.Update, false, true, false));
        Assert.Equal(removing, ServicingPresentation.Stages(ServicingMode.Update, false, true, true)[0]);
        // The install stage is appended last for Install but is absent for ChangeInstallation with
        // the same flags.
        Assert.Equal(installing, ServicingPresentation.Stages(ServicingMode.Install, true, false, true)[^1]);
        Assert.DoesNotContain(installing, ServicingPresentation.Stages(ServicingMode.ChangeInstallation, true, false, true));
        // StageLabel rewrites the generic verification stage for Repair.
        Assert.Equal("Verifying repaired files and integration", ServicingPresentation.StageLabel(ServicingMode.Repair, "Verifying installation"));
    }

    [Fact]
    public void ReadyAndCompletedComponentsListTheCodeRowOutsideAChange()
    {
        // With the same flag, Install lists three ready rows and ChangeInstallation two.
        Assert.Equal(3, ServicingPresentation.ReadyComponents(ServicingMode.Install, true).Count);
        Assert.Equal(2, ServicingPresentation.ReadyComponents(ServicingMode.ChangeInstallation, true).Count);
        // Uninstall's first row reports the folder that was removed.
        Assert.Equal("Removed from /opt/legends", ServicingPresentation.Components("/opt/legends", "/games", false, ServicingMode.Uninstall)[0].Detail);
        Assert.Equal(2, ServicingPresentation.Components("/opt/legends", "/games", true, ServicingMode.ChangeInstallation).Count);
        Assert.Equal("Product Folder", ServicingPresentation.Components("/opt/legends", "/games", false, ServicingMode.Repair)[0].Heading);
        // CompletionStatus adds the finish instruction after the given text, separated by one
        // space.
        Assert.Equal("Done. Click Finish to exit.", ServicingPresentation.CompletionStatus(ServicingMode.ChangeComponents, "Done."));
    }
}
