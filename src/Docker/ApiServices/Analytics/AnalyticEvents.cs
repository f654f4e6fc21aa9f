namespace Docker.ApiServices.Analytics
{
    public enum AnalyticEvents
    {
        TutorialOnboardingSteps,
        Reset,
        RemoveData,
        Restart,
        AskingUserForWSL2Update,
        UserSelectedUpdateAndNeverAsk,
        UserSelectedDoNotUpdateAndNeverAsk,
        UserDidNotSelectOnWSL2Prompt
    }
}
