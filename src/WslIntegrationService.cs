/*
 * Keeps one WslIntegrationAgent for each WSL distro that settings and the installed distros say
 * should be integrated, keyed by name in _agents. StartAsync creates a fresh token and subscribes
 * to Kubernetes state, default-distro and selected-distro notifications with it. It then builds
 * the agents, starts them, and waits for each one either to stop or to answer the readiness check
 * on the cross-distro named pipe. Later distro notifications call ResyncAsync, which kills agents
 * that are no longer wanted and starts new ones at once. Kubernetes entering Running merges
 * kubeconfig into every agent. Stop cancels the token, which makes ResyncAsync a no-op, and kills
 * all agents. Every access to _agents happens under a lock on the dictionary itself.
 */
using Docker.ApiServices.Kubernetes;
using Docker.ApiServices.Services.SettingsServices;
using Docker.ApiServices.UserPrompts;
using Docker.ApiServices.WSL2;
using Docker.Core;
using Docker.Core.Cli;
using Docker.Core.IPC;
using Docker.Core.Logging;
using Docker.WPF;
using HttpOverStream.Logging;
using HttpOverStream.NamedPipe;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Docker.Engines
{
    public class WslIntegrationService : IWslIntegrationService
    {
        /// <summary>
        /// Keyed by distro name; also serves as the lock object for all agent bookkeeping.
        /// </summary>
        private readonly Dictionary<string, WslIntegrationAgent> _agents = new Dictionary<string, WslIntegrationAgent>();
        private readonly ICmd _cmd;
        private readonly ISettingsLoader _settingsLoader;
        private readonly IDynamicPaths _dynamicPaths;
        private readonly IWslDistroInfoProvider _wslDistroInfoProvider;
        private readonly Mediator<WslIntegrationSettingsChanged> _distroResourcesMediator;
        private readonly Mediator<KubernetesStateNotification> _kubernetesStateMediator;
        private readonly Mediator<DefaultWSLDistroChanged> _defaultDistroMediator;
        private readonly IWSLIntegrationPrompt _wslIntegrationPrompt;
        private readonly ICliOptionsLoader _cliOptionsLoader;
        private readonly ISystemShutdownCancellationTokenSource _systemShutdownCTS;
        private readonly Logger _logger;
        private CancellationTokenSource _cts = new CancellationTokenSource();

        public WslIntegrationService(ICmd cmd, ISettingsLoader settingsLoader, IDynamicPaths dynamicPaths, IWslDistroInfoProvider wslDistroInfoProvider, Mediator<WslIntegrationSettingsChanged> distroResourcesMediator, Mediator<KubernetesStateNotification> kubernetesStateMediator, Mediator<DefaultWSLDistroChanged> defaultDistroMediator, IWSLIntegrationPrompt wslIntegrationPrompt, ICliOptionsLoader cliOptionsLoader, ISystemShutdownCancellationTokenSource systemShutdownCTS)
        {
            // The initial source is cancelled so ResyncAsync returns early until StartAsync
            // replaces it with a live one.
            _cts.Cancel();
            _cmd = cmd;
            _settingsLoader = settingsLoader;
            _dynamicPaths = dynamicPaths;
            _wslDistroInfoProvider = wslDistroInfoProvider;
            _distroResourcesMediator = distroResourcesMediator;
            _kubernetesStateMediator = kubernetesStateMediator;
            _defaultDistroMediator = defaultDistroMediator;
            _wslIntegrationPrompt = wslIntegrationPrompt;
            _cliOptionsLoader = cliOptionsLoader;
            _systemShutdownCTS = systemShutdownCTS;
            _logger = new Logger(typeof(WslIntegrationService));
        }

        public async Task ResyncAsync()
        {
            if (_cts.Token.IsCancellationRequested)
            {
                return;
            }

            await SyncAgentsAsync(start: true);
        }

        /// <summary>
        /// When start is false, agents are only created, registered and returned, and StartAsync
        /// runs them itself. When it is true, new agents run straight away and get credentials
        /// first if the cluster is running.
        /// </summary>
        private async Task<List<WslIntegrationAgent>> SyncAgentsAsync(bool start)
        {
            // Computed before taking the lock because it awaits the distro list.
            HashSet<string> desiredDistros = await GetDesiredDistrosAsync();
            var newAgents = new List<WslIntegrationAgent>();

            lock (_agents)
            {
                // Decided once per sync, so every agent created in this pass gets the same choice.
                var mergeKubeConfig = start && MustMergeKubeConfig();
                var distrosToRemove = new List<string>();
                foreach (var pair in _agents)
                {
                    if (!desiredDistros.Contains(pair.Key))
                    {
                        distrosToRemove.Add(pair.Key);
                    }
                }

                // Names are collected first and removed afterwards because a Dictionary cannot be
                // modified while it is being enumerated.
                foreach (string name in distrosToRemove)
                {
                    _agents[name].Kill();
                    _ = _agents.Remove(name);
                }

                foreach (string desiredDistroName in desiredDistros)
                {
                    if (!_agents.ContainsKey(desiredDistroName))
                    {
                        // A quick uname run checks that the distro can start; a failing distro is
                        // only logged and, since it is not registered, is tried again on the next
                        // sync.
                        var result = _cmd.Run("wsl.exe", $"-d {desiredDistroName} uname", 10000);
                        if (result.ExitCode != 0)
                        {
                            _logger.Warning($"unable to setup integration in distro {desiredDistroName}: {result.CombinedOutput}");
                        }
                        else
                        {
                            var agent = new WslIntegrationAgent(_cmd,
                                desiredDistroName,
                                _settingsLoader,
                                _dynamicPaths,
                                _wslDistroInfoProvider,
                                _wslIntegrationPrompt,
                                _cliOptionsLoader,
                                _systemShutdownCTS);
                            // Registered before any run starts, so a concurrent sync sees it and
                            // does not create a second agent.
                            _agents[desiredDistroName] = agent;
                            newAgents.Add(agent);
                            if (start)
                            {
                                if (mergeKubeConfig)
                                {
                                    agent.MergeKubeConfig();
                                }

                                // Not awaited; the agent's loop runs in the background until it
                                // ends or is killed.
                                agent.RunAsync().Forget();
                            }
                        }
                    }
                }
            }

            return newAgents;
        }

        /// <summary>
        /// Keeps only selected names that match an installed distro with WSL 2 or later, excluding
        /// the platform's own distros. Example: selected {A, B} where B is WSL 1 gives {A}; with
        /// default integration on and A also the default, the set stays {A} because it is a
        /// HashSet.
        /// </summary>
        private async Task<HashSet<string>> GetDesiredDistrosAsync()
        {
            var settings = _settingsLoader.Get();
            var wsl2Distros = (await _wslDistroInfoProvider.GetAllWslDistrosAsync().ConfigureAwait(false))
                .WithWsl2PlusOnly()
                .WithoutDockerDesktopDistros()
                .ToList();

            // A null selection list counts as empty.
            var selectedDistros = (settings.IntegratedWslDistros ?? Array.Empty<string>())
                .Where(name => wsl2Distros.Any(distro => distro.Name == name));

            var desiredDistros = new HashSet<string>(selectedDistros);

            if (settings.EnableIntegrationWithDefaultWslDistro)
            {
                var defaultDistroName = wsl2Distros.Default();
                if (defaultDistroName != null)
                {
                    desiredDistros.Add(defaultDistroName.Value.Name);
                }
            }

            return desiredDistros;
        }

        public async Task StartAsync()
        {
            // Replaces the cancelled source, so from here on ResyncAsync does real work.
            _cts = new CancellationTokenSource();
            var cancellationToken = _cts.Token;

            // Subscriptions are made before the first sync, so a change that arrives during it
            // triggers a resync.
            _ = _kubernetesStateMediator.Register(OnKubeStateChanged, cancellationToken);
            _ = _defaultDistroMediator.Register(OnDefaultDistroChanged, cancellationToken);
            _ = _distroResourcesMediator.Register(OnSelectedDistrosChanged, cancellationToken);

            // Agents that a resync has already started are not in this list, so none runs twice.
            var newAgents = await SyncAgentsAsync(start: false).ConfigureAwait(false);
            List<(Task agentCompletedTask, Task distroReadyTask)> waitList = new List<(Task agentCompletedTask, Task distroReadyTask)>();
            lock (_agents)
            {
                var mergeKubeConfig = MustMergeKubeConfig();
                foreach (var agent in newAgents)
                {
                    // The run task is kept so the wait below also ends if the agent's loop stops
                    // before the distro reports ready.
                    var runTask = agent.RunAsync();
                    if (mergeKubeConfig)
                    {
                        agent.MergeKubeConfig();
                    }

                    waitList.Add((runTask, WaitForDistroReadyAsync(agent.DistroName, cancellationToken)));
                }
            }

            // Agents are awaited one after another. StartAsync therefore returns only once every
            // new agent has stopped or reported ready. A cancelled readiness task completes
            // WhenAny without throwing.
            foreach ((Task agentCompletedTask, Task distroReadyTask) in waitList)
            {
                _ = await Task.WhenAny(agentCompletedTask, distroReadyTask).ConfigureAwait(false);
            }
        }

        private bool MustMergeKubeConfig()
        {
            // True only when the last published Kubernetes status maps to Running.
            KubernetesStatus state = KubernetesStatus.ByCode(_kubernetesStateMediator.LastValue?.State);
            return state == KubernetesStatus.Running;
        }

        /// <summary>
        /// Polls the cross-distro service until /check for this distro returns a success status. A
        /// new client is built for each attempt. A non-success status retries at once, while other
        /// exceptions wait 250 ms first. Cancellation is rethrown so the caller's wait can end.
        /// </summary>
        private async Task WaitForDistroReadyAsync(string name, CancellationToken cancellationToken)
        {
            while (true)
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    throw new OperationCanceledException();
                }

                using (var client = CreateCrossDistroHttpClient())
                {
                    try
                    {
                        var response = await client.GetAsync($"/check?distro={name}", cancellationToken);
                        if (response.IsSuccessStatusCode)
                        {
                            break;
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        throw;
                    }
                    catch
                    {
                        await Task.Delay(250);
                    }
                }
            }
        }

        /// <summary>
        /// The notification's content is ignored; a full resync re-reads settings and distros.
        /// </summary>
        private void OnSelectedDistrosChanged(WslIntegrationSettingsChanged obj)
        {
            ResyncAsync().Forget();
        }

        private void OnDefaultDistroChanged(DefaultWSLDistroChanged obj)
        {
            ResyncAsync().Forget();
        }

        /// <summary>
        /// Only a transition to Running matters; any other state does nothing here.
        /// </summary>
        private void OnKubeStateChanged(KubernetesStateNotification state)
        {
            if (MustMergeKubeConfig())
            {
                lock (_agents)
                {
                    foreach (var pair in _agents)
                    {
                        pair.Value.MergeKubeConfig();
                    }
                }
            }
        }

        public void Stop()
        {
            // Cancelling first makes any ResyncAsync that follows return early instead of creating
            // new agents.
            _cts.Cancel();
            lock (_agents)
            {
                foreach (var pair in _agents)
                {
                    pair.Value.Kill();
                }

                // Cleared so that a later StartAsync builds every agent afresh.
                _agents.Clear();
            }
        }

        /// <summary>
        /// Each agent stays registered; its process is stopped and restarted without prompting the
        /// user.
        /// </summary>
        public void TriggerAgentRestart()
        {
            lock (_agents)
            {
                foreach (var pair in _agents)
                {
                    pair.Value.TriggerRestart();
                }
            }
        }

        private HttpClient CreateCrossDistroHttpClient()
        {
            // Each call returns a new client over a local named pipe with a 10-second connection
            // timeout; the caller disposes it.
            return new NamedPipeHttpClientBuilder("dockerWSLCrossDistroService")
                .WithLogger(new LoggerAdapter(_logger))
                .WithDelegatingHandler(new Client(nameof(WslIntegrationService), "WSLCrossDistroService"))
                .WithNamedPipeConnectionTimeout(TimeSpan.FromSeconds(10))
                .Build();
        }
    }
}
