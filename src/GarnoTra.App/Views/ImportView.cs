/*
 * Builds the import wizard page entirely in code: a header with a five-step progress strip and a
 * target project picker, a busy card, a file error banner, and one panel that holds all five step
 * views on top of each other. Every value comes from bindings by property path on the DataContext.
 * Which step shows, what each list holds and what each button runs are all decided there, and the
 * view keeps no state of its own. Steps appear or disappear only through their Is…Step flags. The
 * static builders and item factories below return fresh controls, which BuildLayout and the data
 * templates assemble.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Styling;
using GarnoTra.App.ViewModels;
using GarnoTra.Core.Import;

namespace GarnoTra.App.Views;

public partial class ImportView : UserControl
{
    /// <summary>
    /// The whole tree and its local styles are built in the constructor, before any DataContext is
    /// set; the bindings resolve once one arrives.
    /// </summary>
    public ImportView() => BuildLayout();

    /// <summary>
    /// Local styles are added first, then the header and status rows, then the step panel. The
    /// styles sit in this control's own Styles collection, so the "step" and "cell" looks apply
    /// only inside this view.
    /// </summary>
    private void BuildLayout()
    {
        // Base look for a step pill in the header strip. The brushes are dynamic resources, so
        // they follow a theme switch without rebuilding the view.
        Styles.Add(new Style(x => x.OfType<Border>().Class("step"))
        {
            Setters =
            {
                new Setter(Decorator.PaddingProperty, new Thickness(10, 4)),
                new Setter(Border.CornerRadiusProperty, new CornerRadius(12)),
                new Setter(Border.BackgroundProperty, new DynamicResourceExtension("Brush.NeutralSoft")),
            },
        });
        // Child() matches only a TextBlock that is the direct child of a step border, which is
        // exactly the shape Step creates.
        Styles.Add(new Style(x => x.OfType<Border>().Class("step").Child().OfType<TextBlock>())
        {
            Setters =
            {
                new Setter(TextBlock.FontSizeProperty, 12d),
                new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension("Brush.TextMuted")),
            },
        });
        // Active step: Step's binding toggles the "on" class. This style is added after the base
        // one, so where both set Background the accent wins.
        Styles.Add(new Style(x => x.OfType<Border>().Class("step").Class("on"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, new DynamicResourceExtension("Brush.Accent")),
            },
        });
        // Text on the active step switches to the on-accent brush and medium weight so it stays
        // readable on the accent background.
        Styles.Add(new Style(x => x.OfType<Border>().Class("step").Class("on").Child().OfType<TextBlock>())
        {
            Setters =
            {
                new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension("Brush.OnAccent")),
                new Setter(TextBlock.FontWeightProperty, FontWeight.Medium),
            },
        });
        // Fixed 140 px cells with a right-hand divider, used by the preview rows of the sheet
        // step. Each row is its own horizontal StackPanel, so the equal cell width is what keeps
        // the columns of consecutive rows lined up.
        Styles.Add(new Style(x => x.OfType<Border>().Class("cell"))
        {
            Setters =
            {
                new Setter(Layoutable.WidthProperty, 140d),
                new Setter(Decorator.PaddingProperty, new Thickness(8, 4)),
                new Setter(Border.BorderBrushProperty, new DynamicResourceExtension("Brush.Border")),
                new Setter(Border.BorderThicknessProperty, new Thickness(0, 0, 1, 0)),
            },
        });
        // Long cell values are cut with an ellipsis rather than widening the cell, which would
        // break that column alignment.
        Styles.Add(new Style(x => x.OfType<Border>().Class("cell").Child().OfType<TextBlock>())
        {
            Setters =
            {
                new Setter(TextBlock.FontSizeProperty, 12d),
                new Setter(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis),
                new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension("Brush.Text")),
            },
        });

        // Header row docked at the top. The step strip takes the star column, and the project
        // picker sits in the Auto column at the right edge.
        var header = new Grid
        {
            [DockPanel.DockProperty] = Dock.Top,
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Margin = new Thickness(0, 0, 0, 16),
            Children =
            {
                new StackPanel
                {
                    // One pill per wizard step. Each pill is highlighted while its own flag is
                    // true, and the pills don't depend on each other.
                    Orientation = Orientation.Horizontal,
                    Spacing = 6,
                    VerticalAlignment = VerticalAlignment.Center,
                    Children =
                    {
                        Step("1  File", "IsFileStep"),
                        Step("2  Sheet & header", "IsSheetStep"),
                        Step("3  Columns", "IsMappingStep"),
                        Step("4  Review", "IsReviewStep"),
                        Step("5  Done", "IsDoneStep"),
                    },
                },
                new StackPanel
                {
                    [Grid.ColumnProperty] = 1,
                    Orientation = Orientation.Horizontal,
                    Spacing = 8,
                    Children =
                    {
                        new TextBlock { Classes = { "muted" }, Text = "Import into", VerticalAlignment = VerticalAlignment.Center },
                        new ComboBox
                        {
                            [!ItemsControl.ItemsSourceProperty] = new Binding("Projects"),
                            [!SelectingItemsControl.SelectedItemProperty] = new Binding("SelectedProject"),
                            Width = 240,
                            [!InputElement.IsEnabledProperty] = new Binding("IsFileStep"),
                            PlaceholderText = "Choose a project",
                            ItemTemplate = new FuncDataTemplate<ProjectOption>((_, _) => CreateProjectOptionItem()),
                        },
                    },
                },
            },
        };

        // Busy indicator shown while IsBusy is true, with an indeterminate bar and the current
        // BusyText. It docks above the error banner and does not hide the step views, so the
        // current step stays in view under it.
        var busyCard = new Border
        {
            [DockPanel.DockProperty] = Dock.Top,
            Classes = { "card" },
            Padding = new Thickness(16, 10),
            Margin = new Thickness(0, 0, 0, 12),
            [!Visual.IsVisibleProperty] = new Binding("IsBusy"),
            Child = new StackPanel
            {
                Spacing = 6,
                Children =
                {
                    new TextBlock { Classes = { "body" }, [!TextBlock.TextProperty] = new Binding("BusyText") },
                    new ProgressBar { IsIndeterminate = true, Height = 4, MinHeight = 4 },
                },
            },
        };

        // The banner is shown only when FileError is neither null nor empty. Clearing the
        // message to an empty string hides it as surely as null does.
        var errorBanner = new Border
        {
            [DockPanel.DockProperty] = Dock.Top,
            Classes = { "banner", "error" },
            Margin = new Thickness(0, 0, 0, 12),
            [!Visual.IsVisibleProperty] = new Binding("FileError") { Converter = StringConverters.IsNotNullOrEmpty },
            Child = new TextBlock
            {
                [!TextBlock.TextProperty] = new Binding("FileError"),
                TextWrapping = TextWrapping.Wrap,
            },
        };

        // Docked children are placed in the order they are added: header, then busy card, then
        // error banner from the top. The step Panel comes last, and DockPanel fills the remaining
        // space with its last child by default. All five step views share that Panel and overlap,
        // and their IsVisible bindings decide which ones show.
        Content = new DockPanel
        {
            Margin = new Thickness(28, 20),
            Children =
            {
                header,
                busyCard,
                errorBanner,
                new Panel
                {
                    Children =
                    {
                        BuildFileStep(),
                        BuildSheetStep(),
                        BuildColumnsStep(),
                        BuildReviewStep(),
                        BuildDoneStep(),
                    },
                },
            },
        };
    }

    /// <summary>
    /// File step: a centred card with an icon, instructions and a button that runs
    /// ChooseFileCommand. It is visible only while IsFileStep is true.
    /// </summary>
    private static Border BuildFileStep()
    {
        return new Border
        {
            Classes = { "card" },
            Padding = new Thickness(32, 48),
            [!Visual.IsVisibleProperty] = new Binding("IsFileStep"),
            VerticalAlignment = VerticalAlignment.Top,
            Child = new StackPanel
            {
                Spacing = 12,
                HorizontalAlignment = HorizontalAlignment.Center,
                MaxWidth = 520,
                Children =
                {
                    new Border
                    {
                        // The icon geometry is looked up once, at construction, from the
                        // application resources. If Application.Current is null, or the lookup
                        // yields nothing that is a Geometry, Data is null and the tile shows no
                        // icon. A later change to the resource is not picked up.
                        Classes = { "iconTile" },
                        Width = 52,
                        Height = 52,
                        HorizontalAlignment = HorizontalAlignment.Center,
                        Child = new PathIcon
                        {
                            Data = Application.Current?.FindResource("Icon.Import") as Geometry,
                            Width = 22,
                            Height = 22,
                        },
                    },
                    new TextBlock { Classes = { "h2" }, Text = "Choose an Excel or CSV file", HorizontalAlignment = HorizontalAlignment.Center },
                    new TextBlock
                    {
                        Classes = { "muted" },
                        TextAlignment = TextAlignment.Center,
                        TextWrapping = TextWrapping.Wrap,
                        Text = "One row per person, with column titles in a header row. Any columns are fine — you decide which to use in the next steps.",
                    },
                    new Button
                    {
                        Classes = { "primary" },
                        HorizontalAlignment = HorizontalAlignment.Center,
                        Content = "Choose file…",
                        [!Button.CommandProperty] = new Binding("ChooseFileCommand"),
                        Margin = new Thickness(0, 8, 0, 0),
                    },
                    new TextBlock
                    {
                        Classes = { "caption" },
                        HorizontalAlignment = HorizontalAlignment.Center,
                        Text = "Supported: .xlsx, .csv  ·  Old .xls files must be saved as .xlsx first",
                    },
                },
            },
        };
    }

    /// <summary>
    /// Sheet and header step: it shows the file name and, when HasManySheets is true, a worksheet
    /// picker. Below them is a list of preview rows. ListBox.SelectedItem binds two-way by default,
    /// so clicking a row writes that row to HeaderRow.
    /// </summary>
    private static DockPanel BuildSheetStep()
    {
        // Docked children must come before the filling child. The navigation bar goes first so it
        // takes the bottom edge, the top rows follow, and the preview card, added last, gets the
        // space that remains.
        return new DockPanel
        {
            [!Visual.IsVisibleProperty] = new Binding("IsSheetStep"),
            Children =
            {
                NavigationBar(new Button
                {
                    Classes = { "primary" },
                    Content = "Continue",
                    [!Button.CommandProperty] = new Binding("ContinueToMappingCommand"),
                }),
                new StackPanel
                {
                    [DockPanel.DockProperty] = Dock.Top,
                    Orientation = Orientation.Horizontal,
                    Spacing = 16,
                    Margin = new Thickness(0, 0, 0, 12),
                    Children =
                    {
                        new TextBlock
                        {
                            // The file name is built from two runs so only the bound name is
                            // semibold; the literal prefix keeps the normal weight.
                            Classes = { "body" },
                            VerticalAlignment = VerticalAlignment.Center,
                            Inlines = new InlineCollection
                            {
                                new Run("File: "),
                                new Run { [!Run.TextProperty] = new Binding("FileName"), FontWeight = FontWeight.SemiBold },
                            },
                        },
                        new StackPanel
                        {
                            Orientation = Orientation.Horizontal,
                            Spacing = 8,
                            [!Visual.IsVisibleProperty] = new Binding("HasManySheets"),
                            Children =
                            {
                                new TextBlock { Classes = { "muted" }, Text = "Worksheet", VerticalAlignment = VerticalAlignment.Center },
                                new ComboBox
                                {
                                    [!ItemsControl.ItemsSourceProperty] = new Binding("Sheets"),
                                    [!SelectingItemsControl.SelectedItemProperty] = new Binding("SelectedSheet"),
                                    MinWidth = 200,
                                    ItemTemplate = new FuncDataTemplate<SheetInfo>((_, _) => CreateSheetItem()),
                                },
                            },
                        },
                    },
                },
                new TextBlock
                {
                    [DockPanel.DockProperty] = Dock.Top,
                    Classes = { "muted" },
                    Margin = new Thickness(0, 0, 0, 8),
                    TextWrapping = TextWrapping.Wrap,
                    Text = "Click the row that contains the column titles. Rows above it are ignored.",
                },
                new Border
                {
                    Classes = { "card" },
                    Padding = new Thickness(0),
                    Child = new ListBox
                    {
                        [!ItemsControl.ItemsSourceProperty] = new Binding("PreviewRows"),
                        [!SelectingItemsControl.SelectedItemProperty] = new Binding("HeaderRow"),
                        Background = Brushes.Transparent,
                        [ScrollViewer.HorizontalScrollBarVisibilityProperty] = ScrollBarVisibility.Auto,
                        ItemTemplate = new FuncDataTemplate<PreviewRow>((_, _) => CreatePreviewRowItem()),
                    },
                },
            },
        };
    }

    /// <summary>
    /// Column mapping step. It has a card of pickers for the ID, name and photo columns, the
    /// duplicate policy and the date order. Below that is a table of the file's columns, where each
    /// column can be included, named, typed and marked required. Its Check rows button runs
    /// ValidateCommand.
    /// </summary>
    private static DockPanel BuildColumnsStep()
    {
        // The grid has five columns, with 16 px spacers at 1 and 3, so the pickers sit at columns
        // 0, 2 and 4. Labels go in row 0 and pickers in row 1, row 2 is a 12 px gap, then labels
        // in row 3 and pickers in row 4. The ID picker draws from IdOptions, while the name and
        // photo pickers share OptionalOptions. The second row holds only two pickers, so its
        // column 4 stays empty.
        var options = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,16,*,16,*"),
            RowDefinitions = new RowDefinitions("Auto,Auto,12,Auto,Auto"),
            Children =
            {
                new TextBlock { Classes = { "label" }, Text = "Unique ID column *" },
                Picker(0, 1, "IdOptions", "IdColumn",
                    new FuncDataTemplate<ColumnOption>((_, _) => CreateKeyColumnItem())),
                new TextBlock { [Grid.ColumnProperty] = 2, Classes = { "label" }, Text = "Name shown in lists" },
                Picker(2, 1, "OptionalOptions", "NameColumn",
                    new FuncDataTemplate<ColumnOption>((_, _) => CreateNameColumnItem())),
                new TextBlock { [Grid.ColumnProperty] = 4, Classes = { "label" }, Text = "Photo file name column" },
                Picker(4, 1, "OptionalOptions", "PhotoColumn",
                    new FuncDataTemplate<ColumnOption>((_, _) => CreatePhotoColumnItem())),
                new TextBlock { [Grid.RowProperty] = 3, Classes = { "label" }, Text = "IDs that already exist in this project" },
                Picker(0, 4, "DuplicateOptions", "Duplicates",
                    new FuncDataTemplate<DuplicateOption>((_, _) => CreateDuplicateOptionItem())),
                new TextBlock { [Grid.RowProperty] = 3, [Grid.ColumnProperty] = 2, Classes = { "label" }, Text = "Dates such as 03/04/2026" },
                Picker(2, 4, "DateOrderOptions", "SelectedDateOrder",
                    new FuncDataTemplate<DateOrderOption>((_, _) => CreateDateOrderItem())),
            },
        };

        // These column widths must match the grid in CreateMappingColumnItem, or the titles will
        // not line up with the rows below. The 16 px side margin matches the rows' 16 px
        // horizontal padding for the same reason.
        var columnHeader = new Grid
        {
            [DockPanel.DockProperty] = Dock.Top,
            ColumnDefinitions = new ColumnDefinitions("60,40,200,*,200,160,90"),
            Margin = new Thickness(16, 10),
            Children =
            {
                HeaderCell(0, "Import"),
                HeaderCell(1, "Col"),
                HeaderCell(2, "Column title"),
                HeaderCell(3, "Sample values"),
                HeaderCell(4, "Field name ({{placeholder}})"),
                HeaderCell(5, "Type"),
                HeaderCell(6, "Required"),
            },
        };

        // Both the navigation bar and the error banner dock to the bottom. DockPanel puts the
        // first bottom child at the very edge, so the banner sits just above the buttons. The
        // options card docks to the top, and the column table fills what is left and scrolls on
        // its own.
        return new DockPanel
        {
            [!Visual.IsVisibleProperty] = new Binding("IsMappingStep"),
            Children =
            {
                NavigationBar(new Button
                {
                    Classes = { "primary" },
                    Content = "Check rows",
                    [!Button.CommandProperty] = new Binding("ValidateCommand"),
                }),
                new Border
                {
                    [DockPanel.DockProperty] = Dock.Bottom,
                    Classes = { "banner", "error" },
                    Margin = new Thickness(0, 12, 0, 0),
                    [!Visual.IsVisibleProperty] = new Binding("HasMappingErrors"),
                    Child = new ItemsControl
                    {
                        [!ItemsControl.ItemsSourceProperty] = new Binding("MappingErrors"),
                        ItemTemplate = new FuncDataTemplate<string>((_, _) => CreateMappingErrorItem()),
                    },
                },
                new Border
                {
                    [DockPanel.DockProperty] = Dock.Top,
                    Classes = { "card" },
                    Margin = new Thickness(0, 0, 0, 12),
                    Child = options,
                },
                new Border
                {
                    Classes = { "card" },
                    Padding = new Thickness(0),
                    Child = new DockPanel
                    {
                        Children =
                        {
                            columnHeader,
                            new ScrollViewer
                            {
                                Content = new ItemsControl
                                {
                                    [!ItemsControl.ItemsSourceProperty] = new Binding("Columns"),
                                    ItemTemplate = new FuncDataTemplate<MappingColumnViewModel>((_, _) => CreateMappingColumnItem()),
                                },
                            },
                        },
                    },
                },
            },
        };
    }

    /// <summary>
    /// Review step: six counters, then either the list of issues or a "No problems found" message,
    /// and an import button whose caption comes from ImportButtonText.
    /// </summary>
    private static DockPanel BuildReviewStep()
    {
        // The issue list is shown only while HasIssues is true. It holds a bound title, a fixed
        // note and a scrolling list built by CreateIssueItem.
        var issues = new DockPanel
        {
            [!Visual.IsVisibleProperty] = new Binding("HasIssues"),
            Children =
            {
                new TextBlock
                {
                    // The title and the note dock to the top, so they stay in place while only the
                    // ScrollViewer, the last child, scrolls.
                    [DockPanel.DockProperty] = Dock.Top,
                    Classes = { "h2" },
                    [!TextBlock.TextProperty] = new Binding("IssuesTitle"),
                    Margin = new Thickness(16, 12),
                },
                new TextBlock
                {
                    [DockPanel.DockProperty] = Dock.Top,
                    Classes = { "caption" },
                    Margin = new Thickness(16, 0, 16, 8),
                    TextWrapping = TextWrapping.Wrap,
                    Text = "Rows with errors are not imported. Fix them in the file and import it again — rows already imported will be skipped or updated.",
                },
                new ScrollViewer
                {
                    Content = new ItemsControl
                    {
                        [!ItemsControl.ItemsSourceProperty] = new Binding("Issues"),
                        ItemTemplate = new FuncDataTemplate<IssueItem>((_, _) => CreateIssueItem()),
                    },
                },
            },
        };

        // The six stat cards sit in one six-column UniformGrid row. The button's own IsEnabled
        // binding to CanImport disables it whenever CanImport is false, whatever ImportNowCommand
        // would allow.
        return new DockPanel
        {
            [!Visual.IsVisibleProperty] = new Binding("IsReviewStep"),
            Children =
            {
                NavigationBar(new Button
                {
                    Classes = { "primary" },
                    [!ContentControl.ContentProperty] = new Binding("ImportButtonText"),
                    [!Button.CommandProperty] = new Binding("ImportNowCommand"),
                    [!InputElement.IsEnabledProperty] = new Binding("CanImport"),
                }),
                new UniformGrid
                {
                    [DockPanel.DockProperty] = Dock.Top,
                    Columns = 6,
                    Margin = new Thickness(0, 0, 0, 12),
                    Children =
                    {
                        StatCard("Rows read", "RowsRead", null, true),
                        StatCard("New", "NewCount", "Brush.Success", true),
                        StatCard("Updates", "UpdateCount", null, true),
                        StatCard("Skipped (exist)", "SkippedCount", null, true),
                        StatCard("Rejected", "RejectedCount", "Brush.Error", true),
                        StatCard("Blank rows", "BlankCount", null, false),
                    },
                },
                new Border
                {
                    Classes = { "card" },
                    Padding = new Thickness(0),
                    Child = new Panel
                    {
                        Children =
                        {
                            new StackPanel
                            {
                                // The leading "!" negates the bound value. This message and the
                                // issues panel, which binds HasIssues directly, share one spot in
                                // the Panel and show in turn.
                                [!Visual.IsVisibleProperty] = new Binding("!HasIssues"),
                                HorizontalAlignment = HorizontalAlignment.Center,
                                VerticalAlignment = VerticalAlignment.Center,
                                Spacing = 6,
                                Margin = new Thickness(24),
                                Children =
                                {
                                    new TextBlock
                                    {
                                        // The text is fixed and depends on no count, only on
                                        // HasIssues being false.
                                        Classes = { "body" },
                                        FontWeight = FontWeight.SemiBold,
                                        Text = "No problems found",
                                        HorizontalAlignment = HorizontalAlignment.Center,
                                    },
                                    new TextBlock
                                    {
                                        Classes = { "muted" },
                                        Text = "Every row passed the checks.",
                                        HorizontalAlignment = HorizontalAlignment.Center,
                                    },
                                },
                            },
                            issues,
                        },
                    },
                },
            },
        };
    }

    /// <summary>
    /// Done step: a success mark, the four counts from Result, and buttons to start over, match
    /// photos or view records. The bare " " strings in the inline list add one more space after
    /// each separator.
    /// </summary>
    private static Border BuildDoneStep()
    {
        // Shown only while IsDoneStep is true. Like the file step, it is a top-aligned card rather
        // than a docked layout.
        return new Border
        {
            Classes = { "card" },
            Padding = new Thickness(32, 48),
            [!Visual.IsVisibleProperty] = new Binding("IsDoneStep"),
            VerticalAlignment = VerticalAlignment.Top,
            Child = new StackPanel
            {
                Spacing = 12,
                HorizontalAlignment = HorizontalAlignment.Center,
                Children =
                {
                    new Border
                    {
                        // A corner radius of 26, half the 52 px size, turns the tile into a
                        // circle.
                        Width = 52,
                        Height = 52,
                        CornerRadius = new CornerRadius(26),
                        [!Border.BackgroundProperty] = new DynamicResourceExtension("Brush.SuccessSoft"),
                        HorizontalAlignment = HorizontalAlignment.Center,
                        Child = new TextBlock
                        {
                            Text = "✓",
                            FontSize = 24,
                            [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("Brush.Success"),
                            HorizontalAlignment = HorizontalAlignment.Center,
                            VerticalAlignment = VerticalAlignment.Center,
                        },
                    },
                    new TextBlock { Classes = { "h2" }, Text = "Import complete", HorizontalAlignment = HorizontalAlignment.Center },
                    new TextBlock
                    {
                        Classes = { "muted" },
                        HorizontalAlignment = HorizontalAlignment.Center,
                        Inlines = new InlineCollection
                        {
                            ResultRun("Result.Inserted"),
                            new Run(" added  ·  "),
                            " ",
                            ResultRun("Result.Updated"),
                            new Run(" updated  ·  "),
                            " ",
                            ResultRun("Result.Skipped"),
                            new Run(" skipped  ·  "),
                            " ",
                            ResultRun("Result.Rejected"),
                            new Run(" rejected"),
                        },
                    },
                    new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        Spacing = 8,
                        HorizontalAlignment = HorizontalAlignment.Center,
                        Margin = new Thickness(0, 8, 0, 0),
                        Children =
                        {
                            new Button
                            {
                                // Each action is left to its command; this view only binds
                                // StartOverCommand, MatchPhotosCommand and ViewRecordsCommand by
                                // name.
                                Classes = { "secondary" },
                                Content = "Import another file",
                                [!Button.CommandProperty] = new Binding("StartOverCommand"),
                            },
                            new Button
                            {
                                Classes = { "secondary" },
                                Content = "Match photos",
                                [!Button.CommandProperty] = new Binding("MatchPhotosCommand"),
                            },
                            new Button
                            {
                                Classes = { "primary" },
                                Content = "View records",
                                [!Button.CommandProperty] = new Binding("ViewRecordsCommand"),
                            },
                        },
                    },
                },
            },
        };
    }

    /// <summary>
    /// Builds one header pill. BindClass adds the "on" class while the value at activePath is true
    /// and removes it when it is false. That switches the pill to the active styles added in
    /// BuildLayout.
    /// </summary>
    private static Border Step(string text, string activePath)
    {
        var step = new Border { Classes = { "step" }, Child = new TextBlock { Text = text } };
        step.BindClass("on", new Binding(activePath), null!);
        return step;
    }

    /// <summary>
    /// Builds the bottom bar shared by the sheet, columns and review steps: Back on the left, bound
    /// to BackCommand, and the given button on the right.
    /// </summary>
    private static Grid NavigationBar(Button next)
    {
        // The caller's button is placed in the third column. With "Auto,*,Auto", the star column
        // between the two buttons pushes Back to the left edge and this button to the right edge.
        next[Grid.ColumnProperty] = 2;
        return new Grid
        {
            [DockPanel.DockProperty] = Dock.Bottom,
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            Margin = new Thickness(0, 14, 0, 0),
            Children =
            {
                new Button
                {
                    // Every bar binds the same BackCommand; the step it returns to is decided by
                    // the DataContext.
                    Classes = { "secondary" },
                    Content = "Back",
                    [!Button.CommandProperty] = new Binding("BackCommand"),
                },
                next,
            },
        };
    }

    /// <summary>
    /// Builds a stretching ComboBox at the given grid cell, with its items and selection bound by
    /// path. SelectedItem binds two-way by default, so a choice in the list is written back to
    /// selectedPath.
    /// </summary>
    private static ComboBox Picker(int column, int row, string itemsPath, string selectedPath, IDataTemplate template)
    {
        return new ComboBox
        {
            [Grid.ColumnProperty] = column,
            [Grid.RowProperty] = row,
            [!ItemsControl.ItemsSourceProperty] = new Binding(itemsPath),
            [!SelectingItemsControl.SelectedItemProperty] = new Binding(selectedPath),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            ItemTemplate = template,
        };
    }

    /// <summary>
    /// Column title in the mapping table header; the "th" class supplies its look.
    /// </summary>
    private static TextBlock HeaderCell(int column, string text)
    {
        return new TextBlock { [Grid.ColumnProperty] = column, Classes = { "th" }, Text = text };
    }

    /// <summary>
    /// Builds one counter card for the review step, with the value text bound to valuePath. When
    /// brushKey is not null, it recolours the value from a dynamic resource; null keeps the colour
    /// from the "stat" class. spaced adds a 10 px right gap, so the last card is passed false and
    /// ends flush with the grid edge.
    /// </summary>
    private static Border StatCard(string caption, string valuePath, string? brushKey, bool spaced)
    {
        var value = new TextBlock { Classes = { "stat" }, [!TextBlock.TextProperty] = new Binding(valuePath) };
        if (brushKey != null)
        {
            value[!TextBlock.ForegroundProperty] = new DynamicResourceExtension(brushKey);
        }

        var card = new Border
        {
            Classes = { "card" },
            Padding = new Thickness(14),
            Child = new StackPanel
            {
                Children =
                {
                    new TextBlock { Classes = { "muted" }, Text = caption },
                    value,
                },
            },
        };
        if (spaced)
        {
            card.Margin = new Thickness(0, 0, 10, 0);
        }
        return card;
    }

    /// <summary>
    /// Builds a bound count run for the done step. FallbackValue "0" is shown when the path cannot
    /// be resolved, for example while Result is null, so the line reads "0 added" instead of
    /// leaving a gap.
    /// </summary>
    private static Run ResultRun(string path)
    {
        return new Run { [!Run.TextProperty] = new Binding(path) { FallbackValue = "0" } };
    }

    /// <summary>
    /// Shared item body: a TextBlock showing the item's Label. Each call makes a new control,
    /// because every rendered item needs its own.
    /// </summary>
    private static TextBlock LabelItem() => new() { [!TextBlock.TextProperty] = new Binding("Label") };

    /// <summary>
    /// Project entries show their Name.
    /// </summary>
    private static Control CreateProjectOptionItem() => new TextBlock { [!TextBlock.TextProperty] = new Binding("Name") };

    /// <summary>
    /// The key, name, photo, duplicate, date order and field type factories all return a LabelItem,
    /// so those lists look alike. Changing one factory changes only its own list.
    /// </summary>
    private static Control CreateKeyColumnItem() => LabelItem();

    private static Control CreateNameColumnItem() => LabelItem();

    private static Control CreatePhotoColumnItem() => LabelItem();

    private static Control CreateDuplicateOptionItem() => LabelItem();

    private static Control CreateDateOrderItem() => LabelItem();

    private static Control CreateFieldTypeItem() => LabelItem();

    /// <summary>
    /// A sheet entry shows its name and row count. "{0:N0} rows" groups thousands by the current
    /// culture, so 12345 shows as "12,345 rows" in an English culture.
    /// </summary>
    private static Control CreateSheetItem()
    {
        return new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Children =
            {
                new TextBlock { [!TextBlock.TextProperty] = new Binding("Name") },
                new TextBlock { Classes = { "caption" }, VerticalAlignment = VerticalAlignment.Center, [!TextBlock.TextProperty] = new Binding("RowCount") { StringFormat = "{0:N0} rows" } },
            },
        };
    }

    /// <summary>One previewed sheet row: its number, then one fixed-width "cell" per value.</summary>
    private static Control CreatePreviewRowItem()
    {
        // RowNumber sits in a fixed 36 px column so the cells start at the same x in every row.
        // Each cell binds "." to the string item itself, and the cells run horizontally. This is
        // why the ListBox needs a horizontal scroll bar: ten values take 10 × 140 = 1,400 px.
        return new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Children =
            {
                new TextBlock
                {
                    Classes = { "caption" },
                    Width = 36,
                    VerticalAlignment = VerticalAlignment.Center,
                    [!TextBlock.TextProperty] = new Binding("RowNumber"),
                },
                new ItemsControl
                {
                    [!ItemsControl.ItemsSourceProperty] = new Binding("Cells"),
                    ItemsPanel = new FuncTemplate<Panel?>(() => new StackPanel { Orientation = Orientation.Horizontal }),
                    ItemTemplate = new FuncDataTemplate<string>((_, _) => new Border
                    {
                        Classes = { "cell" },
                        Child = new TextBlock { [!TextBlock.TextProperty] = new Binding(".") },
                    }),
                },
            },
        };
    }

    /// <summary>
    /// Each mapping error is a plain string. "." binds the text to the item itself, which is shown
    /// wrapped in the error brush.
    /// </summary>
    private static Control CreateMappingErrorItem()
    {
        return new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            [!TextBlock.TextProperty] = new Binding("."),
            [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("Brush.Error"),
        };
    }

    /// <summary>One mapping row. Columns: ✓ | index | file column | samples | field key | type | required.</summary>
    private static Control CreateMappingColumnItem()
    {
        // The column widths are the same as the header grid in BuildColumnsStep. The fixed columns
        // take 60 + 40 + 200 + 200 + 160 + 90 = 750 px, so in a 900 px wide row the samples column
        // gets 150 px.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("60,40,200,*,200,160,90"),
        };

        // MinWidth 0 clears any theme minimum width so the check box fits the 60 px first column.
        // With no Grid.Column set, it stays in column 0.
        var include = new CheckBox { MinWidth = 0 };
        // Include is the switch that the key, type and required editors bind IsEnabled to.
        include.Bind(ToggleButton.IsCheckedProperty, new Binding("Include"));
        grid.Children.Add(include);

        var index = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        index.Classes.Add("caption");
        index.Bind(TextBlock.TextProperty, new Binding("Index"));
        Grid.SetColumn(index, 1);
        grid.Children.Add(index);

        // Trimming stops long names from spilling into the samples column.
        var header = new TextBlock
        {
            FontWeight = FontWeight.Medium,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
            Margin = new Thickness(0, 0, 8, 0),
        };
        header.Classes.Add("body");
        header.Bind(TextBlock.TextProperty, new Binding("Header"));
        Grid.SetColumn(header, 2);
        grid.Children.Add(header);

        var samples = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
            Margin = new Thickness(0, 0, 8, 0),
        };
        samples.Classes.Add("caption");
        // Samples takes the star column, so on a narrow window it is the one that shrinks and gets
        // cut with an ellipsis.
        samples.Bind(TextBlock.TextProperty, new Binding("Samples"));
        Grid.SetColumn(samples, 3);
        grid.Children.Add(samples);

        // MaxLength limits what the user can type to FieldKey.MaxLength characters.
        var fieldKey = new TextBox
        {
            Margin = new Thickness(0, 0, 8, 0),
            MaxLength = FieldKey.MaxLength,
        };
        // TextBox.Text binds two-way by default, so edits go straight back to the row's FieldKey.
        fieldKey.Bind(TextBox.TextProperty, new Binding("FieldKey"));
        // Excluding a row only disables editing. The typed key, type and required flag are kept.
        fieldKey.Bind(InputElement.IsEnabledProperty, new Binding("Include"));
        Grid.SetColumn(fieldKey, 4);
        grid.Children.Add(fieldKey);

        var fieldType = new ComboBox
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Margin = new Thickness(0, 0, 8, 0),
            ItemTemplate = new FuncDataTemplate<FieldTypeOption>((_, _) => CreateFieldTypeItem()),
        };
        // The options come from the row itself: a list found through the page would turn null
        // while the page is detached, clearing every row's type on the way out.
        fieldType.Bind(ItemsControl.ItemsSourceProperty, new Binding("Types"));
        // Type holds one of the FieldTypes items, so the entry shows as selected.
        fieldType.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("Type"));
        fieldType.Bind(InputElement.IsEnabledProperty, new Binding("Include"));
        Grid.SetColumn(fieldType, 5);
        grid.Children.Add(fieldType);

        var required = new CheckBox { MinWidth = 0 };
        required.Bind(ToggleButton.IsCheckedProperty, new Binding("Required"));
        // Required, like the key and type, can be changed only while the column is included.
        required.Bind(InputElement.IsEnabledProperty, new Binding("Include"));
        Grid.SetColumn(required, 6);
        grid.Children.Add(required);

        // The "row" class gives mapping rows and issue rows one shared look. The 16 px horizontal
        // padding matches the header grid's margin.
        var row = new Border
        {
            Padding = new Thickness(16, 6, 16, 6),
            Child = grid,
        };
        row.Classes.Add("row");
        return row;
    }

    /// <summary>One problem row: an Error or Warning pill, the row, the column and the message.</summary>
    private static Control CreateIssueItem()
    {
        // Both pills are built and overlap in one Panel. IsError shows one of them and the negated
        // binding shows the other, so each issue shows a single label.
        var errorPill = new Border
        {
            Child = new TextBlock { Text = "Error" }
        };
        errorPill.Classes.Add("pill");
        errorPill.Classes.Add("error");
        // nameof ties the paths to IssueItem's property names, so a rename is caught by the
        // compiler instead of leaving the binding empty.
        errorPill.Bind(Visual.IsVisibleProperty, new Binding(nameof(IssueItem.IsError)));

        var warningPill = new Border
        {
            Child = new TextBlock { Text = "Warning" }
        };
        warningPill.Classes.Add("pill");
        warningPill.Bind(Visual.IsVisibleProperty, new Binding("!" + nameof(IssueItem.IsError)));

        // Left alignment keeps the pill as wide as its text instead of filling the 80 px column.
        var pillPanel = new Panel { HorizontalAlignment = HorizontalAlignment.Left };
        pillPanel.Children.Add(errorPill);
        pillPanel.Children.Add(warningPill);

        var rowText = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(rowText, 1);
        rowText.Classes.Add("body");
        rowText.Bind(TextBlock.TextProperty, new Binding(nameof(IssueItem.Row)));

        var columnText = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        Grid.SetColumn(columnText, 2);
        columnText.Classes.Add("muted");
        // The column name is trimmed to its 160 px cell, while the message wraps. A long message
        // therefore makes the row taller, not wider.
        columnText.Bind(TextBlock.TextProperty, new Binding(nameof(IssueItem.Column)));

        var messageText = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.Wrap
        };
        Grid.SetColumn(messageText, 3);
        messageText.Classes.Add("body");
        messageText.Bind(TextBlock.TextProperty, new Binding(nameof(IssueItem.Message)));

        // The fixed columns take 80 + 90 + 160 = 330 px, and the message column gets the rest and
        // wraps.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("80,90,160,*")
        };
        // The order of these adds does not affect layout. Each child's column was set above, and
        // the pill panel stays in column 0 by default.
        grid.Children.Add(pillPanel);
        grid.Children.Add(rowText);
        grid.Children.Add(columnText);
        grid.Children.Add(messageText);

        var row = new Border
        {
            Padding = new Thickness(16, 6, 16, 6),
            Child = grid
        };
        row.Classes.Add("row");
        return row;
    }
}
