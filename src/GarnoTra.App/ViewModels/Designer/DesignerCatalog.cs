using GarnoTra.Core.Designer;
using GarnoTra.Core.Domain;
using GarnoTra.Core.Templates;

namespace GarnoTra.App.ViewModels.Designer;

/// <summary>One row in the tool palette.</summary>
public sealed record ToolItem(ToolKind Kind, string Label, string IconKey, string Hint);

/// <summary>One field (or virtual / special field) listed by the data binder.</summary>
public sealed record FieldItem(string Key, string Label, CustomFieldType Type)
{
    /// <summary>Token to paste into an element's content for this field.</summary>
    public string Token => Placeholders.Token(Key);

    /// <summary>
    /// Bound lists and combo boxes show a record's ToString text, so this returns the label instead
    /// of the generated record text.
    /// </summary>
    public override string ToString() => Label;
}

/// <summary>An entry of the preview-record picker.</summary>
public sealed record PreviewOption(System.Guid? RecordId, string Label)
{
    /// <summary>
    /// Shows the label in the picker. A null RecordId is a valid entry too, one that points at no
    /// record.
    /// </summary>
    public override string ToString() => Label;
}

/// <summary>One finding of the template check, with its location and severity.</summary>
public sealed record CheckItem(string Where, string Message, bool IsError, bool IsWarning);

/// <summary>An <see cref="ImageFit"/> choice presented to the UI.</summary>
public sealed record FitOption(ImageFit Value, string Label)
{
    /// <summary>
    /// Lets a combo box bound to these options show the label rather than the enum value.
    /// </summary>
    public override string ToString() => Label;
}
