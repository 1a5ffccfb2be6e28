using System;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using GarnoTra.Core.Services;

namespace GarnoTra.App.ViewModels;

/// <summary>One KPI / stat tile shown on the dashboard.</summary>
public sealed record StatTile(string Label, string Value, string Caption, string IconKey);

/// <summary>One row in the "recent projects" list.</summary>
public sealed record RecentProjectItem(
    Guid   Id,
    string Name,
    string TypeLabel,
    string Counts,
    string Updated);

/// <summary>Compact view of a recent print job (kept deliberately flat — no Avalonia types).</summary>
public sealed record RecentPrintJobItem(
    string ProjectName,
    string PrinterName,
    string StatusLabel,
    string StatusClass,        // "success" | "info" | "error" | "warning"
    string Cards,
    string When)
{
    /// <summary>True when the status class is "info".</summary>
    public bool IsInfo    => StatusClass == "info";
    /// <summary>True when the status class is "success".</summary>
    public bool IsSuccess => StatusClass == "success";
    /// <summary>True when the status class is "error".</summary>
    public bool IsError   => StatusClass == "error";
}

/// <summary>Quick-action card on the dashboard.</summary>
public sealed record QuickAction(
    string                Title,
    string                Description,
    string                IconKey,
    IRelayCommand         Command,
    string?               PendingPhase = null)
{
    /// <summary>
    /// Availability hinges only on PendingPhase being null, so an empty string still marks the
    /// action as unavailable. Pass null (or omit the argument) for actions that work now. The
    /// card's Command is carried regardless of this flag, so whether an unavailable card can still
    /// fire depends on how the view binds IsAvailable, not on this record.
    /// </summary>
    public bool IsAvailable => PendingPhase == null;
}
