using GarnoTra.Core.Photos;

namespace GarnoTra.App.ViewModels;

/// <summary>
/// One selectable strategy: the strategy value plus its display label and a short help text.
/// <see cref="Value"/> is the selected strategy; <see cref="Label"/> and <see cref="Help"/> are display.
/// </summary>
public sealed record StrategyOption(PhotoMatchStrategy Value, string Label, string Help);
