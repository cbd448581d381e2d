// Stand-in for the Windows host's package deployment (Windows.Management.Deployment), which Uno
// does not implement. Installed packages live in <LocalApplicationData>/Packages/<FamilyName>/,
// each holding its bundle and LocalState/. A failed deployment ends with Status Error, ErrorCode
// and ErrorText set, and awaiting it throws, as on Windows.
using System.Runtime.CompilerServices;
using Windows.ApplicationModel;
using Windows.Foundation;

namespace Windows.Management.Deployment;

public class PackageManager
{
    private static string PackagesFolder =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "Packages");

    /// <summary>
    /// userSecurityId is ignored in this stub: every package under the Packages folder is listed,
    /// whereas Windows lists the named user's packages, or the current user's for an empty id.
    /// </summary>
    public IEnumerable<Package> FindPackagesForUser(string userSecurityId) =>
        (Directory.Exists(PackagesFolder) ? Directory.GetDirectories(PackagesFolder) : [])
            .SelectMany(folder => Directory.GetFiles(folder, "*.appxbundle").Take(1))
            .Select(Package.FromBundle)
            .ToList();

    /// <summary>
    /// deploymentOptions is ignored here, and any version replaces the family's bundle; Windows
    /// applies the options and refuses a lower version over a higher one unless told otherwise.
    /// </summary>
    public DeploymentOperation AddPackageAsync(Uri packageUri, IEnumerable<Uri> dependencyPackageUris, DeploymentOptions deploymentOptions) =>
        new(() =>
        {
            var missing = dependencyPackageUris.FirstOrDefault(uri => !File.Exists(uri.LocalPath));
            if (missing != null)
            {
                throw new FileNotFoundException("Dependency not found: " + missing.LocalPath);
            }

            var folder = Path.Combine(PackagesFolder, Package.FromBundle(packageUri.LocalPath).Id.FamilyName);
            Directory.CreateDirectory(Path.Combine(folder, "LocalState"));
            foreach (var oldBundle in Directory.GetFiles(folder, "*.appxbundle"))
            {
                File.Delete(oldBundle);
            }
            File.Copy(packageUri.LocalPath, Path.Combine(folder, Path.GetFileName(packageUri.LocalPath)));
        });

    public DeploymentOperation RemovePackageAsync(string packageFullName) =>
        new(() =>
        {
            var package = FindPackagesForUser("").FirstOrDefault(p => p.Id.FullName == packageFullName)
                          ?? throw new InvalidOperationException("Package not found: " + packageFullName);
            Directory.Delete(Path.Combine(PackagesFolder, package.Id.FamilyName), true);
        });
}

public class DeploymentResult
{
    public string ErrorText { get; internal set; } = "";
}

/// <summary>The running deployment: awaitable, and Status is final once awaited or failed.</summary>
public class DeploymentOperation
{
    private readonly Task _task;
    private readonly DeploymentResult _result = new();

    internal DeploymentOperation(Action deploy)
    {
        _task = Task.Run(() =>
        {
            try
            {
                deploy();
                Status = AsyncStatus.Completed;
            }
            catch (Exception e)
            {
                ErrorCode = e;
                _result.ErrorText = e.Message;
                Status = AsyncStatus.Error;
                throw;
            }
        });
    }

    public AsyncStatus Status { get; private set; } = AsyncStatus.Started;

    public Exception? ErrorCode { get; private set; }

    public DeploymentResult GetResults() => _result;

    public TaskAwaiter GetAwaiter() => _task.GetAwaiter();
}
