/*
 * Holds the state of one migration as observable properties, and every setter goes through
 * SetProperty so bound views are notified only when a value actually changes.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Windows.ApplicationModel;

namespace CruiseControlMigrationUI.Models;

public class Migration : ObservableObject
{
    private Package? currentPackage;
    private string? newInstallPath;
    private string? _currentVersionNumber;
    private string? _newVersionNumber;
    private string? organizationName;
    private string localStateFolder;
    /// <summary>
    /// Status keeps a MigrationStatus value as a plain int, which is the shape the visibility
    /// converters test for with is int.
    /// </summary>
    private int status;
    private bool cloudBackup;

    /// <summary>
    /// The getter hands back the nullable backing field through a non-nullable type, so it returns
    /// null until a package is assigned.
    /// </summary>
    public Package CurrentPackage
    {
        get => currentPackage;
        set => SetProperty(ref currentPackage, value);
    }

    public string NewInstallPath
    {
        get => newInstallPath;
        set => SetProperty(ref newInstallPath, value);
    }

    public string? CurrentVersionNumber
    {
        get => _currentVersionNumber;
        set => SetProperty(ref _currentVersionNumber, value);
    }

    public string? NewVersionNumber
    {
        get => _newVersionNumber;
        set => SetProperty(ref _newVersionNumber, value);
    }

    public string OrganizationName
    {
        get => organizationName;
        set => SetProperty(ref organizationName, value);
    }

    public string LocalStateFolder
    {
        get => localStateFolder;
        set => SetProperty(ref localStateFolder, value);
    }

    public int Status
    {
        get => status;
        set => SetProperty(ref status, value);
    }

    public bool CloudBackup
    {
        get => cloudBackup;
        set => SetProperty(ref cloudBackup, value);
    }
}
