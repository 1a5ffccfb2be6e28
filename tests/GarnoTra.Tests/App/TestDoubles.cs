using System.Collections.ObjectModel;
using GarnoTra.App.Services;

namespace GarnoTra.Tests.App;

/// <summary>A file picker that answers every open, folder and save question with <see cref="Path"/>.</summary>
internal sealed class ScriptedFiles : IFilePickerService
{
    public string? Path { get; set; }
    public Task<string?> PickFileAsync(string title, string filterName, IReadOnlyList<string> patterns) => Task.FromResult(Path);
    public Task<string?> PickFolderAsync(string title) => Task.FromResult(Path);
    public Task<string?> SaveFileAsync(string title, string suggestedName, string filterName, string extension) => Task.FromResult(Path);
}

/// <summary>Keeps what the page shows, so a test can read it without the UI thread.</summary>
internal sealed class RecordedNotifications : INotificationService
{
    public List<Notification> Shown { get; } = [];
    public ReadOnlyObservableCollection<Notification> Items { get; } = new([]);
    public void Show(string title, string? message = null, NotificationKind kind = NotificationKind.Info) =>
        Shown.Add(new Notification(title, message, kind));
    public void Dismiss(Notification notification) { }
}
