using GarnoTra.Core.Services;

namespace GarnoTra.App.ViewModels;

/// <summary>Row for the record status dropdown (Any + each print status).</summary>
public sealed record StatusFilterOption(RecordStatusFilter Value, string Label);
