using System.Threading.Tasks;

namespace Docker.ApiServices.Analytics
{
    public interface IAnalytics
    {
        Task TrackAsync(AnalyticEvents analyticEvent);
    }
}
