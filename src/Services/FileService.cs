/*
 * Backs up and migrates an app's local data folder: it checks paths and disk space, copies folder
 * trees, and packs chosen files and folders into a timestamped zip in the user's Downloads folder.
 * The copy and zip each come in a synchronous form and an async form that reports a percentage
 * through IProgress<double>. The async forms share two instance counters. CopyFolderAsync sets the
 * total to the source's file count and resets the processed count. CopyDirectoryAsync and
 * AddToZipEntryAsync advance the processed count, and ZipCriticalFilesAsync adds its folders to
 * the total and clears both counters when it finishes. Every method runs inside a MethodContext
 * logging scope, and most failures are logged and rethrown; only the PrepareCloudBackup methods
 * turn them into a null result.
 */
using System.IO.Compression;
using CruiseControlMigrationUI.Contracts;
using Windows.Storage;
using static CruiseControlMigrationUI.Utils.Logging;
using ILogger = Serilog.ILogger;

namespace CruiseControlMigrationUI.Services;

public class FileService : IFileService
{
    /// <summary>
    /// One static logger serves every instance, and all methods, including the static ones, write
    /// through it.
    /// </summary>
    private static readonly ILogger _log = ClassLogger<FileService>();

    // Reporting progress to UI
    private int _totalFiles;
    /// <summary>
    /// These counters are shared by CopyFolderAsync, CopyDirectoryAsync, ZipCriticalFilesAsync and
    /// AddToZipEntryAsync, so calls that overlap on one instance update the same counters.
    /// </summary>
    private int _processedFiles;

    public bool IsUncPath(string path)
    {
        using (MethodContext(_log, nameof(IsUncPath), true))
        {
            _log.Information("Checking if " + path + " is UNC");

            // Uri throws UriFormatException for a relative path. A drive path such as C:\data
            // gives a file URI with IsUnc false, while \\server\share gives true.
            var uri = new Uri(path);

            _log.Information($"{uri.IsUnc}");

            return uri.IsUnc;
        }
    }

    public long QueryAvailableSpace(string existingDataFolder)
    {
        using (MethodContext(_log, nameof(QueryAvailableSpace), true))
        {
            _log.Information("Checking disk space used for " + existingDataFolder);

            // need data folder size + 200MB free space
            long requiredSpaceBytes = GetDirectorySize(existingDataFolder) + 200000000; // 200 000 000 bytes

            // Worked example: a 1,500,000,000-byte data folder needs 1,700,000,000 bytes. With
            // 1,000,000,000 available, the method logs "free up 1,700 MB", using integer division
            // by 1,000,000, and returns 1,700,000,000.
            _log.Information("Checking disk space available for " +
                              UserDataPaths.GetDefault().Downloads);
            // Space is measured on the drive that holds Downloads, because both zip methods write
            // the backup there.
            long availableSpaceBytes =
                GetDiskSpace(GetDriveFromPath(UserDataPaths.GetDefault().Downloads));

            _log.Information($"   Required = {requiredSpaceBytes:n0} bytes");
            _log.Information($"   Available = {availableSpaceBytes:n0} bytes");

            // If GetDiskSpace finds no matching drive it returns -1, which is always below the
            // requirement, so that case reports insufficient space too.
            if (availableSpaceBytes < requiredSpaceBytes)
            {
                _log.Error(
                    $"Insufficient available disk space to perform upgrade.  Please free up {requiredSpaceBytes / 1000000:n0} MB.");
                // A nonzero result means the full required amount, not the shortfall; 0 means
                // there is enough space.
                return requiredSpaceBytes;
            }

            return 0;
        }
    }

    public void CopyFolder(string sourceFolderPath, string destinationFolderPath)
    {
        using (MethodContext(_log, nameof(CopyFolder), true))
        {
            try
            {
                _log.Debug("sourceFolderPath = " + sourceFolderPath);
                _log.Debug("destinationFolderPath = " + destinationFolderPath);

                _log.Information("Copying from " + sourceFolderPath);
                _log.Information("          to " + destinationFolderPath);

                // Always recursive, so the whole tree is copied and existing destination files are
                // overwritten.
                CopyDirectory(sourceFolderPath, destinationFolderPath, true);

                _log.Information("Completed copy");
            }
            catch (Exception ex)
            {
                _log.Error(ex, "Unable to copy folder");
                throw;
            }
        }
    }

    public async Task CopyFolderAsync(string sourceFolderPath, string destinationFolderPath, IProgress<double> progress)
    {
        using (MethodContext(_log, nameof(CopyFolderAsync), true))
        {
            try
            {
                _log.Debug("sourceFolderPath = " + sourceFolderPath);
                _log.Debug("destinationFolderPath = " + destinationFolderPath);

                _log.Information("Copying from " + sourceFolderPath);
                _log.Information("          to " + destinationFolderPath);

                // The recursive count becomes the denominator for every percentage that
                // CopyDirectoryAsync reports during this copy.
                _totalFiles = Directory
                    .GetFiles(sourceFolderPath, "*.*", SearchOption.AllDirectories)
                    .Count();

                _processedFiles = 0;
                // Reports 0 before any file is copied, so the UI resets even when the tree holds
                // no files.
                progress.Report(0); // Start at 0%

                await CopyDirectoryAsync(sourceFolderPath, destinationFolderPath, true, progress);

                _log.Information("Completed copy");
            }
            catch (Exception ex)
            {
                _log.Error(ex, "Unable to copy folder");
                throw;
            }
        }
    }

    public string PrepareCloudBackup(string sourceFolderPath)
    {
        using (MethodContext(_log, nameof(PrepareCloudBackup), true))
        {
            try
            {
                _log.Debug("localStateFolder = " + sourceFolderPath);

                _log.Information("Preparing cloud backup file");
                // The name joins the machine name, the user name and the local time to the second,
                // so two backups made within the same second get the same name.
                var backupZipFileName =
                    $"BACKUP_{Environment.MachineName}_{Environment.UserName}_{DateTime.Now:yyyyMMdd_HHmmss}.zip";

                var zipFilepath = ZipCriticalFiles(sourceFolderPath, backupZipFileName);

                _log.Information("Zip was successful. " + zipFilepath);

                // Returns only the file name, not the full path in Downloads; on any failure the
                // catch below returns null instead of throwing.
                return backupZipFileName;
            }
            catch (Exception ex)
            {
                _log.Error(ex, "Unable to prepare cloud backup folder");
                return null;
            }
        }
    }

    public async Task<string> PrepareCloudBackupAsync(string sourceFolderPath, IProgress<double> progress)
    {
        using (MethodContext(_log, nameof(PrepareCloudBackupAsync), true))
        {
            try
            {
                _log.Debug("localStateFolder = " + sourceFolderPath);

                _log.Information("Preparing cloud backup file");
                var backupZipFileName =
                    $"BACKUP_{Environment.MachineName}_{Environment.UserName}_{DateTime.Now:yyyyMMdd_HHmmss}.zip";

                // Exceptions from the async zip, such as a missing main database file, end up in
                // the catch below and give a null result.
                var zipFilepath = await ZipCriticalFilesAsync(sourceFolderPath, backupZipFileName, progress);

                _log.Information("Zip was successful. " + zipFilepath);

                return backupZipFileName;
            }
            catch (Exception ex)
            {
                _log.Error(ex, "Unable to prepare cloud backup folder");
                return null;
            }
        }
    }

    private static string ZipCriticalFiles(string localStateFolderPath, string zipFileName)
    {
        using (MethodContext(_log, nameof(ZipCriticalFiles), true))
        {
            // Declared outside the try so that the catch can remove a folder that was already
            // created; Directory.Exists(null) is false, so an early failure skips the delete.
            string? tempFolder = null;
            try
            {
                var localStateFolder = new DirectoryInfo(localStateFolderPath);

                // Looks only at the top level of the source folder and compares names
                // case-sensitively; a missing file is logged and skipped rather than failing the
                // backup.
                void CopyFile(string fileName, string destinationFolderPath)
                {
                    var fileInfo = localStateFolder.GetFiles().Where(f => f.Name == fileName)
                        .FirstOrDefault();
                    if (fileInfo != null)
                    {
                        _log.Information("Copying " + fileInfo.Name);
                        // No overwrite flag is needed because the destination is a freshly
                        // created, uniquely named folder.
                        fileInfo.CopyTo(Path.Combine(destinationFolderPath, fileInfo.Name));
                        _log.Information("--Success");
                    }
                    else
                    {
                        _log.Warning("Copying " + fileName + ". Not Found. Skipping.");
                    }
                }

                // This local function hides the public CopyFolder inside this method and copies
                // the matching subfolder through the static recursive CopyDirectory.
                void CopyFolder(string folderName, string destinationFolderPath)
                {
                    var subFolder = localStateFolder.GetDirectories().Where(d => d.Name == folderName)
                        .FirstOrDefault();
                    if (subFolder != null)
                    {
                        _log.Information("Copying " + subFolder.Name);
                        CopyDirectory(subFolder.FullName, Path.Combine(destinationFolderPath, subFolder.Name), true);
                        _log.Information("--Success");
                    }
                    else
                    {
                        _log.Warning("Copying " + folderName + ". Not Found. Skipping.");
                    }
                }

                // A GUID-named folder under the system temp path keeps the staging area separate
                // from other runs.
                tempFolder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
                Directory.CreateDirectory(tempFolder);

                // Only these two databases and three folders are staged, so anything else in the
                // source folder stays out of the backup.
                CopyFile("CRUISE_CONTROL_SL_DB.sqlite", tempFolder);
                CopyFile("SL_ONPOINT.sqlite", tempFolder);
                CopyFolder("Processed Files", tempFolder);
                CopyFolder("Map Imports", tempFolder);
                CopyFolder("Map Projects", tempFolder);

                var fullZipFilepath = Path.Combine(UserDataPaths.GetDefault().Downloads, zipFileName);
                // The base directory is not included, so the staged items sit at the zip's root,
                // e.g. "SL_ONPOINT.sqlite" and "Map Projects/...".
                ZipFile.CreateFromDirectory(tempFolder, fullZipFilepath);

                // The temp folder is deleted here on success, and in the catch below on failure.
                Directory.Delete(tempFolder, true);
                return fullZipFilepath;
            }
            catch (Exception ex)
            {
                _log.Error(ex, "Error in ZipCriticalFiles");
                if (Directory.Exists(tempFolder)) Directory.Delete(tempFolder, true);
                throw;
            }
        }
    }

    /// <summary>
    /// Unlike ZipCriticalFiles, this version reads straight from the source folder without staging,
    /// and it also adds a Templates folder.
    /// </summary>
    private async Task<string> ZipCriticalFilesAsync(string localStateFolderPath, string zipFileName,
        IProgress<double> progress)
    {
        using (MethodContext(_log, nameof(ZipCriticalFilesAsync), true))
        {
            try
            {
                var tempFolder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
                // This temp folder is not used by the async path, and it is deleted once the zip
                // is written.
                Directory.CreateDirectory(tempFolder);

                // Each count serves two purposes: it extends the progress total, and it decides
                // whether the folder is zipped at all, so a folder holding only empty subfolders
                // is left out.
                var processedFileCount = Directory.Exists(Path.Combine(localStateFolderPath, "Processed Files"))
                    ? Directory.GetFiles(Path.Combine(localStateFolderPath, "Processed Files"), "*.*",
                        SearchOption.AllDirectories).Length
                    : 0;
                var mapImportsFileCount = Directory.Exists(Path.Combine(localStateFolderPath, "Map Imports"))
                    ? Directory.GetFiles(Path.Combine(localStateFolderPath, "Map Imports"), "*.*",
                        SearchOption.AllDirectories).Length
                    : 0;
                var mapProjectsFileCount = Directory.Exists(Path.Combine(localStateFolderPath, "Map Projects"))
                    ? Directory.GetFiles(Path.Combine(localStateFolderPath, "Map Projects"), "*.*",
                        SearchOption.AllDirectories).Length
                    : 0;
                var templateFileCount = Directory.Exists(Path.Combine(localStateFolderPath, "Templates"))
                    ? Directory.GetFiles(Path.Combine(localStateFolderPath, "Templates"), "*.*",
                        SearchOption.AllDirectories).Length
                    : 0;

                // Adds to the total rather than replacing it, and _processedFiles is not reset
                // here. After CopyFolderAsync, a single 0–100 scale therefore spans the copy and
                // the zip.
                _totalFiles += processedFileCount + mapImportsFileCount + mapProjectsFileCount + templateFileCount;

                // Create a new zip archive
                _log.Information("Start zip file");

                var zipFilePath = Path.Combine(UserDataPaths.GetDefault().Downloads, zipFileName);
                // In Create mode ZipFile.Open makes a new file, so an existing zip with the same
                // name causes an exception.
                using (var archive = ZipFile.Open(zipFilePath, ZipArchiveMode.Create))
                {
                    // Task.Run moves the blocking compression off the caller's thread, and each
                    // entry is awaited before the next starts, so only one entry is written to the
                    // archive at a time.
                    await Task.Run(() => archive.CreateEntryFromFile(
                        Path.Combine(localStateFolderPath, "CRUISE_CONTROL_SL_DB.sqlite"),
                        "CRUISE_CONTROL_SL_DB.sqlite"));

                    // Only the main database is added without an existence check, so its absence
                    // throws; neither database entry is counted toward progress.
                    if (File.Exists(Path.Combine(localStateFolderPath, "SL_ONPOINT.sqlite")))
                    {
                        await Task.Run(() => archive.CreateEntryFromFile(
                            Path.Combine(localStateFolderPath, "SL_ONPOINT.sqlite"),
                            "SL_ONPOINT.sqlite"));
                    }

                    if (processedFileCount > 0)
                        await AddToZipEntryAsync(archive, localStateFolderPath, "Processed Files", progress);

                    if (mapImportsFileCount > 0)
                        await AddToZipEntryAsync(archive, localStateFolderPath, "Map Imports", progress);

                    if (mapProjectsFileCount > 0)
                        await AddToZipEntryAsync(archive, localStateFolderPath, "Map Projects", progress);

                    if (templateFileCount > 0)
                        await AddToZipEntryAsync(archive, localStateFolderPath, "Templates", progress);
                }

                _log.Information("End zip file");
                // A non-recursive delete is enough here because nothing is ever written into this
                // folder.
                Directory.Delete(tempFolder);

                // Clearing both counters after a successful zip leaves the next CopyFolderAsync or
                // zip run to start its own scale.
                _processedFiles = 0;
                _totalFiles = 0;
                return zipFilePath;
            }
            catch (Exception ex)
            {
                _log.Error(ex, "Error in ZipCriticalFilesAsync");
                throw;
            }
        }
    }


    /// <summary>
    /// With recursive false only the top-level files are copied.
    /// </summary>
    private static void CopyDirectory(string sourceDir, string destinationDir, bool recursive)
    {
        using (MethodContext(_log, nameof(CopyDirectory), true))
        {
            try
            {
                _log.Debug("sourceDir = " + sourceDir);
                _log.Debug("destinationDir = " + destinationDir);
                _log.Debug($"recursive = {recursive}");

                var dir = new DirectoryInfo(sourceDir);
                if (!dir.Exists)
                {
                    throw new DirectoryNotFoundException("Source directory not found: " + dir.FullName);
                }

                // The subfolder list is taken before the destination is created, so a destination
                // folder created inside the source does not appear in this level's list.
                var dirs = dir.GetDirectories();

                if (!Directory.Exists(destinationDir))
                {
                    Directory.CreateDirectory(destinationDir);
                }

                foreach (var file in dir.GetFiles())
                {
                    var targetFilePath = Path.Combine(destinationDir, file.Name);
                    // Clears the read-only attribute on the source file itself, not on the copy,
                    // and the change stays after the method returns.
                    if (file.IsReadOnly == true)
                    {
                        file.IsReadOnly = false;
                    }

                    // Skips a file that was removed after the listing was taken, instead of
                    // failing on it.
                    if (File.Exists(file.FullName))
                    {
                        // Passing true overwrites an existing target file.
                        file.CopyTo(targetFilePath, true);
                    }
                }

                if (recursive)
                {
                    foreach (var subDir in dirs)
                    {
                        var newDestinationDir = Path.Combine(destinationDir, subDir.Name);
                        CopyDirectory(subDir.FullName, newDestinationDir, true);
                    }
                }
            }
            catch (Exception ex)
            {
                _log.Error(ex, "Unable to copy folder");
                throw;
            }
        }
    }

    private async Task CopyDirectoryAsync(string sourceDir, string destinationDir, bool recursive,
        IProgress<double> progress)
    {
        using (MethodContext(_log, nameof(CopyDirectoryAsync), true))
        {
            try
            {
                _log.Debug("sourceDir = " + sourceDir);
                _log.Debug("destinationDir = " + destinationDir);
                _log.Debug($"recursive = {recursive}");

                var dir = new DirectoryInfo(sourceDir);
                if (!dir.Exists)
                {
                    throw new DirectoryNotFoundException("Source directory not found: " + dir.FullName);
                }

                // An "Updates" folder under a LocalState path is not copied. Instead the
                // destination gets an empty "Applied Updates" folder and an empty update.txt, and
                // the method returns before any of its files or subfolders are copied. Those files
                // were counted in _totalFiles, so they are counted as processed here.
                if (dir.Name == "Updates" && sourceDir.Contains("LocalState"))
                {
                    // Example: with 200 files counted in total and 40 files under Updates, the
                    // processed count jumps by 40 at once, and the reported percentage rises by 20
                    // points.
                    _processedFiles += dir.GetFiles("*.*", SearchOption.AllDirectories).Length;
                    progress.Report((double)_processedFiles / _totalFiles * 100);
                    Directory.CreateDirectory(Path.Combine(destinationDir, "Applied Updates"));
                    // File.Create returns an open stream; the using block closes it, leaving
                    // update.txt empty, and the return inside it ends the whole method.
                    using (File.Create(Path.Combine(destinationDir, "update.txt")))
                    {
                        return;
                    }
                }

                // As in CopyDirectory, the subfolder list is taken before the destination folder
                // is created.
                var dirs = dir.GetDirectories();

                if (!Directory.Exists(destinationDir))
                {
                    Directory.CreateDirectory(destinationDir);
                }

                foreach (var file in dir.GetFiles())
                {
                    var targetFilePath = Path.Combine(destinationDir, file.Name);

                    // CopyFileAsync does nothing when the source file has disappeared, but the
                    // file is still counted as processed.
                    await CopyFileAsync(file.FullName, targetFilePath);
                    _processedFiles++;

                    // Calculate and report progress
                    var progressValue = (double)_processedFiles / _totalFiles * 100;
                    progress.Report(progressValue);
                    // The 50 ms pause after each file adds at least 10 seconds for 200 files.
                    await Task.Delay(50);
                }

                if (recursive)
                {
                    foreach (var subDir in dirs)
                    {
                        var newDestinationDir = Path.Combine(destinationDir, subDir.Name);
                        // Subfolders are awaited one after another, so files are copied and
                        // counted strictly in sequence.
                        await CopyDirectoryAsync(subDir.FullName, newDestinationDir, true, progress);
                    }
                }
            }
            catch (Exception ex)
            {
                _log.Error(ex, "Unable to copy folder");
                throw;
            }
        }
    }

    private static async Task CopyFileAsync(string sourceFilePath, string destinationFilePath,
        bool overwrite = true, CancellationToken cancellationToken = default)
    {
        using (MethodContext(_log, nameof(CopyFileAsync), true))
        {
            try
            {
                if (File.Exists(sourceFilePath))
                {
                    FileOptions fileOptions = FileOptions.Asynchronous | FileOptions.SequentialScan;
                    // Create truncates an existing destination, while CreateNew throws if the
                    // destination already exists.
                    var destinationFileMode = overwrite ? FileMode.Create : FileMode.CreateNew;

                    const int bufferSize = 4096;

                    // The source can still be read by others during the copy, but the destination
                    // is opened with FileShare.None, so no other handle can open it until both
                    // streams close.
                    using (var sourceStream = new FileStream(sourceFilePath, FileMode.Open, FileAccess.Read,
                                     FileShare.Read,
                                     bufferSize, fileOptions))
                    using (var destinationStream = new FileStream(destinationFilePath, destinationFileMode,
                                     FileAccess.Write,
                                     FileShare.None, bufferSize, fileOptions))
                    {
                        // ConfigureAwait(false) lets the continuation, including the stream
                        // disposal, run without returning to the caller's context.
                        await sourceStream.CopyToAsync(destinationStream, bufferSize, cancellationToken)
                            .ConfigureAwait(false);
                    }
                }
            }
            catch (Exception ex)
            {
                _log.Error(ex, "Unable to copy file");
                throw;
            }
        }
    }

    private static string GetDriveFromPath(string path)
    {
        using (MethodContext(_log, nameof(GetDriveFromPath), true))
        {
            var fileInfo = new FileInfo(path);
            // Example: "C:\Users\name\Downloads" gives "C:\", which has the same form as
            // DriveInfo.Name, so GetDiskSpace can match it.
            return Path.GetPathRoot(fileInfo.FullName);
        }
    }

    // Returns the number of available free bytes
    private static long GetDiskSpace(string driveName)
    {
        using (MethodContext(_log, nameof(GetDiskSpace), true))
        {
            try
            {
                // Drives that are not ready are excluded before the exact, case-sensitive name
                // comparison.
                var drive = DriveInfo.GetDrives().Where(o => o.IsReady && o.Name == driveName).FirstOrDefault();
                if (drive != null)
                {
                    return drive.AvailableFreeSpace;
                }
                else
                {
                    // -1 signals "drive not found"; QueryAvailableSpace treats it as too little
                    // space.
                    return -1;
                }
            }
            catch (Exception ex)
            {
                _log.Error(ex, "Error in GetDiskSpace");
                throw;
            }
        }
    }

    /// <summary>
    /// Entry point that wraps the path and starts the recursive overload below.
    /// </summary>
    private static long GetDirectorySize(string directoryPath)
    {
        using (MethodContext(_log, nameof(GetDirectorySize), true))
        {
            var directoryInfo = new DirectoryInfo(directoryPath);
            return GetDirectorySize(directoryInfo);
        }
    }

    private static long GetDirectorySize(DirectoryInfo directoryInfo)
    {
        using (MethodContext(_log, nameof(GetDirectorySize), true))
        {
            try
            {
                _log.Debug(directoryInfo.FullName);

                long size = 0;

                // The size is the sum of file lengths, not the space the files occupy on disk.
                foreach (var file in directoryInfo.GetFiles())
                {
                    size += file.Length;
                }

                foreach (var subDirectory in directoryInfo.GetDirectories())
                {
                    // Recursion covers every nesting level; any access error in a subfolder is
                    // logged and rethrown, so the whole size query fails.
                    size += GetDirectorySize(subDirectory);
                }

                return size;
            }
            catch (Exception ex)
            {
                _log.Error(ex, "Unable to get folder size of " + directoryInfo.FullName);
                throw;
            }
        }
    }

    /// <summary>
    /// directoryPath is relative to rootDirectoryPath and uses forward slashes when nested; every
    /// entry written here is named under it. The method returns true on success and otherwise
    /// throws.
    /// </summary>
    private async Task<bool> AddToZipEntryAsync(ZipArchive zipArchive, string rootDirectoryPath, string directoryPath,
        IProgress<double> progress)
    {
        using (MethodContext(_log, "AddZipEntryAsync", true))
        {
            try
            {
                // Combining the root with a nested relative path that contains forward slashes
                // still resolves on Windows, which accepts both separators.
                var dir = new DirectoryInfo(Path.Combine(rootDirectoryPath, directoryPath));

                var dirs = dir.GetDirectories();


                // Adds an explicit folder entry so empty directories still appear in the archive.
                // The zip format's forward slash separates every entry name.
                await Task.Run(() => zipArchive.CreateEntry(directoryPath + "/"));

                foreach (var file in dir.GetFiles())
                {
                    // The entry name has the form "Map Imports/a/file.txt", matching the folder
                    // entry created above.
                    await Task.Run(() => zipArchive.CreateEntryFromFile(file.FullName,
                        directoryPath + "/" + file.Name));
                    // Each file added here advances the same counter used by CopyDirectoryAsync,
                    // with the total taken from ZipCriticalFilesAsync.
                    _processedFiles++;

                    // Calculate and report progress
                    var progressValue = (double)_processedFiles / _totalFiles * 100;
                    progress.Report(progressValue);
                    await Task.Delay(50);
                }

                foreach (var subDir in dirs)
                {
                    // Builds the entry path relative to the root, e.g. "root\Map Imports\a"
                    // becomes "Map Imports/a", cutting the root with the platform's separator.
                    // This depends on subDir.FullName starting with rootDirectoryPath exactly as
                    // given, with no trailing separator.
                    var subDirPath = subDir.FullName.Replace(rootDirectoryPath + Path.DirectorySeparatorChar, String.Empty).Replace(Path.DirectorySeparatorChar, '/');
                    // The recursive call receives the relative path, so every nested file is named
                    // from the archive root.
                    await AddToZipEntryAsync(zipArchive, rootDirectoryPath, subDirPath, progress);
                }


                return true;
            }
            catch (Exception ex)
            {
                _log.Error(ex, "Error in zipping backup file");
                throw;
            }
        }
    }
}
