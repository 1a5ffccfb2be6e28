using GarnoTra.Core.Domain;

namespace GarnoTra.App.ViewModels;

/// <summary>A value with a display label.</summary>
public sealed record Option<T>(T Value, string Label)
{
    /// <summary>
    /// Returns Label so controls that display items by ToString show the label.
    /// </summary>
    public override string ToString() => Label;
}
