using System;
using System.Threading.Tasks;

namespace Peldera.Infra;

public static class TaskExtensions
{
    /// <summary>
    /// Waits synchronously; an exception reaches the caller as thrown, not wrapped in an
    /// AggregateException.
    /// </summary>
    public static void Await(this Task task) => task.GetAwaiter().GetResult();

    /// <summary>
    /// Runs the action on the thread pool; a failure goes to onError when one is given, else to
    /// the caller.
    /// </summary>
    public static async Task Run(Func<Task> action, Action<Exception>? onError)
    {
        try
        {
            await Task.Run(action);
        }
        catch (Exception e) when (onError != null)
        {
            onError(e);
        }
    }
}
