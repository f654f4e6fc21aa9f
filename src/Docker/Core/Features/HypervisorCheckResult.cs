namespace Docker.Core.Features
{
    public class HypervisorCheckResult
    {
        public bool VmmsServiceAvailable { get; set; }

        /// <summary>
        /// The error that the vmms service reported, or null.
        /// </summary>
        public string VmmsServiceError { get; set; }

        public bool HypervisorPresent { get; set; }
    }
}
