namespace GarnoTra.App.Services;

/// <summary>Shows modal dialogs. <see cref="ChooseAsync"/> resolves to the clicked button's index, or -1 on
/// dismiss. <paramref name="destructiveIndex"/> renders that button red (delete confirms).</summary>
public interface IDialogService
{
    /// <summary>
    /// Check for -1 before indexing the buttons list, because a dismissal returns -1 even when a
    /// destructive button is present.
    /// </summary>
    Task<int> ChooseAsync(string title, string message, IReadOnlyList<string> buttons, int destructiveIndex = -1);

    /// <summary>Text-input dialog (OK / Cancel). Resolves to the typed text (whitespace-trimmed), or
    /// <c>null</c> if cancelled / empty.</summary>
    Task<string?> PromptAsync(string title, string label, string initialValue = "", string okText = "OK");
}
