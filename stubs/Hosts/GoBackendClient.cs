// Stand-in for the program's backend (IGoBackendClient): keeps the events pushed to it (and hands each to the
// action given, if any), deletes the daemon options of a mode from the daemon-options stand-in, and unpauses
// the VM of the service stand-in.
using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using Docker.Core;
using Docker.Core.GoBackend;

namespace Docker.Stubs.Hosts
{
    public class GoBackendClient : IGoBackendClient
    {
        private readonly ServiceApiClient _service;
        private readonly DaemonConfigLoader _daemonConfig;
        private readonly Action<Event> _onEvent;

        public GoBackendClient(ServiceApiClient service, DaemonConfigLoader daemonConfig, Action<Event> onEvent = null)
        {
            _service = service;
            _daemonConfig = daemonConfig;
            _onEvent = onEvent;
        }

        public ConcurrentQueue<Event> Events { get; } = new ConcurrentQueue<Event>();

        public Task PushEventAsync(Event e)
        {
            Events.Enqueue(e);
            _onEvent?.Invoke(e);
            return Task.CompletedTask;
        }

        public Task DeleteDaemonConfigAsync(ContainerEngineMode mode)
        {
            if (mode != ContainerEngineMode.WindowsContainers) _daemonConfig.Delete(ContainerEngineMode.Linux);
            if (mode != ContainerEngineMode.Linux) _daemonConfig.Delete(ContainerEngineMode.WindowsContainers);
            return Task.CompletedTask;
        }

        public Task UnpauseAsync()
        {
            _service.VmPaused = false;
            return Task.CompletedTask;
        }
    }
}
