namespace Docker.ApiServices.UserPrompts
{
    /// <summary>
    /// The windows of the program's user interface.
    /// </summary>
    public interface IElectronWindows
    {
    }
}
