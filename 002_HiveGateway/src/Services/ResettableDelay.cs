using System.Runtime.CompilerServices;

namespace HiveGateway.Services
{
    /// <summary>
    /// A delay that is awaited for true when it runs out, or false when it is aborted first.
    /// </summary>
    public class ResettableDelay
    {
        private readonly TaskCompletionSource<bool> completion = new TaskCompletionSource<bool>();
        private readonly CancellationTokenSource cancel = new CancellationTokenSource();

        public ResettableDelay(TimeSpan delay)
        {
            Task.Delay(delay, cancel.Token).ContinueWith(t => completion.TrySetResult(!t.IsCanceled));
        }

        public void Abort()
        {
            cancel.Cancel();
        }

        public TaskAwaiter<bool> GetAwaiter()
        {
            return completion.Task.GetAwaiter();
        }
    }
}
