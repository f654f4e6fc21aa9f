/*
 * Carries one error message in a public, settable string field that stays null until assigned.
 */
namespace Docker.Engines
{
    public class HyperVEngineError
    {
        public string Message;
    }
}
