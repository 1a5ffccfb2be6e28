using System.Collections.ObjectModel;

namespace GarnoTra.App.Services;

/// <summary>Self-dismissing toast notifications for info / success / error events.</summary>
public interface INotificationService
{
    /// <summary>
    /// Read-only, so only the service adds or removes toasts; bind the UI to it to receive change
    /// notifications.
    /// </summary>
    ReadOnlyObservableCollection<Notification> Items { get; }
    void Show(string title, string? message = null, NotificationKind kind = NotificationKind.Info);

    /// <summary>Dismiss one notification immediately (its close button).</summary>
    void Dismiss(Notification notification);
}

/// <summary>Severity controls toast colour and how long it lingers.</summary>
public enum NotificationKind
{
    Info,
    Success,
    Warning,
    Error,
}
