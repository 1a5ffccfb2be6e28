/*
 * Turns a TemplateSummary into display text for one row of the templates list, covering size,
 * orientation, sides, element count and last change. Relative time is measured against an instant
 * supplied at construction rather than the live clock.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using GarnoTra.Core.Services;
using GarnoTra.Core.Text;

namespace GarnoTra.App.ViewModels;

/// <summary>
/// A row in the templates list: size, sides, element count and when it was last changed.
/// </summary>
public sealed class TemplateRowViewModel : ObservableObject
{
    /// <summary>
    /// Updated is always formatted against this instant, so the text stays the same until a new row
    /// is built with a fresh time.
    /// </summary>
    private DateTime _nowUtc;

    public TemplateRowViewModel(TemplateSummary s, DateTime nowUtc)
    {
        _nowUtc = nowUtc;
        Summary = s;
    }

    public TemplateSummary Summary { get; }
    public Guid Id => Summary.Id;
    public string Name => Summary.Name;
    /// <summary>
    /// The 0.## format rounds to two decimals and drops trailing zeros, so 85.60 by 54 gives "85.6
    /// × 54 mm". Any orientation other than Portrait reads as Landscape.
    /// </summary>
    public string SizeLabel =>
        $"{Summary.WidthMm:0.##} × {Summary.HeightMm:0.##} mm · {(Summary.Orientation == GarnoTra.Core.Domain.CardOrientation.Portrait ? "Portrait" : "Landscape")}";
    public string SidesLabel => Summary.HasBack ? "Front and back" : "Front only";

    /// <summary>
    /// Only a count of exactly 1 is singular, so 0 reads "0 elements".
    /// </summary>
    public string ElementsLabel => Summary.ElementCount == 1 ? "1 element" : $"{Summary.ElementCount} elements";
    public string Updated => RelativeTime.Format(Summary.UpdatedUtc, _nowUtc);

    public TemplatesViewModel? Parent { get; set; }
}
