/*
 * Declares the file-sharing account's jobs: sign-in, uploading a migration backup or a log file,
 * and downloading a URI into a stream.
 */
namespace CruiseControlMigrationUI.Contracts;

public interface IShareFileService
{
    Task Login();
    Task<bool> UploadMigrationBackupAsync(string filePath, string fileName, string organizationName, IProgress<double> progress);
    Task<bool> UploadLogFileAsync(string filePath, string fileName);
    Task DownloadStreamByUriAsync(string uri, Stream stream, IProgress<double> progress);
}
