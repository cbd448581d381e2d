// Stand-in for the Windows host's user folders (Windows.Storage.UserDataPaths), which Uno does
// not implement: the Downloads folder in the home folder.
namespace Windows.Storage;

public sealed class UserDataPaths
{
    public string Downloads { get; } = Directory.CreateDirectory(
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads")).FullName;

    public static UserDataPaths GetDefault() => new();
}
