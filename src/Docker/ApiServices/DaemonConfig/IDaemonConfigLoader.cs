using System.Threading.Tasks;
using Docker.Core;

namespace Docker.ApiServices.DaemonConfig
{
    public interface IDaemonConfigLoader
    {
        /// <summary>
        /// The daemon options of the mode, as JSON text.
        /// </summary>
        Task<string> GetAsync(ContainerEngineMode mode);
    }
}
