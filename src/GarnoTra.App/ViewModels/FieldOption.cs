namespace GarnoTra.App.ViewModels;

/// <summary>A selectable match key: the field key plus its display label.</summary>
public sealed record FieldOption(string Key, string Label);
