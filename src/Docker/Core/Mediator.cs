namespace Docker.Core
{
    /// <summary>
    /// Hands each raised value to the streams made from it; LastValue is default(T) until the first Raise.
    /// </summary>
    public class Mediator<T>
    {
        private readonly object _lock = new object();
        private AsyncEvent<T> _current = new AsyncEvent<T>(default(T));

        public T LastValue => Current.Value;

        internal AsyncEvent<T> Current
        {
            get
            {
                lock (_lock)
                {
                    return _current;
                }
            }
        }

        public void Raise(T value)
        {
            AsyncEvent<T> previous, next;
            lock (_lock)
            {
                previous = _current;
                _current = next = new AsyncEvent<T>(value);
            }
            previous.SetNext(next);
        }

        public AsyncEventStream<T> ToAsyncEventStream()
        {
            return new AsyncEventStream<T>(this);
        }
    }
}
