using CommunityToolkit.Mvvm.ComponentModel;

namespace GarnoTra.App.ViewModels;

/// <summary>
/// A row in the sidebar. Entries whose section hasn't been built yet still render
/// but are soft-disabled: clicking one announces the phase it arrives in.
/// </summary>
public sealed partial class NavItemViewModel : ObservableObject
{
    public NavItemViewModel(PageKey key, string title, string iconKey, string? pendingPhase = null)
    {
        Key = key;
        Title = title;
        IconKey = iconKey;
        PendingPhase = pendingPhase;
    }

    public PageKey Key { get; }
    public string Title { get; }
    public string IconKey { get; }

    /// <summary>
    /// Null once the section exists. Otherwise the phase it arrives in — shown
    /// as a hint, and used in the "not available yet" notice.
    /// </summary>
    public string? PendingPhase { get; }
    /// <summary>
    /// Availability comes only from PendingPhase; there is no separate flag, so passing any phase
    /// string, even an empty one, disables the entry.
    /// </summary>
    public bool IsAvailable => PendingPhase is null;
    /// <summary>
    /// For example "Export — arrives in Phase 3" when PendingPhase is "Phase 3".
    /// </summary>
    public string ToolTip => IsAvailable ? Title : $"{Title} — arrives in {PendingPhase}";

    /// <summary>
    /// Set only by the shell during navigation, so exactly one entry is lit at a time.
    /// </summary>
    [ObservableProperty] private bool _isSelected;
}
