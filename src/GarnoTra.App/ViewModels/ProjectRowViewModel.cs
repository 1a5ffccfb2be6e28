using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using GarnoTra.Core.Domain;
using GarnoTra.Core.Services;
using GarnoTra.Core.Text;

namespace GarnoTra.App.ViewModels;

/// <summary>One type choice in the creation dialog. A record so the control can bind its members.</summary>
public sealed record ProjectTypeOption(ProjectType Value, string Label);

/// <summary>
/// One row in the project list, with its presentation computed from a single
/// <see cref="ProjectSummary"/> read at a known instant.
/// </summary>
public sealed class ProjectRowViewModel : ObservableObject
{
    public ProjectRowViewModel(ProjectSummary summary, DateTime nowUtc)
    {
        Summary = summary;
        // Captured once so every row built in one pass measures "Updated" against the same
        // instant, and the text does not drift while shown.
        NowUtc = nowUtc;
    }

    public ProjectSummary Summary { get; }

    /// <summary>Back-reference for actions that act on a row, such as "Templates" opening the editor.</summary>
    public ProjectsViewModel? Parent { get; set; }

    public Guid Id => Summary.Id;
    public string Name => Summary.Name;
    public string TypeLabel => Labels.ProjectType(Summary.Type);
    public string? Description => Summary.Description;
    public bool HasDescription => !string.IsNullOrWhiteSpace(Summary.Description);

    /// <summary>Counts formatted with group separators in the current culture.</summary>
    public string Records => Summary.RecordCount.ToString("N0", CultureInfo.CurrentCulture);
    public string Templates => Summary.TemplateCount.ToString("N0", CultureInfo.CurrentCulture);
    public string Pending => Summary.PendingCount.ToString("N0", CultureInfo.CurrentCulture);

    /// <summary>
    /// The instant this row was read at, which is what "Updated" is measured against.
    /// </summary>
    private readonly DateTime NowUtc;

    /// <remarks>
    /// Measured against the instant the row was read, so the text stays the same
    /// until the row is built again.
    /// </remarks>
    public string Updated => RelativeTime.Format(Summary.UpdatedUtc, NowUtc);

    public bool IsArchived => Summary.IsArchived;

    /// <summary>
    /// The one action toggles, so its label names what a click would do, not the current state.
    /// </summary>
    public string ArchiveLabel => IsArchived ? "Restore from archive" : "Archive";
}
