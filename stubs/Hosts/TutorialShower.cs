// Stand-in for the caller's tutorial (ITutorialShower): counts the times it was shown.
using System.Threading;
using Docker.ApiServices.UserPrompts;

namespace Docker.Stubs.Hosts
{
    public class TutorialShower : ITutorialShower
    {
        private int _shows;

        public int Shows => Volatile.Read(ref _shows);

        public void Show(IElectronWindows electronWindows)
        {
            Interlocked.Increment(ref _shows);
        }
    }
}
