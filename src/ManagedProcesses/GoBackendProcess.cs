/*
 * Owns three Go child processes (the backend, the dev environments service and the extension
 * manager) and starts and stops them as one unit. The backend arguments are assembled once in the
 * constructor from the command-line options; the other two processes get fixed arguments. A flag
 * guards Start, so a second call does nothing until Stop clears it. A failure starting the backend
 * propagates, while failures of the other two are only logged.
 */
using System;
using System.Collections.Generic;
using Docker.Core;

namespace Docker.Engines.ManagedProcesses
{
    public class GoBackendProcess : IGoBackendProcess
    {
        /// <summary>
        /// A backend exit with this code is left out of the termination notification, because the
        /// predicate passed below returns false only for it.
        /// </summary>
        private const int ExitCodeLicenseNotAccepted = 2;

        private readonly ILogger _logger = new Logger(typeof(GoBackendProcess));
        private readonly ManagedProcess _backendProcess;
        private readonly ManagedProcess _devEnvsProcess;
        private readonly ManagedProcess _extensionManagerProcess;
        private readonly string _args;
        private bool _started;

        // This process wraps the different Go processes running in the Backend. eg: com.docker.backend.exe or com.docker.dev-envs.exe
        public GoBackendProcess(
            ISystemShutdownCancellationTokenSource shutdownCTS,
            CommandLineOptions commandLineOptions,
            Mediator<Shutdown> shutdownMediator)
        {
            // Only the backend is given an exit-code filter and a callback that raises a Shutdown
            // on the mediator when it terminates.
            _backendProcess = new ManagedProcess(
                shutdownCTS,
                typeof(GoBackendProcess),
                "com.docker.backend.exe",
                shouldNotifyBackendTermination: exitCode => exitCode != ExitCodeLicenseNotAccepted,
                shouldShutdownOnBackendTermination: () => shutdownMediator.Raise(new Shutdown()));
            _devEnvsProcess = new ManagedProcess(
                shutdownCTS,
                "DevEnvBackendProcess",
                "com.docker.dev-envs.exe",
                logStderr: true);
            _extensionManagerProcess = new ManagedProcess(
                shutdownCTS,
                "ExtensionManagerProcess",
                "com.docker.extensions.exe",
                logStderr: true);
            // Flags are appended in a fixed order. For example, with Stage and AcceptLicense set
            // and the other options off, the arguments end in "-native-api -stage
            // -accept-license". The token threshold is appended as given, without quoting.
            string backendArgs = "-addr unix:\\\\.\\pipe\\dockerBackendApiServer -native-api";
            if (commandLineOptions.AddHostDockerInternalRegistry)
            {
                backendArgs += " -add-host-docker-internal-registry";
            }
            if (commandLineOptions.Stage)
            {
                backendArgs += " -stage";
            }
            if (!string.IsNullOrEmpty(commandLineOptions.TokenRefreshThreshold))
            {
                backendArgs += " -token-refresh-threshold " + commandLineOptions.TokenRefreshThreshold;
            }
            if(commandLineOptions.AcceptLicense)
            {
                backendArgs += " -accept-license";
            }

            _args = backendArgs;
            _started = false;
        }

        public void Start()
        {
            if (_started)
            {
                return;
            }

            // The backend starts first and outside any try block. If it throws, the two helpers
            // are not started and _started stays false, so a later Start call runs everything
            // again.
            _backendProcess.Start(_args, envVar: new Dictionary<string, string>
            {
                { "GRPC_GO_LOG_SEVERITY_LEVEL", "info" },
                { "GRPC_GO_LOG_VERBOSITY_LEVEL", "99" }
            });
            try
            {
                _devEnvsProcess.Start("");
            }
            catch (Exception e)
            {
                _logger.Error("Error starting dev envs: " + e.Message);
            }
            try
            {
                _extensionManagerProcess.Start("--address \\\\.\\pipe\\dockerExtensionManagerAPI");
            }
            catch (Exception e)
            {
                _logger.Error("Error starting extension manager: " + e.Message);
            }
            _started = true;
        }

        public void Stop()
        {
            _backendProcess.Stop();
            _devEnvsProcess.Stop();
            _extensionManagerProcess.Stop();
            _started = false;
        }
    }
}
