/*
 * Builds, in code, the item templates for the records list and the field editor list, binding each
 * control by path to the item each list supplies as its data context. A record row is a
 * five-column grid holding a selection checkbox, name, detail lines, a photo pill and a status
 * pill. Which pill shows depends on boolean flags on the row. A field entry is a label above a
 * text box whose length is capped by the import validator. A static converter turns a photo path
 * into a small bitmap for display, or null.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using GarnoTra.App.ViewModels;
using GarnoTra.Core.Import;

namespace GarnoTra.App.Views;

public partial class RecordsView : UserControl
{
    /// <summary>The editor's photo path to a thumbnail; null when the file is missing or not an image.</summary>
    public static FuncValueConverter<string?, Bitmap?> PhotoThumbnail { get; } = new(path =>
    {
        // Null paths and missing files return early, so only files that exist are opened.
        if (path is null || !File.Exists(path))
            return null;
        try
        {
            // The stream is disposed when the lambda returns, after decoding has read it.
            using var stream = File.OpenRead(path);
            // Decodes straight to a 240 px wide bitmap with the height scaled in proportion, so a
            // large photo is never held at full size.
            return Bitmap.DecodeToWidth(stream, 240);
        }
        catch (Exception)
        {
            // Any read or decode failure, such as a file that is not an image, becomes null, so
            // the binding shows nothing instead of throwing.
            return null;
        }
    });

    public RecordsView()
    {
        // This must run before the next lines, which use the named lists it sets up.
        InitializeComponent();
        // Both builders ignore the item and the namescope. The controls they return bind by path,
        // so each list's item becomes their data context.
        RecordList.ItemTemplate = new FuncDataTemplate<RecordRowViewModel>((_, _) => BuildRow());
        FieldList.ItemTemplate = new FuncDataTemplate<FieldEditViewModel>((_, _) => BuildFieldEditor());
    }

    private static Control BuildRow()
    {
        // Columns are checkbox 36 px, name 140 px, details taking the rest, photo 80 px
        // and status 140 px. Each child picks its cell with Grid.SetColumn; the checkbox stays
        // in the default column 0.
        var row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("36,140,*,80,140"),
            Margin = new Thickness(0, 2, 0, 2)
        };

        var select = new CheckBox
        {
            MinWidth = 0,
            VerticalAlignment = VerticalAlignment.Center
        };
        // IsChecked on a toggle button binds two-way by default, so ticking the box writes back to
        // the row's IsChecked.
        select.Bind(ToggleButton.IsCheckedProperty, new Binding("IsChecked"));
        row.Children.Add(select);

        var fullName = new TextBlock
        {
            FontWeight = FontWeight.Medium,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
            Margin = new Thickness(0, 0, 8, 0)
        };
        Grid.SetColumn(fullName, 1);
        fullName.Classes.Add("body");
        fullName.Bind(TextBlock.TextProperty, new Binding("Name"));
        row.Children.Add(fullName);

        var details = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
            Spacing = 1,
            Margin = new Thickness(0, 0, 8, 0)
        };
        Grid.SetColumn(details, 2);

        var externalId = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis };
        externalId.Classes.Add("body");
        externalId.Bind(TextBlock.TextProperty, new Binding("ExternalId"));
        details.Children.Add(externalId);

        var preview = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis };
        preview.Classes.Add("caption");
        preview.Bind(TextBlock.TextProperty, new Binding("Details"));
        details.Children.Add(preview);

        row.Children.Add(details);

        // Both pills share this one cell and show only while their bound flag is true; the flags
        // exclude each other.
        var photo = new Panel { VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(photo, 3);
        photo.Children.Add(CreatePill("HasPhoto", new TextBlock { Text = "Yes" }, "pill", "success"));
        photo.Children.Add(CreatePill("MissingPhoto", new TextBlock { Text = "Missing" }, "pill", "error"));
        row.Children.Add(photo);

        var status = new Panel { VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(status, 4);
        // All four status pills show the same StatusLabel text. The flag that is true picks which
        // one is visible, and so its colour class. The pending pill has no colour class beyond
        // "pill".
        status.Children.Add(CreatePill("IsPending", CreateStatusText(), "pill"));
        status.Children.Add(CreatePill("IsSubmitted", CreateStatusText(), "pill", "info"));
        status.Children.Add(CreatePill("IsPrinted", CreateStatusText(), "pill", "success"));
        status.Children.Add(CreatePill("IsReprint", CreateStatusText(), "pill", "error"));
        row.Children.Add(status);

        return row;
    }

    /// <summary>
    /// Returns a border styled by the given classes, such as "pill" plus "success", and visible
    /// only while the bound path is true on the row.
    /// </summary>
    private static Border CreatePill(string visibilityPath, TextBlock content, params string[] classes)
    {
        var pill = new Border { HorizontalAlignment = HorizontalAlignment.Left };
        foreach (var cssClass in classes)
        {
            pill.Classes.Add(cssClass);
        }
        pill.Bind(Visual.IsVisibleProperty, new Binding(visibilityPath));
        pill.Child = content;
        return pill;
    }

    private static TextBlock CreateStatusText()
    {
        var text = new TextBlock();
        text.Bind(TextBlock.TextProperty, new Binding("StatusLabel"));
        return text;
    }

    /// <summary>
    /// Builds one field entry: a label stacked over a text box, with 10 px below to separate
    /// entries.
    /// </summary>
    private static Control BuildFieldEditor()
    {
        var panel = new StackPanel
        {
            Margin = new Thickness(0, 0, 0, 10)
        };

        var label = new TextBlock();
        panel.Children.Add(label);
        label.Classes.Add("label");
        label.Bind(TextBlock.TextProperty, new Binding("Label"));

        var valueBox = new TextBox();
        panel.Children.Add(valueBox);
        // TextBox.Text binds two-way by default, so edits flow back into the field's Value.
        valueBox.Bind(TextBox.TextProperty, new Binding("Value"));
        // The watermark shows what the field takes (a date, a number), so an empty box says what
        // to type.
        valueBox.Bind(TextBox.WatermarkProperty, new Binding("Hint"));
        // Caps typed input at the validator's maximum length, so the box cannot hold a longer
        // value.
        valueBox.MaxLength = ImportValidator.MaxValueLength;

        return panel;
    }
}
