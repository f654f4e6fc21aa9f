/*
 * Turns changes under the WSL registry key into DefaultWSLDistroChanged events: Start registers a
 * callback with RegistryWatcher that raises a default-valued event on the injected mediator
 * whenever the watcher reports a change.
 */
using Docker.Core;

namespace Docker.Engines
{
    public class DefaultWSLDistroWatcher
    {
        private readonly Mediator<DefaultWSLDistroChanged> _defaultDistroChangedMediator;

        public DefaultWSLDistroWatcher(Mediator<DefaultWSLDistroChanged> defaultDistroChangedMediator)
        {
            _defaultDistroChangedMediator = defaultDistroChangedMediator;
        }

        public void Start()
        {
            RegistryWatcher.HandleRegistryKeyChange("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Lxss",
                () => _defaultDistroChangedMediator.Raise(default(DefaultWSLDistroChanged)));
        }
    }
}
