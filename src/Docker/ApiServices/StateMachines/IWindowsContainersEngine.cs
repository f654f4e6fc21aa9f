using Docker.Core.Di;
using Docker.Engines;

namespace Docker.ApiServices.StateMachines
{
    [ImplementedBy(typeof(WindowsContainersEngine))]
    public interface IWindowsContainersEngine : IContainerEngine
    {
    }
}
