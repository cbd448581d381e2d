/*
 * Finds an installed package by a fixed identity name and decides whether a migration is needed by
 * hashing two strings: the installed package's publisher and the signer subject of a new installer
 * file. It then installs, uninstalls and launches packages through PackageManager. ComparePackages
 * goes through HasCertificateChanged to GetPublisherHash, so the two strings must hash alike to
 * count as the same publisher. Install and uninstall await the deployment operation, swallow the
 * exception the await raises, and turn the final AsyncStatus into true or false. Other failures
 * are logged and rethrown.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using CruiseControlMigrationUI.Contracts;
using CruiseControlMigrationUI.Utils;
using Serilog;
using Windows.ApplicationModel;
using Windows.ApplicationModel.Core;
using Windows.Foundation;
using Windows.Management.Deployment;

namespace CruiseControlMigrationUI.Services;

public class PackageService : IPackageService
{
    private static readonly ILogger _log = Logging.ClassLogger<PackageService>();
    /// <summary>
    /// Returns true when the publisher hash of the installed package differs from the hash of the
    /// new file's signer subject, so an unchanged signer means no migration.
    /// </summary>
    public bool ComparePackages(Package existingPackage, string newInstallPath)
    {
        using var _ = Logging.MethodContext(_log, "Compare Packages", true);
        var certificateOfNewInstall = X509Certificate.CreateFromSignedFile(newInstallPath);
        PrintCertificate(certificateOfNewInstall);
        var migrate = HasCertificateChanged(existingPackage, certificateOfNewInstall);
        _log.Information($"Migration required: {migrate}");
        return migrate;
    }

    public Package? FindCruiseControlPackage()
    {
        using var _ = Logging.MethodContext(_log, "FindCruiseControlPackage", true);
        try
        {
            // Takes the first package whose identity name matches exactly; when none is installed
            // the result is null and nothing is printed.
            var cc = GetPackages().FirstOrDefault(o => o.Id.Name == "FenveRa.CruiseControl");
            if (cc != null) PrintPackage(cc);
            return cc;
        }
        catch (Exception e)
        {
            _log.Error(e, "Unable to find Cruise Control package");
            throw;
        }
    }

    public string GetPackageVersion(Package pkg)
    {
        return $"{pkg.Id.Version.Major}.{pkg.Id.Version.Minor}.{pkg.Id.Version.Build}.{pkg.Id.Version.Revision}";
    }

    public async Task<bool> InstallPackageAsync(string path)
    {
        using var _ = Logging.MethodContext(_log, "InstallPackage", true);
        try
        {
            _log.Debug("path = " + path);
            var packageUri = new Uri(path);
            var packageManager = new PackageManager();
            // Dependencies are expected in a Dependencies\x86 folder beside the package file, so
            // for C:\dl\app.msix this is C:\dl\Dependencies\x86. A missing folder makes GetFiles
            // throw, which the outer catch logs and rethrows.
            var folderPath = Path.Combine(Path.GetDirectoryName(path)!, "Dependencies", "x86");
            var dependencies = Directory.GetFiles(folderPath);
            var dependencyList = new List<Uri>();
            // Every file in that folder, whatever its type, is passed as a dependency URI.
            dependencies.ToList().ForEach(file => { dependencyList.Add(new Uri(file)); });
            var deploymentOperation = packageManager.AddPackageAsync(packageUri, dependencyList, DeploymentOptions.None);

            // Awaiting first ensures Status is final before the checks below read it. A failed
            // operation throws when awaited, so that is caught here and the Error check reports it.
            try
            {
                await deploymentOperation;
            }
            catch (Exception)
            {
            }
            if (deploymentOperation.Status == AsyncStatus.Error)
            {
                // GetResults is read only on the Error branch, where it supplies the deployment
                // error text that is logged next to the operation's error code.
                var deploymentResult = deploymentOperation.GetResults();
                _log.Error("Error code: {0}", deploymentOperation.ErrorCode);
                _log.Error("Error text: {0}", deploymentResult.ErrorText);
                return false;
            }

            if (deploymentOperation.Status == AsyncStatus.Canceled)
            {
                _log.Error("Installation canceled");
                return false;
            }

            // Only Completed counts as success; any status other than Error, Canceled and
            // Completed falls through to the unknown-status result of false.
            if (deploymentOperation.Status == AsyncStatus.Completed)
            {
                _log.Information("Installation succeeded");
                return true;
            }
            _log.Error("Installation status unknown");
            return false;
        }
        catch (Exception e)
        {
            _log.Error(e, "Unable to install new package version");
            throw;
        }
    }

    public async Task<bool> UninstallPackageAsync(Package pkg)
    {
        using var _ = Logging.MethodContext(_log, "UninstallPackage", true);
        try
        {
            _log.Debug("pkg.Id.FullName = " + pkg.Id.FullName);
            var packageManager = new PackageManager();
            // Removal is by full name, which includes version and architecture, so only that exact
            // installed package is targeted.
            var deploymentOperation = packageManager.RemovePackageAsync(pkg.Id.FullName);
            // A failed removal throws when awaited, so that is caught here and the Error check
            // reports it.
            try
            {
                await deploymentOperation;
            }
            catch (Exception)
            {
            }
            if (deploymentOperation.Status == AsyncStatus.Error)
            {
                var deploymentResult = deploymentOperation.GetResults();
                _log.Error("Error code: {0}", deploymentOperation.ErrorCode);
                _log.Error("Error text: {0}", deploymentResult.ErrorText);
                return false;
            }

            if (deploymentOperation.Status == AsyncStatus.Canceled)
            {
                _log.Error("Uninstall canceled");
                return false;
            }

            if (deploymentOperation.Status == AsyncStatus.Completed)
            {
                _log.Information("Uninstall succeeded");
                return true;
            }
            _log.Error("Uninstall status unknown");
            return false;
        }
        catch (Exception e)
        {
            _log.Error(e, "Unable to uninstall old package version");
            throw;
        }
    }

    public async Task LaunchPackageAsync(Package pkg)
    {
        using var _ = Logging.MethodContext(_log, "LaunchPackage", true);
        try
        {
            // The first app list entry is launched; an empty list makes First throw, and that is
            // logged and rethrown.
            var appListEntries = await pkg.GetAppListEntriesAsync();
            await appListEntries.First().LaunchAsync();
        }
        catch (Exception e)
        {
            _log.Error(e, "Unable to launch the new version");
            throw;
        }
    }

    public string GetLocalStatePath(Package pkg)
    {
        using var _ = Logging.MethodContext(_log, "GetLocalStatePath", true);
        // Builds the path without checking that it exists, so for family name X it yields
        // %LOCALAPPDATA%\Packages\X\LocalState.
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Packages", pkg.Id.FamilyName, "LocalState");
    }


    private static List<Package> GetPackages()
    {
        using var _ = Logging.MethodContext(_log, "GetPackages", true);
        try
        {
            var packageManager = new PackageManager();
            // Copies the found packages into a list, so the caller queries a finished collection
            // rather than a live enumeration.
            return packageManager.FindPackagesForUser("").ToList();
        }
        catch (Exception e)
        {
            _log.Error(e, "Unable to get the list of installed packages");
            throw;
        }
    }

    private static void PrintPackage(Package pkg)
    {
        _log.Debug("Found " + pkg.Id.FamilyName + " - version " + GetPackageVersionString(pkg));
        _log.Debug("PublisherDisplayName = " + pkg.PublisherDisplayName);
        _log.Debug("Publisher = " + pkg.Id.Publisher);
        _log.Debug("PublisherId = " + pkg.Id.PublisherId);
        // Logs the locally computed hash beside PublisherId, so the two values can be compared in
        // the log.
        _log.Debug("PublisherHash = " + GetPublisherHash(pkg.Id.Publisher));
    }

    private static void PrintCertificate(X509Certificate certificateOfNewInstall)
    {
        _log.Debug("Issuer = " + certificateOfNewInstall.Issuer);
        _log.Debug("Subject = " + certificateOfNewInstall.Subject);
        _log.Debug("HashString = " + certificateOfNewInstall.GetCertHashString());
        _log.Debug($"HashInt = {certificateOfNewInstall.GetHashCode()}");
        _log.Debug("EffectiveDate = " + certificateOfNewInstall.GetEffectiveDateString());
        _log.Debug("SerialNumber = " + certificateOfNewInstall.GetSerialNumberString());
        // Hashing the subject gives the value that HasCertificateChanged compares against the
        // installed package's publisher hash.
        _log.Debug("PublisherHash = " + GetPublisherHash(certificateOfNewInstall.Subject));
    }

    private static string GetPackageVersionString(Package pkg)
    {
        return $"{pkg.Id.Version.Major}.{pkg.Id.Version.Minor}.{pkg.Id.Version.Build}.{pkg.Id.Version.Revision}";
    }

    // Generates the publisher hash.
    //   This algorithm is taken from - https://msdn.microsoft.com/windows/uwp/packaging/how-package-identity-works-in-windows-10#publisherId_validation
    //      - 'Generating PublisherID' section
    private static string GetPublisherHash(string publisherSubject)
    {
        // Hashes the UTF-16 bytes of the subject with SHA-256, so the exact subject text, spacing
        // included, decides the result.
        using var hashAlgorithm = HashAlgorithm.Create("SHA256");
        var encodedPublisher = hashAlgorithm.ComputeHash(Encoding.Unicode.GetBytes(publisherSubject));

        // Takes the first 8 bytes as 64 binary digits, each byte padded to 8 (for example 5
        // becomes 00000101). It then appends one 0 to reach 65 bits, which split evenly into 13
        // groups of 5.
        var binaryString = string.Concat(encodedPublisher.Take(8).Select(c => Convert.ToString(c, 2).PadLeft(8, '0'))) + "0"; // PadRight 0 because we are taking 65 bits;

        // Each 5-bit group, worth 0 to 31, picks one character from the 32-character alphabet (for
        // example 00101 gives 5 and 10000 gives G), and the 13-character result is lowercased.
        return string.Concat(Enumerable.Range(0, binaryString.Length / 5)
            .Select(i => "0123456789ABCDEFGHJKMNPQRSTVWXYZ".Substring(Convert.ToInt32(binaryString.Substring(i * 5, 5), 2), 1))).ToLower();
    }

    private static bool HasCertificateChanged(Package package, X509Certificate certificate)
    {
        var existingHash = GetPublisherHash(package.Id.Publisher);
        var newHash = GetPublisherHash(certificate.Subject);
        _log.Information("Comparing publisher hashes. Existing = " + existingHash + ".  New = " + newHash);
        // This is an ordinal string inequality, and both hashes are already lowercase, so case
        // cannot make them differ.
        return existingHash != newHash;
    }
}
