/*
 * Turns a token into a task that completes successfully, rather than as canceled, once the token
 * is canceled.
 */
using System.Threading;
using System.Threading.Tasks;

namespace IXRIRIX.Common.Extensions
{
    public static class CancellationTokenExtensions
    {
        public static Task WhenCanceled(this CancellationToken token)
        {
            var canceled = new TaskCompletionSource<bool>();
            // An already canceled token runs the callback at once, so the task completes
            // immediately. A token that can never be canceled leaves the task pending forever.
            token.Register(() => canceled.TrySetResult(true));
            return canceled.Task;
        }
    }
}
