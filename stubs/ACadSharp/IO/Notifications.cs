// Stands in for the ACadSharp library: the messages a reader sends about what it skipped or could not read.
namespace ACadSharp.IO;

public enum NotificationType
{
    NotImplemented,
    NotSupported,
    Warning,
    Error
}

public class NotificationEventArgs : EventArgs
{
    public NotificationEventArgs(string message, NotificationType notification = NotificationType.Warning, Exception? exception = null)
    {
        Message = message;
        Notification = notification;
        Exception = exception;
    }

    public string Message { get; }
    public NotificationType Notification { get; }
    public Exception? Exception { get; }
}

public delegate void NotificationEventHandler(object sender, NotificationEventArgs e);
