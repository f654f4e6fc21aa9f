using Docker.Core.Di;
using Docker.Engines;

namespace Docker.ApiServices.StateMachines
{
    [ImplementedBy(typeof(LinuxHyperVEngine))]
    public interface ILinuxHyperVEngine : IContainerEngine
    {
    }
}
