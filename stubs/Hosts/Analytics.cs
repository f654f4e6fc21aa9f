// Stand-in for the caller's analytics (IAnalytics): keeps the tracked events.
using System.Collections.Concurrent;
using System.Threading.Tasks;
using Docker.ApiServices.Analytics;

namespace Docker.Stubs.Hosts
{
    public class Analytics : IAnalytics
    {
        public ConcurrentQueue<AnalyticEvents> Tracked { get; } = new ConcurrentQueue<AnalyticEvents>();

        public Task TrackAsync(AnalyticEvents analyticEvent)
        {
            Tracked.Enqueue(analyticEvent);
            return Task.CompletedTask;
        }
    }
}
