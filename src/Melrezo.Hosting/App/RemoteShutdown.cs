/*
 * Holds a token that Shutdown cancels, so code that watches Token can stop when the node is told
 * to shut down.
 */
using System.Threading;

namespace Melrezo.Hosting
{
    public class RemoteShutdown
    {
        private readonly CancellationTokenSource cancellation = new CancellationTokenSource();

        public CancellationToken Token => this.cancellation.Token;

        public void Shutdown()
        {
            this.cancellation.Cancel();
        }
    }
}
