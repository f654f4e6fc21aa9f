using System.Threading.Tasks;

namespace Docker.Core
{
    /// <summary>
    /// The engine API; GetAsync throws while the engine does not answer.
    /// </summary>
    public interface IDockerDaemonClient
    {
        Task GetAsync(string path);
    }
}
