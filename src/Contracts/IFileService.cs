/*
 * Declares the file jobs of a migration: telling UNC paths apart, reading free space, and copying
 * or backing up a folder with progress.
 */
namespace CruiseControlMigrationUI.Contracts;

public interface IFileService
{
    bool IsUncPath(string path);
    long QueryAvailableSpace(string existingDataFolder);
    Task CopyFolderAsync(string sourceFolderPath, string destinationFolderPath, IProgress<double> progress);
    Task<string> PrepareCloudBackupAsync(string sourceFolderPath, IProgress<double> progress);
}
