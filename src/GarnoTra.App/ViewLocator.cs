using Avalonia.Controls;
using Avalonia.Controls.Templates;
using GarnoTra.App.ViewModels;

namespace GarnoTra.App;

/// <summary>
/// Shows a page view model with its view: XViewModel (any ViewModels namespace) to
/// GarnoTra.App.Views.XView. A page whose view is missing shows a line naming it.
/// </summary>
public sealed class ViewLocator : IDataTemplate
{
    private static readonly Dictionary<Type, Type?> Views = new();

    public bool Match(object? data) => data is PageViewModel;

    public Control Build(object? data)
    {
        var modelType = data!.GetType();
        if (!Views.TryGetValue(modelType, out var viewType))
        {
            var viewName = "GarnoTra.App.Views." + modelType.Name.Replace("ViewModel", "View", StringComparison.Ordinal);
            viewType = modelType.Assembly.GetType(viewName);
            Views[modelType] = viewType;
        }
        if (viewType is not null && Activator.CreateInstance(viewType) is Control view)
            return view;
        return new TextBlock
        {
            Text = $"{modelType.Name.Replace("ViewModel", "View", StringComparison.Ordinal)} is not available yet.",
            Margin = new Avalonia.Thickness(28, 20),
        };
    }
}
