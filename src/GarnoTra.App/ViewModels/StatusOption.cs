/*
 * Pairs a print status with the label a selection list displays.
 */
using GarnoTra.Core.Domain;

namespace GarnoTra.App.ViewModels;

public sealed record StatusOption(RecordPrintStatus Value, string Label);
