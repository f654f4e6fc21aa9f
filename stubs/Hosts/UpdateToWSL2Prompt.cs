// Stand-in for the caller's dialog offering WSL 2 (IUpdateToWSL2Prompt): answers as set, counts the asks.
using System.Threading;
using System.Threading.Tasks;
using Docker.WPF;

namespace Docker.Stubs.Hosts
{
    public class UpdateToWSL2Prompt : IUpdateToWSL2Prompt
    {
        private int _asks;

        public UpdateToWSL2PromptResult Answer { get; set; } = new UpdateToWSL2PromptResult();

        public int Asks => Volatile.Read(ref _asks);

        public Task<UpdateToWSL2PromptResult> AskForUpdateAsync()
        {
            Interlocked.Increment(ref _asks);
            return Task.FromResult(Answer);
        }
    }
}
