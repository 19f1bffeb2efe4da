namespace HiveGateway.Extensions
{
    public static class TaskExtensions
    {
        /// <summary>
        /// Throws TimeoutException when the task has not completed within that many milliseconds.
        /// </summary>
        public static async Task<T> TimeoutAfter<T>(this Task<T> task, int milliseconds)
        {
            if (await Task.WhenAny(task, Task.Delay(milliseconds)) != task)
            {
                throw new TimeoutException();
            }
            return await task;
        }
    }
}
