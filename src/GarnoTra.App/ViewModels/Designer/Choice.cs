namespace GarnoTra.App.ViewModels.Designer;

/// <summary>Generic value+label pair for Avalonia ItemsSource dropdowns.</summary>
/// <typeparam name="T">The underlying value type.</typeparam>
public sealed record Choice<T>(T Value, string Label)
{
    /// <summary>
    /// Without this, the record's generated ToString would show "Choice { Value = ..., Label = ...
    /// }".
    /// </summary>
    public override string ToString() => Label; // for ComboBox item display fallback
}
