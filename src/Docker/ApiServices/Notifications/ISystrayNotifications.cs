using System;

namespace Docker.ApiServices.Notifications
{
    /// <summary>
    /// The program's icon in the notification area and its messages.
    /// </summary>
    public interface ISystrayNotifications
    {
        void NotifyError(Exception exception, string title);
        void SetErrorStatus(string message);
        void SetStatus(string message, bool isError, bool isInProgress);
    }
}
