/*
 * Reports whether a task exists and has not finished; null counts as not busy.
 */
using System.Threading.Tasks;

namespace Obbevan.eApp.Extensions
{
    public static class TaskExtensions
    {
        public static bool IsBusy(this Task source)
        {
            return source != null && !source.IsCompleted;
        }
    }
}
