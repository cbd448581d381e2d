/*
 * Checks the rules the migration depends on. It covers the status-to-section converters, the
 * startup check's outcome for each installed version and publisher, and the failure paths of a
 * migration. It also covers the copy that rewrites the Updates folder and the contents of the
 * backup zip. Each scenario test builds its own user with Scenario.Create, waits for the startup
 * check through Scenario.Settled, then drives MigrateAsync or a FileService call directly.
 */
using System.IO.Compression;

using CruiseControlMigrationUI.Converters;
using CruiseControlMigrationUI.Enums;
using CruiseControlMigrationUI.Services;

using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Data;

using Xunit;

namespace CruiseControlMigrationUI.Tests;

/// <summary>The rules, branches and error paths that the jobs rest on.</summary>
[Collection("App")]
public class RuleTests
{
    [Fact]
    public void Converters_ShowExactlyOneSectionForEveryStatus()
    {
        // All eight section converters are listed together, so each status can be checked against
        // every section at once.
        IValueConverter[] converters =
        [
            new MigrationStatusActiveVisibility(), new MigrationStatusCopyingFilesVisibilityConverter(),
            new MigrationErrorVisibilityConverter(), new MigrationAdditionalSpaceRequiredVisibilityConverter(),
            new MigrationNotInstalledVisibilityConverter(), new MigrationNotNeededVisibilityConverter(),
            new MigrationCompleteVisibilityConverter(), new MigrationFoundVisibilityConverter()
        ];

        // Every public field of MigrationStatus is read as an int value, so a newly added status
        // is checked without editing this test.
        foreach (var field in typeof(MigrationStatus).GetFields())
        {
            var status = (int)field.GetValue(null)!;
            // The count of converters that return Visible must be exactly 1: zero would leave the
            // screen empty, and two would stack sections. The field name is the failure message.
            Assert.True(1 == converters.Count(c => (Visibility)c.Convert(status, typeof(Visibility), null, "") == Visibility.Visible), field.Name);
        }

        // A null status, before any item exists, must hide every section.
        Assert.All(converters, c => Assert.Equal(Visibility.Collapsed, c.Convert(null, typeof(Visibility), null, "")));
    }

    [Theory]
    [InlineData("Current Forestry", "2.0.0.0", false)]
    [InlineData("Newer Forestry", "10.0.0.0", false)]
    [InlineData("Same Publisher Forestry", "1.0.0.0", true)]
    public async Task StartupCheck_NeedsNoUpgrade_WhenInstalledIsNotOlderOrPublisherIsTheSame(string organization, string installedVersion, bool samePublisher)
    {
        // The organization name differs per case, so each case gets its own release entry and its
        // own share folders.
        var scenario = Scenario.Create(organization, installedVersion, samePublisher);

        var viewModel = scenario.NewViewModel();

        Assert.Equal(MigrationStatus.NoUpgradeRequired, await Scenario.Settled(viewModel));
    }

    [Theory]
    [InlineData(true, "Error uninstalling")]
    [InlineData(false, "Error installing")]
    public async Task Migrate_EndsInError_WhenUninstallOrInstallFails(bool uninstallFails, string message)
    {
        // The organization becomes "Forestry uninstalling" or "Forestry installing", which keeps
        // the two cases apart.
        var scenario = Scenario.Create(message.Replace("Error", "Forestry"));
        var viewModel = scenario.NewViewModel();
        // Found is awaited first, so the deletion below lands after the download has finished.
        Assert.Equal(MigrationStatus.Found, await Scenario.Settled(viewModel));
        // The package is gone from the user's packages, or the downloaded bundle is gone.
        File.Delete(uninstallFails ? Path.Combine(scenario.OldPackageFolder, "CruiseControl.appxbundle") : viewModel.MigrationItem!.NewInstallPath);

        await viewModel.MigrateAsync();

        Assert.Equal(MigrationStatus.Error, viewModel.MigrationItem!.Status);
        Assert.StartsWith(message, viewModel.ErrorMessage);
        // A failed migration must leave no folder for the new package behind.
        Assert.False(Directory.Exists(scenario.NewPackageFolder));
        // The uploads have let go of the backup zip and the day's log.
        File.Open(Directory.GetFiles(scenario.Downloads, "BACKUP_*.zip").Single(), FileMode.Open, FileAccess.ReadWrite, FileShare.None).Dispose();
        File.Open(Path.Combine(App.LogsFolderPath, $"log-{DateTime.Now:yyyyMMdd}.txt"), FileMode.Open, FileAccess.ReadWrite, FileShare.None).Dispose();
    }

    [Fact]
    public async Task Migrate_StopsBeforeUninstalling_WhenTheOrganizationFolderIsMissing()
    {
        // Without the organization folder, AdminFolder is never created on the share.
        var scenario = Scenario.Create("Missing Folder Forestry", organizationFolder: false);
        var viewModel = scenario.NewViewModel();
        Assert.Equal(MigrationStatus.Found, await Scenario.Settled(viewModel));

        await viewModel.MigrateAsync();

        Assert.Equal(MigrationStatus.Error, viewModel.MigrationItem!.Status);
        // The old bundle still being there shows that the uninstall never ran.
        Assert.True(File.Exists(Path.Combine(scenario.OldPackageFolder, "CruiseControl.appxbundle")));
    }

    [Fact]
    public async Task Copy_ReplacesTheUpdatesFolderWithAppliedUpdatesAndUpdateTxt()
    {
        // The source folder is named LocalState, like the package data folder.
        var source = Path.Combine(Directory.CreateTempSubdirectory().FullName, "LocalState");
        Directory.CreateDirectory(Path.Combine(source, "Updates", "Pending"));
        File.WriteAllText(Path.Combine(source, "Updates", "Pending", "update.bin"), "update");
        File.WriteAllText(Path.Combine(source, "settings.json"), "{}");
        var destination = Directory.CreateTempSubdirectory().FullName;

        await new FileService().CopyFolderAsync(source, destination, new Progress<double>());

        // The Pending subfolder and its file must not reach the destination; only Applied Updates
        // and update.txt stand in Updates.
        Assert.Equal(["Applied Updates"], Directory.GetDirectories(Path.Combine(destination, "Updates")).Select(Path.GetFileName));
        Assert.Equal(["update.txt"], Directory.GetFiles(Path.Combine(destination, "Updates")).Select(Path.GetFileName));
        // Order makes the comparison independent of the file system's listing order.
        Assert.Equal(["settings.json", "Updates"], Directory.GetFileSystemEntries(destination).Select(Path.GetFileName).Order());
    }

    [Fact]
    public async Task BackupZip_HoldsTheDatabasesAndDataFoldersOnly()
    {
        // With no release, the scenario only lays out the old package's data.
        var scenario = Scenario.Create("Backup Forestry", released: false);
        var localState = Path.Combine(scenario.OldPackageFolder, "LocalState");
        File.WriteAllText(Path.Combine(localState, "SL_ONPOINT.sqlite"), "onpoint");
        File.WriteAllText(Path.Combine(localState, "notes.txt"), "skipped");
        Directory.CreateDirectory(Path.Combine(localState, "Templates"));
        File.WriteAllText(Path.Combine(localState, "Templates", "t.xml"), "template");
        Directory.CreateDirectory(Path.Combine(localState, "Updates"));
        File.WriteAllText(Path.Combine(localState, "Updates", "u.bin"), "skipped");
        // HOME points at this scenario, so Downloads resolves to its own folder.
        Environment.SetEnvironmentVariable("HOME", scenario.Home);

        var zipName = await new FileService().PrepareCloudBackupAsync(localState, new Progress<double>());

        using var zip = ZipFile.OpenRead(Path.Combine(scenario.Downloads, zipName));
        // Directory entries appear with a trailing slash. notes.txt and everything under Updates
        // must be left out.
        Assert.Equal(
            ["CRUISE_CONTROL_SL_DB.sqlite", "Map Imports/", "Map Imports/a/", "Map Imports/a/map.txt", "SL_ONPOINT.sqlite", "Templates/", "Templates/t.xml"],
            zip.Entries.Select(e => e.FullName).Order(StringComparer.Ordinal));
    }
}
