using System.Runtime.CompilerServices;

namespace HiveGateway.Services
{
    /// <summary>
    /// A delay that is awaited for true when it runs out, or false when it is aborted first.
    /// </summary>
    public class ResettableDelay
    {
        private readonly CancellationTokenSource cancel = new CancellationTokenSource();
        private readonly Task<bool> elapsed;

        public ResettableDelay(TimeSpan delay)
        {
            elapsed = Task.Delay(delay, cancel.Token).ContinueWith(t => !t.IsCanceled);
        }

        public void Abort()
        {
            cancel.Cancel();
        }

        public TaskAwaiter<bool> GetAwaiter()
        {
            return elapsed.GetAwaiter();
        }
    }
}
