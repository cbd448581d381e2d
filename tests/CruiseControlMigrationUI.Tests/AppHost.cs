using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;

using CruiseControlMigrationUI.ViewModels;

using Microsoft.UI.Xaml;

using Xunit;

namespace CruiseControlMigrationUI.Tests;

/// <summary>
/// xUnit builds one AppHost for all classes marked Collection("App") and disposes it after the last
/// of them, so those tests share one running utility.
/// </summary>
[CollectionDefinition("App")]
public class AppCollection : ICollectionFixture<AppHost>
{
}

/// <summary>
/// Starts the admin service stand-in and the utility itself, as its start command does, inside this
/// process under the X display of the test run. Nothing is installed in its home folder.
/// </summary>
public sealed class AppHost : IDisposable
{
    /// <summary>
    /// A new temporary folder for each test process; every path below hangs off it.
    /// </summary>
    public static readonly string Root = Directory.CreateTempSubdirectory("ccm-tests-").FullName;
    public static string ShareFileRoot => Path.Combine(Root, "sharefile");
    public static string ErrorLogs => Path.Combine(ShareFileRoot, "ErrorLogs");
    public static string VersionsFile => Path.Combine(Root, "versions.json");

    /// <summary>The settings of this run, handed to the utility through the environment.</summary>
    public static readonly Dictionary<string, string> Settings = new();

    public AppHost()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        File.WriteAllText(VersionsFile, "[]");
        Directory.CreateDirectory(ErrorLogs);
        Directory.CreateDirectory(Path.Combine(ShareFileRoot, "Organizations"));
        new Thread(() => Assembly.Load("AdminService").EntryPoint!.Invoke(null, [new[] { port.ToString(), VersionsFile }])) { IsBackground = true }.Start();

        Settings["HOME"] = Directory.CreateDirectory(Path.Combine(Root, "home")).FullName;
        Settings["AdminServiceUrl"] = $"http://127.0.0.1:{port}";
        // The double underscore maps to the ShareFile:OrganizationsFolderUrl setting; the trailing
        // slash makes the file: URI name the folder itself.
        Settings["ShareFile__OrganizationsFolderUrl"] = new Uri(Path.Combine(ShareFileRoot, "Organizations") + "/").AbsoluteUri;
        Settings["ShareFile__ErrorLogFolderUrl"] = new Uri(ErrorLogs + "/").AbsoluteUri;
        // Set in this process, so the utility started below reads them through the default host's
        // environment configuration.
        foreach (var (name, value) in Settings)
        {
            Environment.SetEnvironmentVariable(name, value);
        }

        // The app assembly's entry point runs in this process on a background thread, so this
        // constructor can go on and wait for it.
        new Thread(() => typeof(App).Assembly.EntryPoint!.Invoke(null, [Array.Empty<string>()])) { IsBackground = true }.Start();
        // MainWindow's constructor sets VMDispatcher, so this waits up to 90 seconds for the
        // window to exist; Wait blocks because a constructor cannot await.
        Until(() => App.MainWindow?.ViewModel.VMDispatcher != null).Wait();
    }

    public static MainViewModel ViewModel => App.MainWindow!.ViewModel;

    /// <summary>
    /// UI elements may be touched only on their own thread, so the action is queued on the
    /// dispatcher and the task takes its result or its exception.
    /// </summary>
    public static Task<T> OnUi<T>(Func<T> action)
    {
        var result = new TaskCompletionSource<T>();
        ViewModel.VMDispatcher!.TryEnqueue(() =>
        {
            try
            {
                result.SetResult(action());
            }
            catch (Exception e)
            {
                result.SetException(e);
            }
        });
        return result.Task;
    }

    /// <summary>A named section of the main window; read it on the UI thread.</summary>
    public static FrameworkElement Section(string name) => (FrameworkElement)((FrameworkElement)App.MainWindow!.Content).FindName(name);

    public static Task<Visibility> SectionVisibility(string name) => OnUi(() => Section(name).Visibility);

    /// <summary>
    /// Polls every 100 ms on the caller's thread; with the default 90 seconds, that is about 900
    /// checks before a TimeoutException fails the test.
    /// </summary>
    public static async Task Until(Func<bool> condition, int seconds = 90)
    {
        var watch = Stopwatch.StartNew();
        while (!condition())
        {
            if (watch.Elapsed.TotalSeconds > seconds)
            {
                throw new TimeoutException("Condition not met in time");
            }

            await Task.Delay(100);
        }
    }

    /// <summary>
    /// Exit must run on the UI thread; the returned task is not awaited, so Dispose returns at
    /// once.
    /// </summary>
    public void Dispose()
    {
        OnUi(() =>
        {
            Microsoft.UI.Xaml.Application.Current.Exit();
            return true;
        });
    }
}
