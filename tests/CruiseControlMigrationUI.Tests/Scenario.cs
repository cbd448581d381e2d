using System.Data.SQLite;
using System.Diagnostics;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json.Nodes;

using CruiseControlMigrationUI.Contracts;
using CruiseControlMigrationUI.Enums;
using CruiseControlMigrationUI.ViewModels;

using Microsoft.Extensions.Configuration;

namespace CruiseControlMigrationUI.Tests;

/// <summary>
/// One user's machine: a home folder with the old package installed, its data in LocalState, and
/// the new version released to the organization on the ShareFile folder and the admin service.
/// </summary>
public sealed class Scenario
{
    private const string PackageName = "FenveRa.CruiseControl";
    private const string OldPublisher = "CN=Old Publisher";
    private const string NewPublisher = "CN=New Publisher";
    /// <summary>
    /// One certificate per publisher name, kept for the whole run, so every bundle from the same
    /// publisher carries identical PEM text.
    /// </summary>
    private static readonly Dictionary<string, string> Certificates = new();

    public string Organization { get; }
    public string Home { get; }
    public string Downloads => Path.Combine(Home, "Downloads");
    public string PackagesFolder => Path.Combine(Home, ".local", "share", "Packages");
    /// <summary>
    /// The folder suffix comes from the publisher, so the old and new package folders differ only
    /// when the publishers differ.
    /// </summary>
    public string OldPackageFolder => Path.Combine(PackagesFolder, $"{PackageName}_{PublisherId(OldPublisher)}");
    public string NewPackageFolder => Path.Combine(PackagesFolder, $"{PackageName}_{PublisherId(NewPublisher)}");
    public string AdminFolder => Path.Combine(AppHost.ShareFileRoot, "Organizations", Organization, "ADMIN");

    private Scenario(string organization)
    {
        Organization = organization;
        // Each scenario gets a fresh home under a new temporary folder, so users never share
        // files.
        Home = Directory.CreateTempSubdirectory("ccm-home-").FullName;
    }

    public static Scenario Create(string organization, string installedVersion = "1.0.0.0", bool samePublisher = false,
        bool released = true, bool organizationFolder = true)
    {
        var scenario = new Scenario(organization);
        var localState = Path.Combine(scenario.OldPackageFolder, "LocalState");
        Directory.CreateDirectory(Path.Combine(localState, "Map Imports", "a"));
        // The installed bundle is always signed by the old publisher; only its version varies.
        File.WriteAllText(Path.Combine(scenario.OldPackageFolder, "CruiseControl.appxbundle"), Bundle(installedVersion, OldPublisher));
        File.WriteAllText(Path.Combine(localState, "Map Imports", "a", "map.txt"), "map");
        using (var connection = new SQLiteConnection("Data Source=" + Path.Combine(localState, "CRUISE_CONTROL_SL_DB.sqlite")))
        {
            connection.Open();
            // The database holds one row naming the organization in SL_ADMINISTRATIVE.
            using var create = new SQLiteCommand("create table SL_ADMINISTRATIVE (ORGANIZATION_NAME text)", connection);
            create.ExecuteNonQuery();
            using var insert = new SQLiteCommand("insert into SL_ADMINISTRATIVE (ORGANIZATION_NAME) values (@name)", connection);
            insert.Parameters.AddWithValue("@name", organization);
            insert.ExecuteNonQuery();
        }

        if (released)
        {
            var release = Directory.CreateTempSubdirectory("ccm-release-").FullName;
            Directory.CreateDirectory(Path.Combine(release, "Dependencies", "x86"));
            File.WriteAllText(Path.Combine(release, "Dependencies", "x86", "Runtime.appx"), "dependency");
            // When samePublisher is true, the release is signed by the old publisher instead of
            // the new one.
            File.WriteAllText(Path.Combine(release, "CruiseControl.appxbundle"), Bundle("2.0.0.0", samePublisher ? OldPublisher : NewPublisher));
            var zip = Path.Combine(AppHost.ShareFileRoot, "Releases", organization, "CruiseControl_2.0.0.0.zip");
            Directory.CreateDirectory(Path.GetDirectoryName(zip)!);
            ZipFile.CreateFromDirectory(release, zip);

            // Existing entries are kept, so releases from earlier scenarios stay listed alongside
            // this one.
            var versions = JsonNode.Parse(File.ReadAllText(AppHost.VersionsFile))!.AsArray();
            versions.Add(new JsonObject
            {
                ["ApplicationId"] = 1,
                ["VersionNumber"] = "2.0.0.0",
                ["SharefileCloudApiUrl"] = new Uri(zip).AbsoluteUri,
                ["Organizations"] = new JsonArray(organization)
            });
            File.WriteAllText(AppHost.VersionsFile, versions.ToJsonString());
        }

        if (organizationFolder)
        {
            Directory.CreateDirectory(scenario.AdminFolder);
        }

        return scenario;
    }

    /// <summary>A view model made as the App makes its own, for this user.</summary>
    public MainViewModel NewViewModel()
    {
        // HOME is set before the view model is built, so its startup runs against this user's
        // home.
        Environment.SetEnvironmentVariable("HOME", Home);
        var viewModel = new MainViewModel(App.GetService<IPackageService>(), App.GetService<IFileService>(),
            App.GetService<IConfiguration>(), App.GetService<IShareFileService>());
        // The dispatcher is borrowed from the host's own view model.
        viewModel.VMDispatcher = AppHost.ViewModel.VMDispatcher;
        return viewModel;
    }

    /// <summary>The startup check's outcome, once it has one.</summary>
    public static async Task<int> Settled(MainViewModel viewModel)
    {
        // Start and DownloadingUpgrade are the only states treated as not yet settled; any other
        // status ends the wait.
        await AppHost.Until(() => viewModel.MigrationItem!.Status is not (MigrationStatus.Start or MigrationStatus.DownloadingUpgrade));
        return viewModel.MigrationItem!.Status;
    }

    /// <summary>The utility as its own program, for this user.</summary>
    public Process StartApp()
    {
        var start = new ProcessStartInfo("dotnet", [Path.Combine(AppContext.BaseDirectory, "CruiseControlMigrationUI.dll")])
        {
            RedirectStandardOutput = true
        };
        // Host settings are passed in as environment variables.
        foreach (var (name, value) in AppHost.Settings)
        {
            start.Environment[name] = value;
        }

        // HOME is assigned after the settings loop, so this user's home wins even if the settings
        // carry a HOME value.
        start.Environment["HOME"] = Home;
        return Process.Start(start)!;
    }

    /// <summary>A running program whose executable is named "Cruise Control.exe".</summary>
    public Process StartRunningApp()
    {
        var executable = Path.Combine(Home, "Cruise Control.exe");
        // A copy of sleep, given read and execute permission for the user, runs for 600 seconds
        // under the expected process name.
        File.Copy("/bin/sleep", executable);
        File.SetUnixFileMode(executable, UnixFileMode.UserRead | UnixFileMode.UserExecute);
        return Process.Start(executable, "600");
    }

    private static string PublisherId(string publisher) =>
        Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(publisher)))[..13];

    private static string Bundle(string version, string publisher)
    {
        if (!Certificates.TryGetValue(publisher, out var pem))
        {
            using var key = RSA.Create(2048);
            var request = new CertificateRequest(publisher, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            // The certificate is valid from a day ago to a year ahead, so it is already valid at
            // creation.
            using var certificate = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1));
            Certificates[publisher] = pem = certificate.ExportCertificatePem();
        }

        // The bundle is three parts on separate lines: the package name, the version, and the
        // certificate PEM.
        return $"Name={PackageName}\nVersion={version}\n{pem}\n";
    }
}
