// Stand-in for the caller's notification-area icon (ISystrayNotifications): keeps the errors and the statuses.
using System;
using System.Collections.Concurrent;
using Docker.ApiServices.Notifications;

namespace Docker.Stubs.Hosts
{
    public class SystrayNotifications : ISystrayNotifications
    {
        public ConcurrentQueue<(string Title, Exception Exception)> Errors { get; } = new ConcurrentQueue<(string, Exception)>();
        public ConcurrentQueue<(string Message, bool IsError)> Statuses { get; } = new ConcurrentQueue<(string, bool)>();

        public void NotifyError(Exception exception, string title)
        {
            Errors.Enqueue((title, exception));
        }

        public void SetErrorStatus(string message)
        {
            Statuses.Enqueue((message, true));
        }

        public void SetStatus(string message, bool isError, bool isInProgress)
        {
            Statuses.Enqueue((message, isError));
        }
    }
}
