using System.Collections.ObjectModel;
using Avalonia.Threading;

namespace GarnoTra.App.Services;

/// <summary>One toast in the shell's notification area.</summary>
public sealed class Notification(string title, string? message, NotificationKind kind)
{
    public string Title { get; } = title;
    public string? Message { get; } = message;
    public NotificationKind Kind { get; } = kind;

    public bool HasMessage => !string.IsNullOrWhiteSpace(Message);
    public bool IsSuccess => Kind == NotificationKind.Success;
    public bool IsWarning => Kind == NotificationKind.Warning;
    public bool IsError => Kind == NotificationKind.Error;
}

/// <summary>Keeps the toasts; each removes itself after a while (errors linger longest).</summary>
public sealed class NotificationService : INotificationService
{
    private const int MaxShown = 5;
    private readonly ObservableCollection<Notification> _items = new();

    public NotificationService() => Items = new ReadOnlyObservableCollection<Notification>(_items);

    public ReadOnlyObservableCollection<Notification> Items { get; }

    public void Show(string title, string? message = null, NotificationKind kind = NotificationKind.Info)
    {
        var notification = new Notification(title, message, kind);
        // The collection is bound to the window, so it is only changed on the UI thread.
        Dispatcher.UIThread.Post(() =>
        {
            _items.Add(notification);
            while (_items.Count > MaxShown)
                _items.RemoveAt(0);
            var linger = kind switch
            {
                NotificationKind.Error => TimeSpan.FromSeconds(10),
                NotificationKind.Warning => TimeSpan.FromSeconds(7),
                _ => TimeSpan.FromSeconds(4),
            };
            DispatcherTimer.RunOnce(() => Dismiss(notification), linger);
        });
    }

    public void Dismiss(Notification notification)
    {
        if (Dispatcher.UIThread.CheckAccess())
            _items.Remove(notification);
        else
            Dispatcher.UIThread.Post(() => _items.Remove(notification));
    }
}
