/*
 * Returns a per-line log callback paired with a task that faults with
 * WSL2ErrorFoundInLogsException on the first line containing one of three error markers. The task
 * is only ever faulted, never completed successfully, and TrySetException turns later matching
 * lines into no-ops.
 */
using System;
using System.Threading.Tasks;

namespace Docker.Engines.WSL2
{
    public static class WSL2FailFastLogFilter
    {
        public static (Action<string> action, Task task) CreateFilterAndTask()
        {
            var tcs = new TaskCompletionSource<object>();
            void filter(string line)
            {
                if (line.Contains("Error creating 000-metadata")
                    || line.Contains("Error creating 002-bridge")
                    || line.Contains("OCI runtime create failed"))

                {
                    tcs.TrySetException(
                        new WSL2ErrorFoundInLogsException(
                            "Error found in logs indicating startup will most likely fail: " + line));
                }
            }

            return (filter, tcs.Task);
        }
    }

    public class WSL2ErrorFoundInLogsException : Exception
    {
        public WSL2ErrorFoundInLogsException() { }

        public WSL2ErrorFoundInLogsException(string message)
            : base(message) { }
    }
}
