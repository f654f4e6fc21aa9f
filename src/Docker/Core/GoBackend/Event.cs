namespace Docker.Core.GoBackend
{
    public class Event
    {
        public string Content { get; set; }

        /// <summary>
        /// The engine state that the event reports.
        /// </summary>
        public string Docker { get; set; }
    }
}
