using CruiseControlMigrationUI.Contracts;
using CruiseControlMigrationUI.Utils;
using Microsoft.Extensions.Configuration;
using Serilog;
using ShareFile.Api.Client;
using ShareFile.Api.Client.Models;
using ShareFile.Api.Client.Security.Authentication.OAuth2;
using ShareFile.Api.Client.Transfers;
using ShareFile.Api.Client.Transfers.Downloaders;

namespace CruiseControlMigrationUI.Services;

/// <summary>
/// Holds one ShareFileClient for every upload and download. Login must succeed before the other
/// calls, because they rely on the OAuth credentials and the BaseUri it sets.
/// </summary>
public class ShareFileService : IShareFileService
{
    private static readonly ILogger _log = Logging.ClassLogger<ShareFileService>();
    private readonly IConfiguration _configuration;
    private readonly ShareFileClient _shareFileClient = new("https://secure.sf-api.com/sf/v3/");

    //below are proprietary settings obtained from ShareFile
    private readonly string? _clientId;
    private readonly string? _clientSecret;
    private readonly string? _controlPlane;
    private readonly Uri _errorLogFolderUrl;
    private readonly string? _password;
    private readonly Uri _organizationsFolderUrl;
    private readonly string? _subDomain;
    private readonly string? _userName;

    public ShareFileService(IConfiguration configuration)
    {
        _configuration = configuration;
        _clientId = _configuration["ShareFile:ClientId"];
        _clientSecret = _configuration["ShareFile:ClientSecret"];
        _userName = _configuration["ShareFile:Username"];
        _password = _configuration["ShareFile:Password"];
        _subDomain = _configuration["ShareFile:SubDomain"];
        // The configuration key is "ControlPlan", not "ControlPlane", and renaming either side
        // breaks the lookup.
        _controlPlane = _configuration["ShareFile:ControlPlan"];
        // new Uri throws if either folder URL setting is missing, so construction fails without
        // them.
        _organizationsFolderUrl = new Uri(_configuration["ShareFile:OrganizationsFolderUrl"]);
        _errorLogFolderUrl = new Uri(_configuration["ShareFile:ErrorLogFolderUrl"]);
    }

    public async Task Login()
    {
        using var _ = Logging.MethodContext(_log, "Login", true);
        try
        {
            var sc = new OAuthService(_shareFileClient, _clientId, _clientSecret);
            var token = await sc.PasswordGrantAsync(_userName, _password, _subDomain, _controlPlane);
            _shareFileClient.AddOAuthCredentials(token);
            // Later requests go to the account's own URI from the token, not the generic endpoint
            // set in the field.
            _shareFileClient.BaseUri = token.GetUri();
            _log.Information("Logged in to sharefile successfully");
        }
        catch (Exception e)
        {
            // A failed login is only logged and not rethrown. Later calls then fail on missing
            // credentials and report false.
            _log.Error(e, "Failed to initialize sharefile");
        }
    }

    /// <summary>
    ///     Uploads a backup file to the sharefile server using the Upload Specification Method
    /// </summary>
    /// <param name="filePath" type="string">
    ///     <para>
    ///         the path to the backup file on the local hard drive; Note that this file name MUST be the same as the
    ///         'fileName' and not contain slashes represending different sub-directories
    ///     </para>
    /// </param>
    /// <param name="fileName" type="string">
    ///     <para>this is the name that will be given to the file in the cloud; it must match the file on the local drive</para>
    /// </param>
    /// <param name="organizationName" type="string">
    ///     <para>the name of the organization uploading the backup</para>
    /// </param>
    /// <param name="progress" type="IProgress<double>">
    ///     <para>this is for the output of the upload completed percentage while the asynchronous upload task is being run</para>
    /// </param>
    /// <returns type="Task<bool>">
    ///     <para>'True' if the upload was successful otherwise 'False'. The 'true' result should be used to reset customer setting data.</para>
    /// </returns>
    public async Task<bool> UploadMigrationBackupAsync(string filePath, string fileName, string organizationName, IProgress<double> progress)
    {
        using var _ = Logging.MethodContext(_log, "UploadMigrationBackupAsync", true);
        try
        {
            _log.Information("Preparing to upload the backup to the " + organizationName + "'s cloud folder");

            // query all top-level organization folders to find the path to the (root) directory where we upload the backups
            var orgsFolder = await _shareFileClient.Items.GetChildren(_organizationsFolderUrl).ExecuteAsync();
            // Organization names are compared by exact, case-sensitive match, and only direct
            // children of the organizations folder are searched.
            var orgFolder = orgsFolder.Feed.FirstOrDefault(item => item.Name == organizationName);
            if (orgFolder == null)
            {
                _log.Error("Could not find organization folder");
                return false;
            }

            _log.Information("Found the root organization directory");

            // query all sub-folders for the organization folder to find the admin folder for uploading the backup
            var orgSubFolders = await _shareFileClient.Items.GetChildren(orgFolder.url).ExecuteAsync();
            // The subfolder must be named exactly "ADMIN".
            var adminFolder = orgSubFolders.Feed.FirstOrDefault(item => item.Name == "ADMIN");
            if (adminFolder == null)
            {
                _log.Error("Could not find the organization's admin folder");
                return false;
            }

            _log.Information("Found the admin sub-directory");

            //open the backup file for the buffered i/o operations
            using var fileStream = File.Open(filePath, FileMode.Open);
            using var fileReader = new BinaryReader(fileStream);
            var uploadSpec = new UploadSpecificationRequest
            {
                FileName = fileName,
                FileSize = fileStream.Length,
                Details = "backup file",
                Parent = adminFolder.url
            };


            var uploader = _shareFileClient.GetAsyncFileUploader(uploadSpec, fileStream);
            _log.Information($"The uploader timeout values are as follows read:{uploader.Config.ReadTimeout}, write: {uploader.Config.WriteTimeout}, http:{uploader.Config.HttpTimeout}");
            // The timeout is raised to 10 minutes after logging the defaults, so large backups do
            // not time out.
            uploader.Config.HttpTimeout = (int)TimeSpan.FromMinutes(10).TotalMilliseconds;
            uploader.OnTransferProgress += (_, e) =>
            {
                // Events with an unknown or zero total are skipped, which avoids dividing by zero.
                if (e.Progress.TotalBytes <= 0) return;
                // Rounded to whole percent. For example, 512 of 2048 bytes reports 25.
                var percentage = Math.Round(100.0 * (e.Progress.BytesTransferred / (double)e.Progress.TotalBytes), 0);
                _log.Information($"Transfer progress: {percentage}");
                progress.Report(percentage);
            };
            var uploadResults = await uploader.UploadAsync();

            _log.Information("Retrieving the Sharefile ID from the backup");
            // First() throws if the upload returned no items, and that exception is caught below
            // and gives false.
            var fileId = uploadResults.First().Id;
            _log.Information($"Successful backup with ID: {fileId}");
            return true;
        }
        catch (Exception e)
        {
            _log.Error(e, "Error uploading backup file " + filePath);
            // Every failure returns false rather than throwing, so callers must check the result
            // before resetting data.
            return false;
        }
    }

    /// <summary>
    ///     Uploads the log file and user settings file to a central folder
    /// </summary>
    /// <param name="filePath" type="string">
    ///     <para>Full path to file</para>
    /// </param>
    /// <param name="fileName" type="string">
    ///     <para>File name to use for the uploaded file</para>
    /// </param>
    /// <returns type="Task<bool>">
    ///     <para>True or false for upload success</para>
    /// </returns>
    public async Task<bool> UploadLogFileAsync(string filePath, string fileName)
    {
        try
        {
            // Logs in again only when the current base URI does not contain "landmark", which is
            // taken as a sign that the account URI from a token is already set.
            if (!_shareFileClient.BaseUri.ToString().Contains("landmark")) await Login();

            var errorFolder = await _shareFileClient.Items.Get(_errorLogFolderUrl).ExecuteAsync();
            using var dataFile = File.Open(filePath, FileMode.Open);
            using var dataFileReader = new BinaryReader(dataFile);
            var uploadSpec = new UploadSpecificationRequest
            {
                FileName = fileName,
                FileSize = dataFile.Length,
                Details = "error file",
                Parent = errorFolder.url
            };
            var uploader = _shareFileClient.GetAsyncFileUploader(uploadSpec, dataFile);
            await uploader.UploadAsync();

            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    ///     Downloads a file from sharefile using the File Uri to a stream
    /// </summary>
    /// <param name="uri" type="string">
    ///     <para>the ShareFile.Api.Client.Models.file's uri</para>
    /// </param>
    /// <param name="stream" type="Stream">
    ///     <para>stream object to hold the item that has been downloaded</para>
    /// </param>
    /// <param name="progress" type="IProgress<double>">
    ///     <para>this is for the output of the download completed percentage while the asynchronous download is being run</para>
    /// </param>
    /// <returns type="Task">
    ///     <para>nothing has a return object; the stream is modified using a reference parameter which is not allowed in asynchronous methods</para>
    /// </returns>
    public async Task DownloadStreamByUriAsync(string uri, Stream stream, IProgress<double> progress)
    {
        var item = await _shareFileClient.Items.Get(new Uri(uri)).ExecuteAsync();
        AsyncFileDownloader downloader = _shareFileClient.GetAsyncFileDownloader(item);
        downloader.OnTransferProgress += (_, e) =>
        {
            // Progress here is not logged, unlike during upload.
            if (e.Progress.TotalBytes <= 0) return;
            var percentage = Math.Round(100.0 * (e.Progress.BytesTransferred / (double) e.Progress.TotalBytes), 0);
            progress.Report(percentage);
        };
        await downloader.DownloadToAsync(stream);
        Console.WriteLine();
    }
}
