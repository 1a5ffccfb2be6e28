using GarnoTra.Core.Domain;

namespace GarnoTra.App.ViewModels;

/// <summary>One row of an orientation toggle's option list: the value, and how it reads.</summary>
public sealed record OrientationOption(CardOrientation Value, string Label);
