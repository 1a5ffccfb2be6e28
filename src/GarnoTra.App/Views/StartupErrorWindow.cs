/*
 * Builds a fixed-width, centered dialog that reports a startup failure with the given message and
 * a Close button that only closes this window.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace GarnoTra.App.Views;

public sealed class StartupErrorWindow : Window
{
    public StartupErrorWindow(string message, string? crashLogPath)
    {
        Title = "GarnoTra could not start";
        Width = 560;
        // Width stays fixed at 560 while height follows the wrapped text, so a long message makes
        // the window taller instead of being cut off.
        SizeToContent = SizeToContent.Height;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        CanResize = false;

        var closeButton = new Button { Content = "Close", HorizontalAlignment = HorizontalAlignment.Right };
        closeButton.Click += (_, _) => Close();

        // The third text falls back to a data-folder hint when crashLogPath is null; otherwise it
        // shows the path on its own line.
        Content = new StackPanel
        {
            Margin = new Thickness(24),
            Spacing = 12,
            Children =
            {
                new TextBlock { Text = "GarnoTra could not start", FontSize = 18, FontWeight = FontWeight.SemiBold },
                new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap },
                new TextBlock
                {
                    Text = crashLogPath is null
                        ? "Check that the data folder is writable and not open in another copy of the application."
                        : $"Details were saved to:\n{crashLogPath}",
                    TextWrapping = TextWrapping.Wrap,
                    Foreground = Brushes.DimGray
                },
                closeButton
            }
        };
    }
}
