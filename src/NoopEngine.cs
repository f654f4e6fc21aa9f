/*
 * Engine that does nothing: each operation returns a completed task, StartProxy is empty, and its
 * type is EngineType.Other. The three subclasses add only marker interfaces, so a no-op engine can
 * be supplied wherever a WSL 2, Hyper-V or Windows-containers engine is required.
 */
using System.Threading;
using System.Threading.Tasks;
using Docker.ApiServices.StateMachines;

namespace Docker.Engines
{
    public class NoopEngine : IContainerEngine
    {
        public Task DoStartAsync(CancellationToken cancellationToken)
        {
            return Task.CompletedTask;
        }

        public Task DoStopAsync(CancellationToken cancellationToken)
        {
            return Task.CompletedTask;
        }

        public Task DoCheckPreconditionsAsync(CancellationToken cancellationToken)
        {
            return Task.CompletedTask;
        }

        public Task DoDestroyAsync(bool keepData)
        {
            return Task.CompletedTask;
        }

        public EngineType Type => EngineType.Other;

        public void StartProxy() { }
    }

    public class NoopLinuxWSL2Engine : NoopEngine, ILinuxWSL2Engine
    {
    }

    public class NoopLinuxHyperVEngine : NoopEngine, ILinuxHyperVEngine
    {
    }

    public class NoopWindowsContainersEngine : NoopEngine, IWindowsContainersEngine
    {
    }
}
