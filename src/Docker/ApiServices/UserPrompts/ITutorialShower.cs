namespace Docker.ApiServices.UserPrompts
{
    public interface ITutorialShower
    {
        void Show(IElectronWindows electronWindows);
    }
}
