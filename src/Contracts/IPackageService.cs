/*
 * Declares the package jobs: finding the installed package, comparing it with a new bundle,
 * reading its version and local-state folder, and installing, removing or launching it.
 */
using Windows.ApplicationModel;

namespace CruiseControlMigrationUI.Contracts;

public interface IPackageService
{
    bool ComparePackages(Package existingPackage, string newInstallPath);
    Package? FindCruiseControlPackage();
    string GetPackageVersion(Package pkg);
    Task<bool> InstallPackageAsync(string path);
    Task<bool> UninstallPackageAsync(Package pkg);
    Task LaunchPackageAsync(Package pkg);
    string GetLocalStatePath(Package pkg);
}
