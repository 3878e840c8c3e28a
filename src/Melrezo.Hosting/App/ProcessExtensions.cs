/*
 * Lets callers await a Process exit. The wait completes when the Exited event fires, returns at
 * once if the process has already exited, and is cancelled through the token.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace Melrezo.Hosting
{
    public static class ProcessExtensions
    {
        public static async Task WaitForExitAsync(this Process process,
                                                  CancellationToken cancellationToken = default(CancellationToken))
        {
            // Running continuations asynchronously keeps the awaiting code off the thread that
            // raises Exited.
            var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            EventHandler onExited = (sender, args) => tcs.TrySetResult(true);
            process.EnableRaisingEvents = true;
            process.Exited += onExited;

            try
            {
                // Checked after the handler is attached, so an exit between the two steps is not
                // missed.
                if (process.HasExited)
                {
                    return;
                }

                // Cancellation makes the await throw TaskCanceledException; the handler is still
                // removed in finally.
                using (cancellationToken.Register(() => tcs.TrySetCanceled()))
                {
                    await tcs.Task.ConfigureAwait(false);
                }
            }
            finally
            {
                process.Exited -= onExited;
            }
        }
    }
}
