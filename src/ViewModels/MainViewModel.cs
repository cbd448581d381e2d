/*
 * Drives a package migration through the bindable MigrationItem. The constructor starts InitAsync
 * without awaiting it. InitAsync checks the network, finds and stops the installed package, and
 * reads the organization name from its SQLite database. It then asks the admin service for the
 * latest version, downloads and unzips it, and sets a Status telling the UI whether MigrateAsync
 * may run. MigrateAsync optionally uploads a backup, copies local state to Downloads, swaps the
 * package and restores the copy. Progress and network updates go through VMDispatcher, and
 * failures set Error and upload the day's log.
 */
using AsyncAwaitBestPractices;

using CommunityToolkit.Mvvm.ComponentModel;

using CruiseControlMigrationUI.Contracts;
using CruiseControlMigrationUI.Models;
using CruiseControlMigrationUI.Utils;

using Microsoft.Extensions.Configuration;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml.Controls;

using Serilog;

using System.Data.SQLite;
using System.IO.Compression;
using System.Linq;

using Windows.ApplicationModel;
using Windows.Networking.Connectivity;
using Windows.Storage;
using Windows.System;
using Windows.System.Diagnostics;

using Application = CruiseControlMigrationUI.Utils.Application;
using DispatcherQueue = Microsoft.UI.Dispatching.DispatcherQueue;
using Status = CruiseControlMigrationUI.Enums.MigrationStatus;
using Task = System.Threading.Tasks.Task;

namespace CruiseControlMigrationUI.ViewModels;

public class MainViewModel : ObservableObject
{
	/// <summary>
	/// Static so that the static helpers below log through the same class logger.
	/// </summary>
	private static readonly ILogger _log = Logging.ClassLogger<MainViewModel>();

	private readonly IPackageService PackageService;
	private readonly IFileService FileService;
	private readonly IShareFileService ShareFileService;

	/// <summary>
	/// Must be assigned before any progress report or network event arrives, since those handlers
	/// use it with the null-forgiving operator.
	/// </summary>
	public DispatcherQueue? VMDispatcher { get; set; }

	/// <summary>
	/// Stays null until InitAsync assigns it, which happens after the constructor has already
	/// returned.
	/// </summary>
	private Migration? migrationItem;

	public Migration? MigrationItem
	{
		get => migrationItem;
		set => SetProperty(ref migrationItem, value);
	}

	private string? errorMessage;

	public string? ErrorMessage
	{
		get => errorMessage;
		set => SetProperty(ref errorMessage, value);
	}

	private double operationProgress;

	/// <summary>
	/// The progress callbacks cast each reported value to int before storing it, so 42.9 is shown
	/// as 42.
	/// </summary>
	public double OperationProgress
	{
		get => operationProgress;
		set => SetProperty(ref operationProgress, value);
	}

	private string? utilVersionNumber;

	public string? UtilVersionNumber
	{
		get => utilVersionNumber;
		set => SetProperty(ref utilVersionNumber, value);
	}

	private readonly IConfiguration _configuration;

	public MainViewModel(IPackageService packageService, IFileService fileService, IConfiguration configuration, IShareFileService shareFileService)
	{
		// Seeding "Unknown" means a failure before CheckConnectionStatus runs still makes
		// UploadErrorLog skip the upload.
		networkConnectivityStatus = "Unknown";
		_configuration = configuration;

		PackageService = packageService;
		FileService = fileService;
		ShareFileService = shareFileService;
		// Runs setup in the background; the constructor does not wait for it.
		InitAsync().SafeFireAndForget();
	}

	private string? networkConnectivityStatus;

	public string? NetworkConnectivityStatus
	{
		get => networkConnectivityStatus;
		set => SetProperty(ref networkConnectivityStatus, value);
	}

	public async Task MigrateAsync()
	{
		using (Logging.MethodContext(_log, nameof(MigrateAsync), true))
		{
			try
			{
				// InitAsync sets CloudBackup to true, so by default local state is zipped into
				// Downloads and uploaded before anything changes. A failed upload stops the
				// migration while the old package is still installed.
				if (MigrationItem.CloudBackup)
				{
					_log.Information("Prepare cloud backup zip file");
					string backupZipFilename = await FileService.PrepareCloudBackupAsync(MigrationItem.LocalStateFolder, InitProgress());
					string filePath = Path.Combine(UserDataPaths.GetDefault().Downloads, backupZipFilename);
					MigrationItem.Status = Status.BackingUpLocalState;
					bool result = await ShareFileService.UploadMigrationBackupAsync(filePath, backupZipFilename, MigrationItem.OrganizationName, InitProgress());
					if (!result)
					{
						_log.Error("Error backing data up to cloud");
						MigrationItem.Status = Status.Error;
						await UploadErrorLog();
						return;
					}
				}

				_log.Information("Backing up files local");
				MigrationItem.Status = Status.StepOne;
				// The timestamp gives each run started in a different second its own copy folder.
				// The trailing backslash marks the value as a folder path.
				string copyFolderPath = Path.Combine(UserDataPaths.GetDefault().Downloads, $"CruiseControlMigration_{DateTime.Now:yyyyMMdd_HHmmss}\\");
				await FileService.CopyFolderAsync(MigrationItem.LocalStateFolder, copyFolderPath, InitProgress());

				MigrationItem.Status = Status.StepTwo;
				_log.Information("Uninstalling package");
				// Uninstall starts only after the local copy has been awaited, because that copy
				// reads from the current package's local state folder.
				if (!await PackageService.UninstallPackageAsync(MigrationItem.CurrentPackage))
				{
					ErrorMessage = "Error uninstalling Cruise Control. Please run this utility again. If the problem persists, contact Cruise Control support.";
					MigrationItem.Status = Status.Error;
					await UploadErrorLog();
					return;
				}

				MigrationItem.Status = Status.StepThree;
				_log.Information("Installing new version");
				if (!await PackageService.InstallPackageAsync(MigrationItem.NewInstallPath))
				{
					ErrorMessage = "Error installing Cruise Control. Please run this utility again. If the problem persists, contact Cruise Control support.";
					MigrationItem.Status = Status.Error;
					await UploadErrorLog();
					return;
				}

				// The package is looked up again rather than trusting the installer's result
				// alone. The fresh Package object also supplies the new local state path used
				// below.
				Package? newInstallPackage = PackageService.FindCruiseControlPackage();
				if (newInstallPackage is null)
				{
					ErrorMessage = "Cruise Control did not install successfully. Please run this utility again. If the problem persists, contact Cruise Control support.";
					MigrationItem.Status = Status.Error;
					await UploadErrorLog();
					return;
				}

				MigrationItem.Status = Status.StepFour;
				_log.Information("Restoring files");
				string localStateFolder = PackageService.GetLocalStatePath(newInstallPackage);
				// The restore target comes from the newly found package, not from
				// LocalStateFolder, because the new install may use a different folder.
				await FileService.CopyFolderAsync(copyFolderPath, localStateFolder, InitProgress());

				_log.Information("Launching new version");
				await PackageService.LaunchPackageAsync(newInstallPackage);

				MigrationItem.Status = Status.Complete;
				App.Current.Exit();
			}
			catch (Exception ex)
			{
				// Exceptions from any step above end here, including those rethrown by the
				// services. The full exception text becomes the message shown to the user.
				_log.Error(ex.ToString());
				ErrorMessage = ex.ToString();

				MigrationItem.Status = Status.Error;
				await UploadErrorLog();
				return;
			}
		}
	}

	private async Task InitAsync()
	{
		using (Logging.MethodContext(_log, nameof(InitAsync), true))
		{
			try
			{
				// The four version parts are joined with dots, for example 1.2.3.0.
				PackageVersion packageVersion = Package.Current.Id.Version;
				UtilVersionNumber = $"{packageVersion.Major}.{packageVersion.Minor}.{packageVersion.Build}.{packageVersion.Revision}";

				_log.Information("UtilVersionNumber = " + UtilVersionNumber);

				LogFolderPaths();

				// Every later status in setup is written to this new object.
				MigrationItem = new()
				{
					Status = Status.Start,
					CloudBackup = true
				};

				CheckConnectionStatus();
				// Only an explicit connection lets setup continue. The strings are compared
				// literally, so they must match those set in CheckConnectionStatus and
				// OnNetworkStatusChangeAsync.
				if (NetworkConnectivityStatus is "Unknown" or "Not Connected")
				{
					MigrationItem.Status = Status.Error;
					ErrorMessage =
						"It appears you are not connected to a network. Please confirm internet connectivity and run this utility again.";
					return;
				}

				Package? packageResult = PackageService.FindCruiseControlPackage();

				if (packageResult is null)
				{
					// NotFound ends setup quietly, with no error message and no log upload.
					MigrationItem.Status = Status.NotFound;
					return;
				}

				// This check runs before anything is read from the package's database or files.
				if (await CheckPackageRunningAsync())
				{
					MigrationItem.Status = Status.Error;
					ErrorMessage = "Cruise Control is running and must be closed prior to running this utility.\n Please close and run this utility again.";
					return;
				}

				MigrationItem.CurrentPackage = packageResult;

				string currentPackageVersionNumber = PackageService.GetPackageVersion(packageResult);
				_log.Information("currentPackageVersionNumber = " + currentPackageVersionNumber);

				string localApplicationPath = PackageService.GetLocalStatePath(packageResult);
				_log.Information("localApplicationPath = " + localApplicationPath);

				// GetOrganizationName returns null when SL_ADMINISTRATIVE has no rows. That null is
				// still logged and sent to the server.
				string orgName = GetOrganizationName(Path.Combine(localApplicationPath, "CRUISE_CONTROL_SL_DB.sqlite"));
				_log.Information("Organization Name = " + orgName);
				MigrationItem.OrganizationName = orgName;

				MigrationItem.CurrentVersionNumber = currentPackageVersionNumber;
				MigrationItem.LocalStateFolder = localApplicationPath;

				_log.Information("Looking for latest version on the server");
				// Any server failure arrives here as a generic exception, and the catch below
				// shows its message to the user.
				Utils.Version version = await GetLatestVersionFromServer(orgName);
				_log.Information("Found Version " + version.VersionNumber + " on server");
				MigrationItem.NewVersionNumber = version.VersionNumber;

				// The two version strings are compared as four-part versions. If the installed version
				// is equal or higher, setup ends with NoUpgradeRequired and nothing is downloaded.
				if (System.Version.Parse(currentPackageVersionNumber).CompareTo(System.Version.Parse(version.VersionNumber)) >= 0)
				{
					MigrationItem.Status = Status.NoUpgradeRequired;
					_log.Warning($"Currently installed version ({currentPackageVersionNumber}) is greater than or equal to version from server ({version.VersionNumber})");
					_log.Information("NO UPGRADE IS REQUIRED");
					return;
				}

				// This is null when the archive holds no .appxbundle, and that null is passed on
				// to ComparePackages as it is.
				string? installPath = await DownloadVersionAsync(version);
				_log.Information("installPath = " + installPath);
				MigrationItem.NewInstallPath = installPath;

				// A false result means this utility is not needed, and the user is pointed to the
				// normal upgrade path.
				bool canMigrate = PackageService.ComparePackages(packageResult, installPath);

				if (!canMigrate)
				{
					MigrationItem.Status = Status.NoUpgradeRequired;
					_log.Warning("The new version does not require this utility to upgrade or migrate your data");
					_log.Warning("Please use the normal upgrade process in Cruise Control");
					return;
				}

				//check available space
				if (!FileService.IsUncPath(localApplicationPath) && !FileService.IsUncPath(UserDataPaths.GetDefault().Downloads))
				{
					// A positive value is the shortfall in bytes. The message divides by
					// 1,000,000, so a shortfall of 2,500,000,000 is shown as 2,500 MB.
					long shortFall = FileService.QueryAvailableSpace(localApplicationPath);
					if (shortFall > 0)
					{
						ErrorMessage = $"Unfortunately your system doesn't have enough space to perform the migration. Please free up {shortFall / 1000000:n0} MB before running this utility again.";
						MigrationItem.Status = Status.InsufficientSpace;
						return;
					}
				}

				//proceed
				MigrationItem.Status = Status.Found;
			}
			catch (Exception ex)
			{
				// Version parse errors, download failures and database errors all end here.
				_log.Error(ex.ToString());
				ErrorMessage = ex.ToString();

				MigrationItem.Status = Status.Error;
				await UploadErrorLog();
				return;
			}
		}
	}

	/// <summary>
	/// Logs the Downloads and temp folder locations at startup, so they appear in any uploaded log.
	/// </summary>
	private void LogFolderPaths()
	{
		_log.Information("Downloads = " + UserDataPaths.GetDefault().Downloads);
		_log.Information("TempPath = " + System.IO.Path.GetTempPath());
	}

	/// <summary>
	/// Each step calls this method, so the bar restarts at 0 for every step. The callback sets the
	/// value through VMDispatcher because reports may arrive off the UI thread.
	/// </summary>
	private Progress<double> InitProgress()
	{
		OperationProgress = 0;
		Progress<double> progress = new((p) =>
		{
			VMDispatcher!.TryEnqueue(() =>
			{ OperationProgress = (int)p; });
		});
		return progress;
	}

	private async Task<string?> DownloadVersionAsync(Utils.Version version)
	{
		using (Logging.MethodContext(_log, "DownloadVersion", true))
		{
			try
			{
				// Signs in before any download call is made on the service.
				await ShareFileService.Login();

				string zipFileName = "CruiseControl_" + version.VersionNumber + ".zip";
				string filePath = Path.Combine(UserDataPaths.GetDefault().Downloads, zipFileName);
				_log.Information($"Downloding version {version.VersionNumber} to {zipFileName} in Downloads folder");

				if (MigrationItem.Status != Status.DownloadingUpgrade)
				{
					MigrationItem.Status = Status.DownloadingUpgrade;
				}

				// Works like InitProgress, except that OperationProgress is not reset to 0 first.
				Progress<double> progress = new((p) =>
				{
					VMDispatcher!.TryEnqueue(() =>
					{ OperationProgress = (int)p; });
				});

				// The download is written to Downloads as CruiseControl_<version>.zip, replacing any
				// earlier file of that name.
				using (FileStream stream = new(filePath, FileMode.Create))
				{
					// The stream is closed when the using block ends, before ZipFile opens the
					// same file for extraction.
					await ShareFileService.DownloadStreamByUriAsync(version.SharefileCloudApiUrl, stream, progress);
					_log.Information("Download complete");
				}

				string unzipFolderName = "CruiseControl_" + version.VersionNumber;
				string unzipPath = Path.Combine(UserDataPaths.GetDefault().Downloads, unzipFolderName);

				//if the folder already exists delete it
				if (Directory.Exists(unzipPath))
				{
					// Deleting first keeps files from an earlier extraction out of the folder.
					// ExtractToDirectory would also throw if a file it writes already exists.
					Directory.Delete(unzipPath, recursive: true);
				}

				Directory.CreateDirectory(unzipPath);

				ZipFile.ExtractToDirectory(filePath, unzipPath);
				_log.Information("Version has been unzipped to " + unzipFolderName + " in Downloads folder");

				_log.Debug("Looking for .appxbundle");
				// Takes the first top-level file ending in .appxbundle. Subfolders are not
				// searched, and the match is case-sensitive, so Setup.APPXBUNDLE would not be
				// found.
				string? installPath = (from o in Directory.GetFiles(unzipPath)
									   where o.EndsWith(".appxbundle")
									   select o).FirstOrDefault();
				_log.Debug("installPath = " + installPath);

				if (installPath is null)
				{
					_log.Warning("No .appxbundle file found for installation");
					return null;
				}

				_log.Information("Found downloaded version " + Path.GetFileName(installPath) + " ready for install");
				return installPath;
			}
			catch (Exception e)
			{
				_log.Error(e, "Error encountered while downloading version from server");
				// Rethrows after logging, so InitAsync's catch sets the Error status.
				throw;
			}
		}
	}

	/// <summary>
	/// Any failure, including a service that cannot be resolved, is replaced by a new exception
	/// with a user-facing message. The original is only logged.
	/// </summary>
	private static async Task<Utils.Version> GetLatestVersionFromServer(string orgName)
	{
		using (Logging.MethodContext(_log, nameof(GetLatestVersionFromServer), true))
		{
			try
			{
				AdminServiceV1? adminService = App.GetService<AdminServiceV1>();
				_log.Information("Contacting Server " + adminService.BaseAddress);

				// Pairs the organization name, which may be null, with a fixed application id.
				OrgVersionCheck check = new()
				{
					OrganizationName = orgName,
					ApplicationId = Application.CruiseControlUWP
				};

				Utils.Version version = await adminService.GetLatestVersionForOrganizationAsync(check);
				return version;
			}
			catch (Exception e)
			{
				_log.Error(e, "Unable to get latest version from server");
				throw new Exception("Unable to get latest version for organization.  You may not have an Internet connection or the server may be down.");
			}
		}
	}

	/// <summary>
	/// Reads only the first row of SL_ADMINISTRATIVE. A missing ORGANIZATION_NAME column makes
	/// GetOrdinal throw, and that exception is logged and rethrown.
	/// </summary>
	private static string? GetOrganizationName(string databasePath)
	{
		using (Logging.MethodContext(_log, nameof(GetOrganizationName), true))
		{
			try
			{
				_log.Debug("databasePath = " + databasePath);
				using SQLiteConnection connection = new("Data Source=" + databasePath);
				connection.Open();
				using SQLiteCommand command = connection.CreateCommand();
				command.CommandText = "select * from SL_ADMINISTRATIVE";
				using SQLiteDataReader dr = command.ExecuteReader();
				if (dr.Read())
				{
					return dr.GetString(dr.GetOrdinal("ORGANIZATION_NAME"));
				}
				return null;
			}
			catch (Exception ex)
			{
				_log.Error(ex, "Unable to get your Organization Name from the database");
				throw;
			}
		}
	}

	private void CheckConnectionStatus()
	{
		// The handler stays attached after this call, which keeps NetworkConnectivityStatus
		// current for later checks in UploadErrorLog.
		NetworkInformation.NetworkStatusChanged += OnNetworkStatusChangeAsync;
		// Any internet connection profile counts as connected; its connectivity level is not
		// examined.
		ConnectionProfile connectionProfile = NetworkInformation.GetInternetConnectionProfile();
		if (connectionProfile is not null)
		{
			NetworkConnectivityStatus = "Connected";
		}
		else
		{
			NetworkConnectivityStatus = "Not Connected";
		}
	}

	/// <summary>
	/// The status only flips between "Connected" and "Not Connected", so a status still at
	/// "Unknown" is never changed here. Updates go through VMDispatcher because the system may
	/// raise this event on another thread.
	/// </summary>
	private void OnNetworkStatusChangeAsync(object? sender)
	{
		ConnectionProfile connectionProfile = NetworkInformation.GetInternetConnectionProfile();
		if (connectionProfile is null)
		{
			if (NetworkConnectivityStatus == "Connected")
			{
				VMDispatcher!.TryEnqueue(() =>
				{ NetworkConnectivityStatus = "Not Connected"; });
			}
		}
		else if (NetworkConnectivityStatus == "Not Connected")
		{
			VMDispatcher!.TryEnqueue(() =>
			{ NetworkConnectivityStatus = "Connected"; });
		}
	}

	/// <summary>
	/// Skips the upload when offline and swallows every exception, so a failed upload cannot
	/// replace the error already being reported.
	/// </summary>
	private async Task UploadErrorLog()
	{
		try
		{
			if (NetworkConnectivityStatus is "Unknown" or "Not Connected")
			{
				return;
			}

			// Only today's file is sent, named log-yyyyMMdd.txt under App.LogsFolderPath.
			string logFile = Path.Combine(App.LogsFolderPath, $"log-{DateTime.Now:yyyyMMdd}.txt");
			string? orgname = MigrationItem == null || MigrationItem.OrganizationName == null ? "Unknown" : MigrationItem.OrganizationName;

			//Make sure the file isn't locked before uploading
			Serilog.Log.CloseAndFlush();
			// The uploaded name joins the organization, machine, user and a timestamp, with
			// "Unknown" used when no organization name was read.
			await ShareFileService.UploadLogFileAsync(logFile, $"{orgname}_{Environment.MachineName}_{Environment.UserName}_{DateTime.Now:yyyyMMdd_HHmmss}.txt");
		}
		catch (Exception)
		{
		}
	}

	/// <summary>
	/// Returns true only when the app is still running after an attempt to stop it. When diagnostic
	/// access is denied, or any error occurs, it returns false and setup continues without the
	/// check.
	/// </summary>
	private static async Task<bool> CheckPackageRunningAsync()
	{
		using (Logging.MethodContext(_log, nameof(CheckPackageRunningAsync), true))
		{
			try
			{
				DiagnosticAccessStatus diagnosticAccessStatus = await AppDiagnosticInfo.RequestAccessAsync();
				if (diagnosticAccessStatus == DiagnosticAccessStatus.Allowed)
				{
					_log.Information("Sufficient permissions to get diagnostics for all apps.");
					//use the ProcessDiagnosticInfos to determine if cruise control is running
					//if so, we stop that app, otherwise we can proceed

					ProcessDiagnosticInfo? diagnosticInfo = ProcessDiagnosticInfo.GetForProcesses().Where(p => p.ExecutableFileName == "Cruise Control.exe").FirstOrDefault();
					if (diagnosticInfo is null)
					{
						_log.Information("Cruise Control is not running\nwe will now proceed with the migration initialization");
						return false; // app is not running
					}

					_log.Information("Cruise Control is running\nwill try to get diagnostics to be able to stop the app");
					AppDiagnosticInfo? appDiagnosticInfo = diagnosticInfo.GetAppDiagnosticInfos().FirstOrDefault();
					if (appDiagnosticInfo is null)
					{
						_log.Information("Could not get diagnostic info to stop Cruise Control\nwe will now ask the user to stop it manually.");
						return true;
					}

					_log.Information("Attempting to stop Cruise Control");
					// Terminates the app's first resource group. A non-null ExtendedError means
					// termination failed, so the user is asked to close the app.
					AppExecutionStateChangeResult appExecutionStateChangeResult = await appDiagnosticInfo.GetResourceGroups().FirstOrDefault().StartTerminateAsync();
					if (appExecutionStateChangeResult.ExtendedError is not null)
					{
						_log.Information("Could not stop Cruise Control");
						return true;
					}

					_log.Information("Successfully stopped Cruise Control");
					return false;
				}

				_log.Information("Insufficient permissions to get diagnostics for all apps.\n we will proceed with the utility without checking to see if Cruise Control is running.");
				return false;
			}
			catch (Exception e)
			{
				_log.Error(e, "Error encountered while attempting to stop Cruise Control.exe");
				return false;
			}
		}
	}
}
