namespace Docker.Core
{
    /// <summary>
    /// A reader of a mediator's events: Current is the latest one, and its Next the one raised after it.
    /// </summary>
    public class AsyncEventStream<T>
    {
        private readonly Mediator<T> _mediator;

        internal AsyncEventStream(Mediator<T> mediator)
        {
            _mediator = mediator;
        }

        public AsyncEvent<T> Current => _mediator.Current;
    }
}
