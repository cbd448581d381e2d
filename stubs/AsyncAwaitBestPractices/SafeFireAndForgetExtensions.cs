// Stand-in for the AsyncAwaitBestPractices package, which no registry here serves: only the
// SafeFireAndForget call that MainViewModel makes.
namespace AsyncAwaitBestPractices;

public static class SafeFireAndForgetExtensions
{
    /// <summary>
    /// Lets the task run on without being awaited; what it throws is dropped, so it cannot bring
    /// the program down.
    /// </summary>
    public static async void SafeFireAndForget(this Task task)
    {
        try
        {
            await task;
        }
        catch (Exception)
        {
        }
    }
}
