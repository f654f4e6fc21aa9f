using Docker.Core.Di;
using Docker.Engines;

namespace Docker.ApiServices.StateMachines
{
    [ImplementedBy(typeof(NoopLinuxWSL2Engine))]
    public interface ILinuxWSL2Engine : IContainerEngine
    {
    }
}
