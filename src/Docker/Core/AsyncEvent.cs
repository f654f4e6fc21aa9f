using System.Threading.Tasks;

namespace Docker.Core
{
    /// <summary>
    /// One raised value, with a task that completes with the event raised after it.
    /// </summary>
    public class AsyncEvent<T>
    {
        private readonly TaskCompletionSource<AsyncEvent<T>> _next =
            new TaskCompletionSource<AsyncEvent<T>>(TaskCreationOptions.RunContinuationsAsynchronously);

        internal AsyncEvent(T value)
        {
            Value = value;
        }

        public T Value { get; }

        public Task<AsyncEvent<T>> Next => _next.Task;

        internal void SetNext(AsyncEvent<T> next)
        {
            _next.SetResult(next);
        }
    }
}
