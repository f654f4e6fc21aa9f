namespace Docker.Core
{
    /// <summary>
    /// Raised when the program has to shut down.
    /// </summary>
    public class Shutdown
    {
    }
}
