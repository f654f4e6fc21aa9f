/*
 * Holds a single error message in a writable public field, null unless code sets it.
 */
namespace Docker.Engines.WSL2
{
    public class WSLEngineError
    {
        public string Message;
    }
}
