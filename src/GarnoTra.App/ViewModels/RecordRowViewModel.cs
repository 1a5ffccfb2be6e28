using CommunityToolkit.Mvvm.ComponentModel;
using GarnoTra.Core.Domain;
using GarnoTra.Core.Services;

namespace GarnoTra.App.ViewModels;

/// <summary>One row in the records grid. Plain data + computed labels — no
/// service calls, so the list binds cleanly and stays light at 10k+ rows.</summary>
public sealed partial class RecordRowViewModel : ObservableObject
{
    /// <summary>
    /// Details and photo presence are computed by the caller, so the row does no lookups itself.
    /// </summary>
    public RecordRowViewModel(RecordRow row, string details, bool hasPhoto)
    {
        Row      = row;
        Details  = details;
        HasPhoto = hasPhoto;
    }

    public RecordRow Row      { get; }
    public Guid      Id       => Row.Id;
    public string    ExternalId => Row.ExternalId;
    /// <summary>
    /// Null display names render as a dash rather than an empty cell.
    /// </summary>
    public string    Name     => Row.DisplayName ?? "—";

    public string Details { get; }

    public bool HasPhoto { get; }

    /// <summary>
    /// Inverse of HasPhoto, for binding a missing-photo marker without a converter.
    /// </summary>
    public bool MissingPhoto => !HasPhoto;

    public string StatusLabel => RecordLabels.Status(Row.PrintStatus);
    /// <summary>
    /// Each flag compares against one status, so at most one of these is true.
    /// </summary>
    public bool IsPending     => Row.PrintStatus == RecordPrintStatus.Pending;
    public bool IsPrinted     => Row.PrintStatus == RecordPrintStatus.Printed;
    public bool IsReprint     => Row.PrintStatus == RecordPrintStatus.ReprintRequired;
    public bool IsSubmitted   => Row.PrintStatus == RecordPrintStatus.Submitted;

    /// <summary>Whether this row is ticked, for the bulk-action checkboxes.</summary>
    [ObservableProperty]
    private bool _isChecked;
}
