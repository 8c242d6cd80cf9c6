/*
 * Runs an asynchronous action on its own named background thread and exposes the action's end as a
 * task. The thread blocks until the action's task finishes, then completes _ended. CancelAndWait
 * signals the token handed to the action and returns that same task.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace IXRIRIX.Common.Misc
{
    public class RunningTask
    {
        private readonly CancellationTokenSource _cancellation = new CancellationTokenSource();
        private readonly TaskCompletionSource<bool> _ended = new TaskCompletionSource<bool>();

        public static RunningTask Start(Func<CancellationToken, Task> action, string name)
        {
            var runningTask = new RunningTask();
            var thread = new Thread(() =>
            {
                try
                {
                    // GetResult rethrows the action's own exception rather than an
                    // AggregateException.
                    action(runningTask._cancellation.Token).GetAwaiter().GetResult();
                    runningTask._ended.TrySetResult(true);
                }
                catch (Exception ex)
                {
                    // Any exception, an OperationCanceledException included, faults the task that
                    // CancelAndWait returns instead of canceling it.
                    runningTask._ended.TrySetException(ex);
                }
            });
            thread.Name = name;
            // As a background thread, it does not keep the process alive on exit.
            thread.IsBackground = true;
            thread.Start();
            return runningTask;
        }

        public Task CancelAndWait()
        {
            _cancellation.Cancel();
            return _ended.Task;
        }
    }
}
