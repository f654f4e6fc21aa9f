using System;

namespace Docker.Core
{
    public interface ISettingsLoader
    {
        Settings Get();
        void SaveChanges(Action<Settings> changes);
    }
}
