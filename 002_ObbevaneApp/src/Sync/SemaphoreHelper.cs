using System;
using System.Threading;
using System.Threading.Tasks;

namespace Obbevan.eApp.Sync
{
    /// <summary>
    /// One lock per type: work passed with the same type runs one at a time.
    /// </summary>
    public static class SemaphoreHelper
    {
        /// <summary>
        /// Waits for the lock of T, runs the work and releases the lock, also when the work fails.
        /// </summary>
        public static async Task Wait<T>(Func<Task> work)
        {
            await Lock<T>.Semaphore.WaitAsync();
            try
            {
                await work();
            }
            finally
            {
                Lock<T>.Semaphore.Release();
            }
        }

        private static class Lock<T>
        {
            internal static readonly SemaphoreSlim Semaphore = new SemaphoreSlim(1, 1);
        }
    }
}
