using System.Threading.Tasks;

namespace Docker.Core
{
    public interface ITrackedSettingsLoader : ISettingsLoader
    {
        /// <summary>
        /// Puts every setting back to its default.
        /// </summary>
        Task Reset();
    }
}
