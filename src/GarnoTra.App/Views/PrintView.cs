/*
 * Builds the whole print page in code and sets it as the control's content. Every data-driven
 * value is a binding with no explicit source, so each one resolves by property name against the
 * inherited DataContext. That DataContext supplies the lists, the selections, the commands and the
 * flags that show, hide, enable or disable each part. BuildLayout places two page-wide banners
 * above a grid. The grid's left column comes from BuildSetupColumn, which nests
 * BuildPrinterDialog, and its right column comes from BuildPrintColumn. WithResultTone adds class
 * bindings to the result banner. The view keeps no state of its own, and a path written as "!Name"
 * binds to the negation of that flag.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using GarnoTra.App.ViewModels;
using GarnoTra.Core.Services;

namespace GarnoTra.App.Views
{
    public partial class PrintView : UserControl
    {
        /// <summary>
        /// Assembles the root tree: the two banners, then a grid whose "*,24,340" columns give the
        /// setup column all leftover width, a fixed 24-pixel gap and a fixed 340-pixel print
        /// column. For a grid 944 wide, the setup column gets 944 - 24 - 340 = 580. Placement
        /// depends on each child's Grid.Column. BuildPrintColumn sets column 2 itself, and
        /// BuildSetupColumn sets none, so it falls to column 0.
        /// </summary>
        private void BuildLayout()
        {
            // Assigning Content replaces anything the control held before. Calling this again
            // builds an entirely new set of controls. The ScrollViewer lets the page scroll
            // vertically when the cards are taller than the window. The StackPanel's margin is 28
            // left and right, 24 at the top and 32 at the bottom, with 16 between the banners and
            // the grid.
            Content = new ScrollViewer
            {
                Content = new StackPanel
                {
                    Margin = new Thickness(28, 24, 28, 32),
                    Spacing = 16,
                    Children =
                    {
                        new Border
                        {
                            // The two banners are independent siblings, each with its own flag, so
                            // both can show at once, one above the other, or neither. The
                            // evaluation banner's text is fixed, while the second banner takes its
                            // text from UnavailableReason. When a banner's flag is false it is
                            // hidden and takes no space, and the StackPanel also leaves out its
                            // spacing, so the grid moves up.
                            Classes = { "banner", "warning" },
                            [!Visual.IsVisibleProperty] = new Binding("IsEvaluation"),
                            Child = new TextBlock
                            {
                                TextWrapping = TextWrapping.Wrap,
                                Text = "Evaluation mode: printed cards carry an EVALUATION watermark. Activate your licence in Settings → License.",
                            },
                        },
                        new Border
                        {
                            Classes = { "banner", "warning" },
                            [!Visual.IsVisibleProperty] = new Binding("IsPrintingUnavailable"),
                            Child = new TextBlock
                            {
                                [!TextBlock.TextProperty] = new Binding("UnavailableReason"),
                                TextWrapping = TextWrapping.Wrap,
                            },
                        },
                        new Grid
                        {
                            ColumnDefinitions = new ColumnDefinitions("*,24,340"),
                            Children =
                            {
                                BuildSetupColumn(),
                                BuildPrintColumn(),
                            },
                        },
                    },
                },
            };
        }

        /// <summary>
        /// Builds the left column from two cards: the printer card, which is shown only while
        /// IsPrintingAvailable is true, and the "What to print" card, which has no visibility
        /// binding and so always shows. The printer dialog panel is built by BuildPrinterDialog and
        /// placed inside the printer card. It is therefore hidden whenever that card is hidden,
        /// whatever IsSetupOpen says.
        /// </summary>
        private StackPanel BuildSetupColumn()
        {
            // IsEnabled is bound to the negation of IsPrinting on the column's root panel.
            // Disabling a parent disables every control beneath it, including the printer dialog's
            // fields and buttons. While a run is in progress, no printer, project, template,
            // record scope, sides or form value can be changed from this column. The print column
            // is not under this panel, so its Stop button stays usable.
            return new StackPanel
            {
                Spacing = 16,
                [!InputElement.IsEnabledProperty] = new Binding("!IsPrinting"),
                Children =
                {
                    new Border
                    {
                        // The page-wide banner reads IsPrintingUnavailable and this card reads
                        // IsPrintingAvailable. They are two separate properties, so which of the
                        // two shows depends on the view model setting both consistently. The
                        // card's inner StackPanel holds, in order: the heading row, the no-profile
                        // hint, the profile controls, and finally the printer dialog panel.
                        Classes = { "card" },
                        [!Visual.IsVisibleProperty] = new Binding("IsPrintingAvailable"),
                        Child = new StackPanel
                        {
                            Spacing = 12,
                            Children =
                            {
                                new Grid
                                {
                                    // With "*,Auto", the heading fills the remaining width in
                                    // column 0 and the Add printer button takes only its own width
                                    // in column 1, so it sits at the right edge. The button's plus
                                    // icon is a DynamicResource, so it is looked up by key and
                                    // updates if the resource changes. Below the row, the hint
                                    // text and the profile controls use the separate flags
                                    // HasNoProfiles and HasProfiles.
                                    ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                                    Children =
                                    {
                                        new TextBlock { Classes = { "h2" }, Text = "Printer" },
                                        new Button
                                        {
                                            [Grid.ColumnProperty] = 1,
                                            Classes = { "secondary" },
                                            [!Button.CommandProperty] = new Binding("AddPrinterCommand"),
                                            Content = new StackPanel
                                            {
                                                Orientation = Orientation.Horizontal,
                                                Spacing = 6,
                                                Children =
                                                {
                                                    new PathIcon { [!PathIcon.DataProperty] = new DynamicResourceExtension("Icon.Plus") },
                                                    new TextBlock { Text = "Add printer" },
                                                },
                                            },
                                        },
                                    },
                                },
                                new TextBlock
                                {
                                    Classes = { "muted" },
                                    TextWrapping = TextWrapping.Wrap,
                                    [!Visual.IsVisibleProperty] = new Binding("HasNoProfiles"),
                                    Text = "Add your card printer first. Install the printer's Windows driver (for the Zebra ZC300: from zebra.com), then click Add printer.",
                                },
                                new StackPanel
                                {
                                    Spacing = 8,
                                    [!Visual.IsVisibleProperty] = new Binding("HasProfiles"),
                                    Children =
                                    {
                                        new Grid
                                        {
                                            // Column 0 stretches the profile picker, columns 1 and
                                            // 3 are 8-pixel gaps, and the Edit and Remove buttons
                                            // in columns 2 and 4 size to their content. For
                                            // example, in a 500-wide row with a 50-wide Edit and
                                            // an 80-wide Remove, the picker gets 500 - 8 - 50 - 8
                                            // - 80 = 354. The picker sets no ItemTemplate, so each
                                            // profile appears through Avalonia's default content
                                            // display of the item. The caption underneath shows
                                            // ProfileInfo, and the test-print banner appears only
                                            // when NeedsTestPrint is true.
                                            ColumnDefinitions = new ColumnDefinitions("*,8,Auto,8,Auto"),
                                            Children =
                                            {
                                                new ComboBox
                                                {
                                                    // ComboBox.SelectedItem binds two-way by default in
                                                    // Avalonia, so picking an entry writes
                                                    // SelectedProfile back to the view model. That
                                                    // changes what the summary, Edit and Remove act on.
                                                    [!ItemsControl.ItemsSourceProperty] = new Binding("Profiles"),
                                                    [!ComboBox.SelectedItemProperty] = new Binding("SelectedProfile"),
                                                    HorizontalAlignment = HorizontalAlignment.Stretch,
                                                },
                                                new Button
                                                {
                                                    [Grid.ColumnProperty] = 2,
                                                    Classes = { "secondary" },
                                                    Content = "Edit",
                                                    [!Button.CommandProperty] = new Binding("EditPrinterCommand"),
                                                },
                                                new Button
                                                {
                                                    [Grid.ColumnProperty] = 4,
                                                    Classes = { "link" },
                                                    Content = "Remove…",
                                                    [!Button.CommandProperty] = new Binding("DeletePrinterCommand"),
                                                },
                                            },
                                        },
                                        new TextBlock
                                        {
                                            Classes = { "caption" },
                                            [!TextBlock.TextProperty] = new Binding("ProfileInfo"),
                                            TextWrapping = TextWrapping.Wrap,
                                        },
                                        new Border
                                        {
                                            Classes = { "banner", "warning" },
                                            [!Visual.IsVisibleProperty] = new Binding("NeedsTestPrint"),
                                            Child = new TextBlock
                                            {
                                                TextWrapping = TextWrapping.Wrap,
                                                Text = "No test print yet. Print a test card, measure it, and correct the offset if the box is not 1 mm from every edge.",
                                            },
                                        },
                                        new StackPanel
                                        {
                                            Orientation = Orientation.Horizontal,
                                            Spacing = 12,
                                            Children =
                                            {
                                                new Button
                                                {
                                                    // The checkbox is a separate setting from the
                                                    // button. It only takes effect through whatever the
                                                    // test-card command reads from TestIncludesBack at
                                                    // the moment it runs.
                                                    Classes = { "secondary" },
                                                    Content = "Print test card",
                                                    [!Button.CommandProperty] = new Binding("TestPrintCommand"),
                                                },
                                                new CheckBox
                                                {
                                                    Content = "Include back (two-sided printers)",
                                                    [!CheckBox.IsCheckedProperty] = new Binding("TestIncludesBack"),
                                                },
                                            },
                                        },
                                    },
                                },
                                BuildPrinterDialog(),
                            },
                        },
                    },
                    new Border
                    {
                        Classes = { "card" },
                        Child = new StackPanel
                        {
                            Spacing = 12,
                            Children =
                            {
                                new TextBlock { Classes = { "h2" }, Text = "What to print" },
                                new Grid
                                {
                                    ColumnDefinitions = new ColumnDefinitions("*,16,*"),
                                    Children =
                                    {
                                        new StackPanel
                                        {
                                            // Each item template ignores both lambda arguments and
                                            // returns a fresh control for every item. That control
                                            // therefore receives its item only as its inherited
                                            // DataContext, and BuildProjectItem or
                                            // BuildTemplateItem must bind to it from there. A
                                            // FuncDataTemplate<T> matches only items of type T.
                                            // The two pickers sit in equal "*" columns with a
                                            // 16-pixel gap, so a 560-wide row gives each one 272.
                                            Children =
                                            {
                                                new TextBlock { Classes = { "label" }, Text = "Project" },
                                                new ComboBox
                                                {
                                                    [!ItemsControl.ItemsSourceProperty] = new Binding("Projects"),
                                                    [!ComboBox.SelectedItemProperty] = new Binding("SelectedProject"),
                                                    HorizontalAlignment = HorizontalAlignment.Stretch,
                                                    ItemTemplate = new FuncDataTemplate<ProjectOption>((_, _) => BuildProjectItem()),
                                                },
                                            },
                                        },
                                        new StackPanel
                                        {
                                            [Grid.ColumnProperty] = 2,
                                            Children =
                                            {
                                                new TextBlock { Classes = { "label" }, Text = "Template" },
                                                new ComboBox
                                                {
                                                    [!ItemsControl.ItemsSourceProperty] = new Binding("Templates"),
                                                    [!ComboBox.SelectedItemProperty] = new Binding("SelectedTemplate"),
                                                    HorizontalAlignment = HorizontalAlignment.Stretch,
                                                    ItemTemplate = new FuncDataTemplate<TemplateSummary>((_, _) => BuildTemplateItem()),
                                                },
                                            },
                                        },
                                    },
                                },
                                new Grid
                                {
                                    ColumnDefinitions = new ColumnDefinitions("*,16,*"),
                                    Children =
                                    {
                                        new StackPanel
                                        {
                                            // Records and Sides follow the same two-column layout.
                                            // Neither picker sets an ItemTemplate, so their items
                                            // use Avalonia's default display. Every label is
                                            // stacked directly on its picker, because these
                                            // StackPanels leave Spacing at zero. The no-templates
                                            // hint below is tied only to HasNoTemplates and
                                            // appears independently of the pickers, which stay
                                            // visible even when empty.
                                            Children =
                                            {
                                                new TextBlock { Classes = { "label" }, Text = "Records" },
                                                new ComboBox
                                                {
                                                    [!ItemsControl.ItemsSourceProperty] = new Binding("Scopes"),
                                                    [!ComboBox.SelectedItemProperty] = new Binding("SelectedScope"),
                                                    HorizontalAlignment = HorizontalAlignment.Stretch,
                                                },
                                            },
                                        },
                                        new StackPanel
                                        {
                                            [Grid.ColumnProperty] = 2,
                                            Children =
                                            {
                                                new TextBlock { Classes = { "label" }, Text = "Sides" },
                                                new ComboBox
                                                {
                                                    [!ItemsControl.ItemsSourceProperty] = new Binding("SideOptions"),
                                                    [!ComboBox.SelectedItemProperty] = new Binding("SelectedSides"),
                                                    HorizontalAlignment = HorizontalAlignment.Stretch,
                                                },
                                            },
                                        },
                                    },
                                },
                                new TextBlock
                                {
                                    Classes = { "muted" },
                                    TextWrapping = TextWrapping.Wrap,
                                    [!Visual.IsVisibleProperty] = new Binding("HasNoTemplates"),
                                    Text = "This project has no card templates yet. Design one in Card Designer first.",
                                },
                            },
                        },
                    },
                },
            };
        }

        /// <summary>
        /// The printer dialog is an inline panel, not a separate window. It is shown and hidden
        /// through IsSetupOpen, so the rest of the page stays usable behind it unless the
        /// view model blocks it. Its background comes from a DynamicResource and follows a theme
        /// change while the panel is open.
        /// </summary>
        private Border BuildPrinterDialog()
        {
            // The Background binding is a local value, and in Avalonia a local value outranks a
            // style setter. The SurfaceAlt brush therefore wins over any background the "card"
            // class would apply, which sets this panel apart from the card it sits in. Each form
            // control binds to a Form-prefixed property, so the edits are stored on the view model
            // rather than in this control.
            return new Border
            {
                Classes = { "card" },
                [!Border.BackgroundProperty] = new DynamicResourceExtension("Brush.SurfaceAlt"),
                [!Visual.IsVisibleProperty] = new Binding("IsSetupOpen"),
                Child = new StackPanel
                {
                    Spacing = 10,
                    Children =
                    {
                        new TextBlock
                        {
                            // The heading comes from SetupTitle, so the same panel layout serves
                            // whatever case the view model opens it for, and only the heading text
                            // changes. The form below it has three rows. The first pairs the
                            // Windows printer picker with the display name, the second holds
                            // resolution and the two offsets, and the checkboxes and caption
                            // follow.
                            Classes = { "body" },
                            FontWeight = FontWeight.SemiBold,
                            [!TextBlock.TextProperty] = new Binding("SetupTitle"),
                        },
                        new Grid
                        {
                            ColumnDefinitions = new ColumnDefinitions("*,16,*"),
                            Children =
                            {
                                new StackPanel
                                {
                                    // The Windows printer picker shows InstalledPrinters as
                                    // strings through BuildWindowsPrinterItem, and writes the
                                    // choice to FormPrinter. The name box binds Text to FormName,
                                    // and TextBox.Text binds two-way by default in Avalonia, so
                                    // each edit reaches the view model. MaxLength stops the user
                                    // from typing more than 120 characters into the box.
                                    Children =
                                    {
                                        new TextBlock { Classes = { "label" }, Text = "Windows printer" },
                                        new ComboBox
                                        {
                                            [!ItemsControl.ItemsSourceProperty] = new Binding("InstalledPrinters"),
                                            [!ComboBox.SelectedItemProperty] = new Binding("FormPrinter"),
                                            HorizontalAlignment = HorizontalAlignment.Stretch,
                                            ItemTemplate = new FuncDataTemplate<string>((_, _) => BuildWindowsPrinterItem()),
                                        },
                                    },
                                },
                                new StackPanel
                                {
                                    [Grid.ColumnProperty] = 2,
                                    Children =
                                    {
                                        new TextBlock { Classes = { "label" }, Text = "Name in GarnoTra" },
                                        new TextBox
                                        {
                                            [!TextBox.TextProperty] = new Binding("FormName"),
                                            MaxLength = 120,
                                        },
                                    },
                                },
                            },
                        },
                        new Grid
                        {
                            ColumnDefinitions = new ColumnDefinitions("*,16,*,16,*"),
                            Children =
                            {
                                new StackPanel
                                {
                                    // Three equal columns with two 16-pixel gaps hold resolution,
                                    // Offset X and Offset Y. A 600-wide row gives each one (600 -
                                    // 32) / 3, about 189. The offset spinners run from -10 to 10
                                    // mm in 0.1 steps. The format "0.0#" shows one to two
                                    // decimals, so 2 displays as "2.0", 0.5 as "0.5" and -1.25 as
                                    // "-1.25". By the labels, a positive X means right and a
                                    // positive Y means down.
                                    Children =
                                    {
                                        new TextBlock { Classes = { "label" }, Text = "Resolution" },
                                        new ComboBox
                                        {
                                            [!ItemsControl.ItemsSourceProperty] = new Binding("DpiOptions"),
                                            [!ComboBox.SelectedItemProperty] = new Binding("FormDpi"),
                                            HorizontalAlignment = HorizontalAlignment.Stretch,
                                        },
                                    },
                                },
                                new StackPanel
                                {
                                    [Grid.ColumnProperty] = 2,
                                    Children =
                                    {
                                        new TextBlock { Classes = { "label" }, Text = "Offset X (mm, + = right)" },
                                        new NumericUpDown
                                        {
                                            [!NumericUpDown.ValueProperty] = new Binding("FormOffsetX"),
                                            Minimum = -10m,
                                            Maximum = 10m,
                                            Increment = 0.1m,
                                            FormatString = "0.0#",
                                        },
                                    },
                                },
                                new StackPanel
                                {
                                    [Grid.ColumnProperty] = 4,
                                    Children =
                                    {
                                        new TextBlock { Classes = { "label" }, Text = "Offset Y (mm, + = down)" },
                                        new NumericUpDown
                                        {
                                            [!NumericUpDown.ValueProperty] = new Binding("FormOffsetY"),
                                            Minimum = -10m,
                                            Maximum = 10m,
                                            Increment = 0.1m,
                                            FormatString = "0.0#",
                                        },
                                    },
                                },
                            },
                        },
                        new CheckBox
                        {
                            Content = "Two-sided printing verified (dual-sided printer: a test card printed both sides correctly)",
                            [!CheckBox.IsCheckedProperty] = new Binding("FormDuplex"),
                        },
                        new CheckBox
                        {
                            Content = "Use this printer by default",
                            [!CheckBox.IsCheckedProperty] = new Binding("FormDefault"),
                        },
                        new TextBlock
                        {
                            Classes = { "caption" },
                            TextWrapping = TextWrapping.Wrap,
                            Text = "Offsets come from the measured test card (see the printer test instructions). Leave them at 0 until you have measured one. Card size, ribbon and colour settings are in the printer driver's Printing Preferences.",
                        },
                        new Border
                        {
                            Classes = { "banner", "error" },
                            [!Visual.IsVisibleProperty] = new Binding("HasFormError"),
                            Child = new TextBlock
                            {
                                [!TextBlock.TextProperty] = new Binding("FormError"),
                                TextWrapping = TextWrapping.Wrap,
                            },
                        },
                        new StackPanel
                        {
                            Orientation = Orientation.Horizontal,
                            Spacing = 8,
                            HorizontalAlignment = HorizontalAlignment.Right,
                            Children =
                            {
                                new Button
                                {
                                    // The form-error banner above uses the "error" class and shows
                                    // FormError only while HasFormError is true. Cancel and Save
                                    // are plain command bindings, so whether the panel closes or
                                    // shows an error afterwards depends on what those commands
                                    // set. The row is right-aligned, with Cancel first and the
                                    // primary Save button at the far right.
                                    Classes = { "secondary" },
                                    Content = "Cancel",
                                    [!Button.CommandProperty] = new Binding("CancelSetupCommand"),
                                },
                                new Button
                                {
                                    Classes = { "primary" },
                                    Content = "Save printer",
                                    [!Button.CommandProperty] = new Binding("SavePrinterCommand"),
                                },
                            },
                        },
                    },
                },
            };
        }

        /// <summary>
        /// Builds the right-hand 340-pixel column as a vertical stack: the print card, the result
        /// banner, the warnings card and the recent jobs card. Only the print card is always
        /// visible. The other three each appear on their own flag (HasResult, HasIssues,
        /// HasHistory), so hidden parts take no space and the visible ones close up.
        /// </summary>
        private StackPanel BuildPrintColumn()
        {
            // The column index is set here rather than by BuildLayout. Moving this column in the
            // grid means changing this value together with the grid's ColumnDefinitions. This
            // column is outside the setup column's disabled panel, so its commands stay reachable
            // during a run.
            return new StackPanel
            {
                [Grid.ColumnProperty] = 2,
                Spacing = 16,
                Children =
                {
                    new Border
                    {
                        // The Print button binds its visibility to the negation of IsPrinting, and
                        // the progress panel binds its visibility to IsPrinting itself. Exactly
                        // one of the two shows at a time, and they swap places when a run starts
                        // or ends. The summary text stays visible above both. Both the button and
                        // the Stop button stretch to the column width and center their content.
                        Classes = { "card" },
                        Child = new StackPanel
                        {
                            Spacing = 12,
                            Children =
                            {
                                new TextBlock { Classes = { "h2" }, Text = "Print" },
                                new TextBlock
                                {
                                    Classes = { "body" },
                                    [!TextBlock.TextProperty] = new Binding("Summary"),
                                    TextWrapping = TextWrapping.Wrap,
                                },
                                new Button
                                {
                                    Classes = { "primary" },
                                    HorizontalAlignment = HorizontalAlignment.Stretch,
                                    HorizontalContentAlignment = HorizontalAlignment.Center,
                                    [!Button.CommandProperty] = new Binding("PrintCommand"),
                                    [!Visual.IsVisibleProperty] = new Binding("!IsPrinting"),
                                    Content = new StackPanel
                                    {
                                        Orientation = Orientation.Horizontal,
                                        Spacing = 6,
                                        Children =
                                        {
                                            new PathIcon { [!PathIcon.DataProperty] = new DynamicResourceExtension("Icon.Printer") },
                                            new TextBlock { Text = "Print cards" },
                                        },
                                    },
                                },
                                new StackPanel
                                {
                                    Spacing = 8,
                                    [!Visual.IsVisibleProperty] = new Binding("IsPrinting"),
                                    Children =
                                    {
                                        new ProgressBar
                                        {
                                            // The bar fills ProgressDone out of ProgressTotal,
                                            // starting from 0. For example, 50 and 20 fill 40 %.
                                            // Height and MinHeight are both 6 so that a theme
                                            // minimum cannot make the bar taller.
                                            Minimum = 0,
                                            [!ProgressBar.MaximumProperty] = new Binding("ProgressTotal"),
                                            [!ProgressBar.ValueProperty] = new Binding("ProgressDone"),
                                            Height = 6,
                                            MinHeight = 6,
                                        },
                                        new TextBlock
                                        {
                                            Classes = { "caption" },
                                            [!TextBlock.TextProperty] = new Binding("ProgressText"),
                                            TextWrapping = TextWrapping.Wrap,
                                        },
                                        new Button
                                        {
                                            Classes = { "secondary" },
                                            HorizontalAlignment = HorizontalAlignment.Stretch,
                                            HorizontalContentAlignment = HorizontalAlignment.Center,
                                            Content = "Stop after this batch",
                                            [!Button.CommandProperty] = new Binding("CancelCommand"),
                                        },
                                    },
                                },
                            },
                        },
                    },
                    WithResultTone(new Border
                    {
                        Classes = { "banner" },
                        [!Visual.IsVisibleProperty] = new Binding("HasResult"),
                        Child = new StackPanel
                        {
                            Spacing = 6,
                            Children =
                            {
                                new TextBlock
                                {
                                    // The result banner shows whenever HasResult is true, green
                                    // when ResultOk, amber otherwise. Its mark-printed button has
                                    // its own flag, CanMarkPrinted, so the title and message can
                                    // stay on screen while the button is hidden.
                                    Classes = { "body" },
                                    FontWeight = FontWeight.SemiBold,
                                    [!TextBlock.TextProperty] = new Binding("ResultTitle"),
                                    TextWrapping = TextWrapping.Wrap,
                                },
                                new TextBlock
                                {
                                    Classes = { "caption" },
                                    [!TextBlock.TextProperty] = new Binding("ResultDetail"),
                                    TextWrapping = TextWrapping.Wrap,
                                },
                                new Button
                                {
                                    Classes = { "secondary" },
                                    Content = "Cards are fine — mark as Printed",
                                    [!Button.CommandProperty] = new Binding("MarkPrintedCommand"),
                                    [!Visual.IsVisibleProperty] = new Binding("CanMarkPrinted"),
                                },
                            },
                        },
                    }),
                    new Border
                    {
                        Classes = { "card" },
                        [!Visual.IsVisibleProperty] = new Binding("HasIssues"),
                        Child = new StackPanel
                        {
                            Spacing = 8,
                            Children =
                            {
                                new TextBlock
                                {
                                    // The header joins two inline runs. The first is bound to
                                    // IssueCount and the second is fixed text, so a count of 3
                                    // reads "3 warning(s)". The Brush.Warning foreground is a
                                    // DynamicResource and follows resource changes. The issue list
                                    // grows up to 240 pixels and scrolls past that, so a long list
                                    // cannot push the job history far down. The history list below
                                    // has no such limit and grows with its items.
                                    Classes = { "body" },
                                    FontWeight = FontWeight.SemiBold,
                                    [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("Brush.Warning"),
                                    Inlines = new InlineCollection
                                    {
                                        new Run { [!Run.TextProperty] = new Binding("IssueCount") },
                                        new Run { Text = " warning(s)" },
                                    },
                                },
                                new ScrollViewer
                                {
                                    MaxHeight = 240,
                                    Content = new ItemsControl
                                    {
                                        [!ItemsControl.ItemsSourceProperty] = new Binding("Issues"),
                                        ItemTemplate = new FuncDataTemplate<string>((_, _) => BuildIssueItem()),
                                    },
                                },
                            },
                        },
                    },
                    new Border
                    {
                        Classes = { "card" },
                        [!Visual.IsVisibleProperty] = new Binding("HasHistory"),
                        Child = new StackPanel
                        {
                            Spacing = 8,
                            Children =
                            {
                                new TextBlock { Classes = { "h2" }, Text = "Recent print jobs" },
                                new ItemsControl
                                {
                                    [!ItemsControl.ItemsSourceProperty] = new Binding("History"),
                                    ItemTemplate = new FuncDataTemplate<PrintJobItem>((_, _) => BuildJobItem()),
                                },
                            },
                        },
                    },
                },
            };
        }

        /// <summary>
        /// The result banner's tone: the "success" class after a clean run, "warning" otherwise.
        /// </summary>
        private static Border WithResultTone(Border banner)
        {
            // BindClass adds the class while the bound value is true and removes it while it is
            // false. Because these bindings name no source, they follow the banner's DataContext
            // once the banner sits in the tree, so binding before insertion works. With ResultOk
            // true, the banner's classes are "banner success".
            banner.BindClass("success", new Binding("ResultOk"), null!);
            // The negated path makes this class the exact opposite of "success", so the two tones
            // never apply together. With ResultOk false, the banner's classes are "banner
            // warning".
            banner.BindClass("warning", new Binding("!ResultOk"), null!);
            // The same Border instance comes back, so this call can wrap the banner inline inside
            // the column's Children initializer.
            return banner;
        }
    }
}
