using CommunityToolkit.Mvvm.ComponentModel;
using GarnoTra.Core.Domain;
using GarnoTra.Core.Services;

namespace GarnoTra.App.ViewModels;

/// <summary>One input per <c>FieldDefinition</c>, labelled with that
/// definition's display name. <c>Original</c> captures the value as loaded
/// so "things actually changed" can be told apart from "nothing was
/// touched"; <c>Value</c> is what the operator edits.</summary>
public sealed partial class FieldEditViewModel : ObservableObject
{
    public FieldEditViewModel(FieldDefinitionDto def, string? value)
    {
        Key      = def.Key;
        // A trailing asterisk marks required fields, e.g. "Surname *".
        Label    = def.DisplayName + (def.IsRequired ? " *" : "");
        // What actually goes into the field: Date expects a real
        // calendar date, Number/Photo aren't free text at all.
        Hint     = def.Type switch
        {
            CustomFieldType.Date  => "Date, e.g. 1990-12-31",
            CustomFieldType.Number => "Number",
            CustomFieldType.Photo => "Photo file name",
            _                     => "",
        };
        // Original is fixed at construction; only Value changes afterwards.
        Original = value;
        _value   = value;
    }

    public string Key      { get; }
    public string Label    { get; }
    public string Hint     { get; }
    public string? Original { get; }
    /// <summary>
    /// Null and empty count as equal, so clearing a field that loaded as null is not a change.
    /// </summary>
    public bool   IsChanged => (Value ?? "") != (Original ?? "");

    /// <summary>
    /// Value starts equal to Original, so IsChanged is false until edited.
    /// </summary>
    [ObservableProperty]
    private string? _value;
}
