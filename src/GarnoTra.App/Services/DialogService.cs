using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;

namespace GarnoTra.App.Services;

/// <summary>Modal dialogs built in code, owned by the main window.</summary>
public sealed class DialogService : IDialogService
{
    public async Task<int> ChooseAsync(string title, string message, IReadOnlyList<string> buttons, int destructiveIndex = -1)
    {
        var result = -1;
        var dialog = NewDialog(title);
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right };
        for (var i = 0; i < buttons.Count; i++)
        {
            var index = i;
            var button = new Button { Content = buttons[i], MinWidth = 80, HorizontalContentAlignment = HorizontalAlignment.Center };
            button.Classes.Add(i == destructiveIndex ? "danger" : i == buttons.Count - 1 ? "primary" : "secondary");
            button.Click += (_, _) => { result = index; dialog.Close(); };
            row.Children.Add(button);
        }
        dialog.Content = Body(title, new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap }, row);
        // Escape or the title bar's close button leave the result at -1.
        await dialog.ShowDialog(OwnerWindow.Require());
        return result;
    }

    public async Task<string?> PromptAsync(string title, string label, string initialValue = "", string okText = "OK")
    {
        string? result = null;
        var dialog = NewDialog(title);
        var box = new TextBox { Text = initialValue };
        var ok = new Button { Content = okText, MinWidth = 80, IsDefault = true, HorizontalContentAlignment = HorizontalAlignment.Center };
        ok.Classes.Add("primary");
        ok.Click += (_, _) => { result = box.Text; dialog.Close(); };
        var cancel = new Button { Content = "Cancel", MinWidth = 80, HorizontalContentAlignment = HorizontalAlignment.Center };
        cancel.Classes.Add("secondary");
        cancel.Click += (_, _) => dialog.Close();
        dialog.Content = Body(title,
            new StackPanel { Spacing = 6, Children = { new TextBlock { Text = label }, box } },
            new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right, Children = { cancel, ok } });
        dialog.Opened += (_, _) => { box.Focus(); box.SelectAll(); };
        await dialog.ShowDialog(OwnerWindow.Require());
        var text = result?.Trim();
        return string.IsNullOrEmpty(text) ? null : text;
    }

    private static Window NewDialog(string title)
    {
        var dialog = new Window
        {
            Title = title,
            Width = 440,
            SizeToContent = SizeToContent.Height,
            CanResize = false,
            ShowInTaskbar = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
        };
        dialog.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape)
                dialog.Close();
        };
        return dialog;
    }

    private static Control Body(string title, Control content, Control buttons) => new StackPanel
    {
        Margin = new Thickness(20),
        Spacing = 16,
        Children = { new TextBlock { Text = title, FontSize = 16, FontWeight = FontWeight.SemiBold }, content, buttons },
    };
}
