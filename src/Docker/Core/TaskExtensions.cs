using System.Threading.Tasks;

namespace Docker.Core
{
    public static class TaskExtensions
    {
        private static readonly ILogger Logger = new Logger(typeof(TaskExtensions));

        /// <summary>
        /// Lets the task run on without waiting for it; a fault is logged instead of being lost.
        /// </summary>
        public static void Forget(this Task task)
        {
            task.ContinueWith(t => Logger.Error($"Forgotten task failed: {t.Exception?.GetBaseException()}"),
                TaskContinuationOptions.OnlyOnFaulted);
        }

        public static bool IsPending(this Task task)
        {
            return !task.IsCompleted;
        }
    }
}
