/*
 * End-to-end tests of the utility's jobs, all in the App collection, so xUnit runs them one at a
 * time against one AppHost. Some read the in-process window and view model. Others use Scenario to
 * set up an organization with a separate utility process or a fresh view model, then check
 * packages, files and uploads on disk. The status-display test changes the shared view model's
 * status and puts it back afterwards.
 */
using CruiseControlMigrationUI.Enums;

using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

using Xunit;

namespace CruiseControlMigrationUI.Tests;

/// <summary>One test a job of the utility.</summary>
[Collection("App")]
public class JobTests
{
    /// <summary>
    /// Nothing is installed in the shared home folder, so the in-process utility's startup check is
    /// expected to end at NotFound (4).
    /// </summary>
    [Fact]
    public async Task Start_OpensTheWindowAndShowsTheOutcomeOfTheStartupCheck()
    {
        await AppHost.Until(() => AppHost.ViewModel.MigrationItem?.Status == MigrationStatus.NotFound);

        // NotFound shows its own section and keeps the ready section hidden.
        Assert.Equal(Visibility.Visible, await AppHost.SectionVisibility("NotInstalledSection"));
        Assert.Equal(Visibility.Collapsed, await AppHost.SectionVisibility("ReadySection"));
        // The TextBlocks beside ReadySection in its parent panel are read on the UI thread; one
        // should show the utility's version and another the text Connected.
        var lines = await AppHost.OnUi(() => ((Panel)AppHost.Section("ReadySection").Parent).Children.OfType<TextBlock>().Select(line => line.Text).ToList());
        Assert.Contains(AppHost.ViewModel.UtilVersionNumber, lines);
        Assert.Contains("Connected", lines);
        Assert.True(File.Exists(Path.Combine(App.LogsFolderPath, $"log-{DateTime.Now:yyyyMMdd}.txt")));
    }

    /// <summary>
    /// A fresh view model runs its own startup check against this scenario rather than disturbing
    /// the shared one.
    /// </summary>
    [Fact]
    public async Task StartupCheck_ReachesFoundAndStopsTheRunningApp()
    {
        var scenario = Scenario.Create("Found Forestry");
        // A process stands in for the installed app; the check is expected to stop it, and using
        // disposes the handle.
        using var running = scenario.StartRunningApp();

        var viewModel = scenario.NewViewModel();

        Assert.Equal(MigrationStatus.Found, await Scenario.Settled(viewModel));
        Assert.True(running.HasExited);
        Assert.Equal("Found Forestry", viewModel.MigrationItem!.OrganizationName);
        Assert.Equal("1.0.0.0", viewModel.MigrationItem.CurrentVersionNumber);
        Assert.Equal(Path.Combine(scenario.Downloads, "CruiseControl_2.0.0.0", "CruiseControl.appxbundle"), viewModel.MigrationItem.NewInstallPath);
    }

    /// <summary>
    /// Runs the utility as its own process, so it can exit when done and its console output can be
    /// read.
    /// </summary>
    [Fact]
    public async Task Migrate_MovesTheDataIntoTheNewPackageAndLaunchesIt()
    {
        var scenario = Scenario.Create("Migrate Forestry");
        using var app = scenario.StartApp();

        // The user clicks Migrate once the ready view shows; the utility exits when done.
        try
        {
            await AppHost.Until(() =>
            {
                // xdotool moves the pointer to (60, 245) on the X display and clicks; each try
                // then waits up to 2 seconds for the app to exit, within 120 seconds in all.
                System.Diagnostics.Process.Start("xdotool", "mousemove 60 245 click 1").WaitForExit();
                return app.WaitForExit(2000);
            }, 120);
        }
        finally
        {
            // Kill runs whatever the outcome, so no utility process outlives the test.
            app.Kill();
        }

        Assert.Contains("Launched FenveRa.CruiseControl_2.0.0.0_neutral__", app.StandardOutput.ReadToEnd());
        // The old package folder is gone, its Map Imports file and database sit in the new
        // package's LocalState, and exactly one BACKUP_ zip reached the admin folder.
        Assert.False(Directory.Exists(scenario.OldPackageFolder));
        Assert.Equal("map", File.ReadAllText(Path.Combine(scenario.NewPackageFolder, "LocalState", "Map Imports", "a", "map.txt")));
        Assert.True(File.Exists(Path.Combine(scenario.NewPackageFolder, "LocalState", "CRUISE_CONTROL_SL_DB.sqlite")));
        Assert.Single(Directory.GetFiles(scenario.AdminFolder, "BACKUP_*.zip"));
    }

    /// <summary>
    /// Drives the shared view model on the UI thread and checks which section shows for each
    /// status.
    /// </summary>
    [Fact]
    public async Task StatusDisplay_ShowsTheSectionOfTheStatusWithProgressAndError()
    {
        var viewModel = AppHost.ViewModel;
        var status = viewModel.MigrationItem!.Status;
        try
        {
            var progress = await AppHost.OnUi(() =>
            {
                // StepOne (12) is a copying-files status, so CopyingFilesSection should show, and
                // its second child, a progress bar, should follow OperationProgress.
                viewModel.MigrationItem.Status = MigrationStatus.StepOne;
                viewModel.OperationProgress = 42;
                return ((ProgressBar)((StackPanel)AppHost.Section("CopyingFilesSection")).Children[1]).Value;
            });
            Assert.Equal(42, progress);
            Assert.Equal(Visibility.Visible, await AppHost.SectionVisibility("CopyingFilesSection"));
            Assert.Equal(Visibility.Collapsed, await AppHost.SectionVisibility("NotInstalledSection"));

            var message = await AppHost.OnUi(() =>
            {
                // Error (2) should hide the copying section and show ErrorSection, whose second
                // child holds ErrorMessage.
                viewModel.MigrationItem.Status = MigrationStatus.Error;
                viewModel.ErrorMessage = "Disk failed";
                return ((TextBlock)((StackPanel)AppHost.Section("ErrorSection")).Children[1]).Text;
            });
            Assert.Equal("Disk failed", message);
            Assert.Equal(Visibility.Visible, await AppHost.SectionVisibility("ErrorSection"));
            Assert.Equal(Visibility.Collapsed, await AppHost.SectionVisibility("CopyingFilesSection"));
        }
        finally
        {
            // Restores the status read at the start, so later tests in the collection see it
            // unchanged.
            await AppHost.OnUi(() => viewModel.MigrationItem.Status = status);
        }
    }

    [Fact]
    public async Task ErrorLogUpload_SendsTheDaysLogWithTheServersMessage()
    {
        var scenario = Scenario.Create("Unreleased Forestry", released: false);
        using var app = scenario.StartApp();

        var expected = "No version of application 1 is released to organization Unreleased Forestry";
        try
        {
            await AppHost.Until(() => Directory.GetFiles(AppHost.ErrorLogs, "Unreleased Forestry_*.txt")
                .Any(file => File.ReadAllText(file).Contains(expected)));
        }
        finally
        {
            // Kill runs whatever the outcome, so the utility process does not outlive the test.
            app.Kill();
        }
    }
}
