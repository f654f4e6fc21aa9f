/*
 * Models the engine status that the lifecycle server returns as JSON, with each property mapped to
 * its JSON key. The static strings are the known Engine values, and stopped is the empty string.
 * ToString adds the current action only when the engine is not running.
 */
using System;
using Newtonsoft.Json;

namespace Docker.Engines
{
    public class DockerState
    {
        public static string EngineStateStopped = "";
        public static string EngineStateStarting = "starting";
        public static string EngineStateRunning = "running";
        public static string EngineStateFailed = "failed";
        [JsonProperty("engine")]
        public string Engine { get; set; }
        [JsonProperty("current_action")]
        public string CurrentAction { get; set; }
        [JsonProperty("current_action_start")]
        public DateTime CurrentActionStart { get; set; }
        [JsonProperty("error")]
        public string Error { get; set; }

        public override string ToString()
        {
            var result = "Engine state: " + this.Engine;
            // The comparison is by value. For example, Engine "starting" with action X gives
            // "Engine state: starting. Current action: X". A null Engine also takes this branch.
            if (this.Engine != EngineStateRunning)
            {
                result = result + ". Current action: " + this.CurrentAction;
            }

            return result;
        }
    }
}
