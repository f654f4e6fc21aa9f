/*
 * Asks the user whether to move from the current engine to the WSL 2 engine, and returns whichever
 * engine should be used afterwards. The prompt appears only when the settings and the OS allow it.
 * The answer is tracked in analytics, and a never-ask-again choice is saved to settings. An
 * accepted update stops and destroys the current engine before WslEngineEnabled is saved.
 */
using Docker.ApiServices.Analytics;
using Docker.ApiServices.StateMachines;
using Docker.Core;
using Docker.WPF;
using System;
using System.Threading.Tasks;

namespace Docker.Engines.WSL2
{
    public class UpdateToWSL2
    {
        private readonly IWindowsOsInfo _osInfo;
        private readonly ISettingsLoader _settingsLoader;
        private readonly IAnalytics _analytics;
        private readonly IUpdateToWSL2Prompt _updateToWSL2Prompt;
        private readonly ILogger _logger = new Logger(typeof(UpdateToWSL2));

        public UpdateToWSL2(IWindowsOsInfo osInfo, ISettingsLoader settingsLoader, IUpdateToWSL2Prompt updateToWSL2Prompt, IAnalytics analytics)
        {
            _osInfo = osInfo;
            _settingsLoader = settingsLoader;
            _updateToWSL2Prompt = updateToWSL2Prompt;
            _analytics = analytics;
        }

        public async Task<IEngineStateMachine> PromptForUpdateIfNeededAsync(IEngineStateMachine currentEngine, IEngineStateMachine wslEngine)
        {
            Settings settings = _settingsLoader.Get();
            if (!ShouldShowPrompt(settings))
            {
                return currentEngine;
            }

            // Analytics calls are fired without being awaited, so tracking does not hold up the
            // prompt flow.
            _analytics.TrackAsync(AnalyticEvents.AskingUserForWSL2Update).Forget();
            _logger.Debug("Asking user for WSL2 update");
            UpdateToWSL2PromptResult answer = await _updateToWSL2Prompt.AskForUpdateAsync();
            _logger.Debug($"User answer is: EnableWSL2 = {answer.EnableWSL2}. SkipPrompt = {answer.SkipPrompt}");

            // SkipPrompt is saved whatever EnableWSL2 is, so a user who declines with it set is
            // not asked again; ShouldShowPrompt checks SkipUpdateToWSLPrompt.
            if (answer.SkipPrompt)
            {
               _settingsLoader.SaveChanges(s => s.SkipUpdateToWSLPrompt = true);
               AnalyticEvents trackEvent = answer.EnableWSL2
                   ? AnalyticEvents.UserSelectedUpdateAndNeverAsk
                   : AnalyticEvents.UserSelectedDoNotUpdateAndNeverAsk;
               _analytics.TrackAsync(trackEvent).Forget();
            }
            else
            {
                _analytics.TrackAsync(AnalyticEvents.UserDidNotSelectOnWSL2Prompt).Forget();
            }

            if (!answer.EnableWSL2)
            {
                return currentEngine;
            }

            // Awaiting CurrentState first lets any in-flight transition finish before the stop.
            // WslEngineEnabled is saved only after stop and destroy complete, so an exception in
            // either leaves the setting unchanged.
            _logger.Info("Waiting current engine transition, and stop it");
            await currentEngine.CurrentState;
            await currentEngine.StopAsync();
            await currentEngine.DestroyAsync(true);

            _settingsLoader.SaveChanges(s => s.WslEngineEnabled = true);
            return wslEngine;
        }

        /// <summary>
        /// All four conditions must hold; for example, a user on Windows containers is never
        /// prompted, even on an OS that can run WSL 2.
        /// </summary>
        private bool ShouldShowPrompt(Settings settings)
        {
            return !settings.SkipUpdateToWSLPrompt
                   && !settings.WslEngineEnabled
                   && !settings.UseWindowsContainers
                   && _osInfo.CanRunWSL2;
        }
    }
}
