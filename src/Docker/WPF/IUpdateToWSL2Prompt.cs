using System.Threading.Tasks;

namespace Docker.WPF
{
    /// <summary>
    /// The dialog that offers to move the Linux engine from Hyper-V to WSL 2.
    /// </summary>
    public interface IUpdateToWSL2Prompt
    {
        Task<UpdateToWSL2PromptResult> AskForUpdateAsync();
    }
}
