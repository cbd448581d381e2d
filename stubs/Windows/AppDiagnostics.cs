// Stand-in for the Windows host's app diagnostics (Windows.System, Windows.System.Diagnostics),
// which Uno does not implement: this machine's running processes, each of which can be stopped.
using System.Diagnostics;
using Windows.System.Diagnostics;

namespace Windows.System
{
    public sealed class AppDiagnosticInfo
    {
        private readonly Process _process;

        internal AppDiagnosticInfo(Process process)
        {
            _process = process;
        }

        /// <summary>
        /// Always Allowed here, with no prompt; on Windows the call can also return a denied
        /// status.
        /// </summary>
        public static Task<DiagnosticAccessStatus> RequestAccessAsync() => Task.FromResult(DiagnosticAccessStatus.Allowed);

        /// <summary>
        /// Always exactly one group for the process here, whereas Windows can give an app several
        /// resource groups.
        /// </summary>
        public IList<AppResourceGroupInfo> GetResourceGroups() => [new AppResourceGroupInfo(_process)];
    }

    public sealed class AppResourceGroupInfo
    {
        private readonly Process _process;

        internal AppResourceGroupInfo(Process process)
        {
            _process = process;
        }

        /// <summary>Ends the process; ExtendedError tells why when it could not.</summary>
        public async Task<AppExecutionStateChangeResult> StartTerminateAsync()
        {
            try
            {
                _process.Kill();
                await _process.WaitForExitAsync();
                return new AppExecutionStateChangeResult(null);
            }
            catch (Exception e)
            {
                return new AppExecutionStateChangeResult(e);
            }
        }
    }

    public sealed class AppExecutionStateChangeResult
    {
        internal AppExecutionStateChangeResult(Exception? extendedError)
        {
            ExtendedError = extendedError;
        }

        public Exception? ExtendedError { get; }
    }
}

namespace Windows.System.Diagnostics
{
    public sealed class ProcessDiagnosticInfo
    {
        private readonly Process _process;

        private ProcessDiagnosticInfo(Process process)
        {
            _process = process;
            try
            {
                // The file name of the process's executable, e.g. "Cruise Control.exe".
                ExecutableFileName = Path.GetFileName(new FileInfo($"/proc/{process.Id}/exe").LinkTarget) ?? "";
            }
            catch (Exception)
            {
                ExecutableFileName = "";
            }
        }

        public string ExecutableFileName { get; }

        public static IReadOnlyList<ProcessDiagnosticInfo> GetForProcesses() =>
            Process.GetProcesses().Select(p => new ProcessDiagnosticInfo(p)).ToList();

        public IList<AppDiagnosticInfo> GetAppDiagnosticInfos() => [new AppDiagnosticInfo(_process)];
    }
}
