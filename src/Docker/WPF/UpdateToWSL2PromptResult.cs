namespace Docker.WPF
{
    public class UpdateToWSL2PromptResult
    {
        public bool EnableWSL2 { get; set; }

        /// <summary>
        /// The user asked never to be asked again.
        /// </summary>
        public bool SkipPrompt { get; set; }
    }
}
