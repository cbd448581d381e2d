using CruiseControlMigrationUI.Contracts;
using CruiseControlMigrationUI.Services;
using CruiseControlMigrationUI.Utils;
using CruiseControlMigrationUI.ViewModels;

using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.UI.Xaml;

using Serilog;

namespace CruiseControlMigrationUI;

public partial class App : Microsoft.UI.Xaml.Application
{
	private readonly IHost _host;

	/// <summary>
	/// Where Serilog writes the day's log, log-yyyyMMdd.txt, which UploadErrorLog uploads on errors.
	/// </summary>
	public static string LogsFolderPath { get; } = Path.Combine(
		Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create),
		"CruiseControlMigrationUI", "Logs");

	public App()
	{
		// Serilog is set up before any class logger is created, since each binds to the logger of
		// that moment.
		Log.Logger = new LoggerConfiguration()
			.MinimumLevel.Debug()
			.Enrich.FromLogContext()
			.WriteTo.File(Path.Combine(LogsFolderPath, "log-.txt"), rollingInterval: RollingInterval.Day)
			.CreateLogger();

		// appsettings.json beside the program, then the environment (e.g. ShareFile__ErrorLogFolderUrl).
		_host = Host.CreateDefaultBuilder()
			.UseContentRoot(AppContext.BaseDirectory)
			.ConfigureServices(services => services
				.AddSingleton<IPackageService, PackageService>()
				.AddSingleton<IFileService, FileService>()
				.AddSingleton<IShareFileService, ShareFileService>()
				.AddSingleton<AdminServiceV1>()
				.AddSingleton<MainViewModel>())
			.Build();

		InitializeComponent();
	}

	public static MainWindow? MainWindow { get; private set; }

	public static T GetService<T>() where T : class => ((App)Current)._host.Services.GetRequiredService<T>();

	protected override void OnLaunched(LaunchActivatedEventArgs args)
	{
		MainWindow = new MainWindow();
		MainWindow.Activate();
	}
}
