/*
 * Exposes the selected card element's settings to an inspector view as bindable properties. One
 * class serves every element kind: the element is cast to text, image, code or shape, and each
 * group of properties reads through its cast with fallbacks. Every setter passes a closure to Set,
 * which hands it to the host's Mutate along with a key built from the element id and the property
 * name, then raises change for that property. Getters round doubles to two-place decimals for
 * numeric editors, and setters clamp or normalise before writing. Changing image source, fit or
 * code type also raises the flag properties that depend on them.
 */
using GarnoTra.Core.Templates;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

using System.IO;
using System.Linq;

namespace GarnoTra.App.ViewModels.Designer;

/// <summary>
/// The inspector for the selected element. Every setter funnels into a
/// <see cref="DesignerViewModel.Mutate(string,System.Action,string)"/>, so
/// undo/redo granularity is <b>one property edit</b> rather than one
/// keystroke, and undo restores the canvas as well as the fields.
/// </summary>
public sealed partial class ElementEditorViewModel : ObservableObject
{
	/// <summary>
	/// The owner of all writes: every change goes through its Mutate, and the field list and asset
	/// picker come from it too.
	/// </summary>
	private readonly DesignerViewModel _host;

	public ElementEditorViewModel(CardElement element, DesignerViewModel host)
	{
		_host = host;
		Element = element;
	}

	public CardElement Element { get; }
	/// <summary>
	/// Each cast is null when the element is not of that type. The type-specific setters
	/// dereference these casts with `!`, so they only work on an element of the matching type.
	/// </summary>
	private TextElement? T => Element as TextElement;
	private ImageElement? I => Element as ImageElement;
	private CodeElement? C => Element as CodeElement;
	private ShapeElement? S => Element as ShapeElement;

	public bool IsText => T is not null;
	public bool IsImage => I is not null;
	public bool IsCode => C is not null;
	public bool IsShape => S is not null;
	public bool IsLine => S?.Shape == ShapeKind.Line;
	/// <summary>
	/// This is true for any shape that is not a line, and false for every non-shape element.
	/// </summary>
	public bool IsBox => S is not null and not { Shape: ShapeKind.Line };
	public bool IsLinearCode => C is not null and not { Symbology: CodeSymbology.Qr };
	public bool IsQr => C?.Symbology == CodeSymbology.Qr;
	public bool IsStaticImage => I?.Source == ImageSource.StaticImage;
	public bool IsFieldImage => I?.Source == ImageSource.FromField;
	public bool IsFillImage => I?.Fit == ImageFit.CoverCrop;

	public string KindLabel => Element.KindLabel;

	/// <summary>Every field the active template may reference.</summary>
	public System.Collections.Generic.IReadOnlyList<FieldItem> Fields => _host.Fields;

	/// <summary>
	/// Re-raise every property. Needed after a *different* element becomes
	/// selected, since this view model is rebuilt rather than rebound.
	/// </summary>
	public void Refresh() => OnPropertyChanged(string.Empty);

	/// <summary>
	/// CallerMemberName fills in the calling property's name, so setting X on element "e1" passes
	/// the key "e1:X". X and Y share the label "move" but still get different keys.
	/// </summary>
	private void Set(string label, System.Action apply, [System.Runtime.CompilerServices.CallerMemberName] string property = "")
	{
		_host.Mutate(label, apply, $"{Element.Id}:{property}");
		// Independent setters bind to these; raising keeps them in step.
		OnPropertyChanged(property);
	}

	/// <summary>
	/// Converts to decimal and rounds to two places for display, so 12.3456 shows as 12.35.
	/// </summary>
	private static decimal D(double v) => System.Math.Round((decimal)v, 2);

	// ---- Geometry ----------------------------------------------------------

	public string Name
	{
		get => Element.Name;
		set => Set("rename", () => Element.Name = value.Trim());
	}

	public decimal X
	{
		get => D(Element.X);
		set => Set("move", () => Element.X = (double)value);
	}

	public decimal Y
	{
		get => D(Element.Y);
		set => Set("move", () => Element.Y = (double)value);
	}

	public decimal Width
	{
		get => D(Element.Width);
		set => Set("resize", () =>
		{
			// The width never drops below 0.5. For an image that keeps its aspect, the height is
			// scaled by the same ratio before the width is overwritten, so 40×30 set to width 20
			// becomes 20×15. The Width > 0 check avoids dividing by zero.
			var w = System.Math.Max(0.5, (double)value);
			if (I is { KeepAspect: true } && Element.Width > 0)
				Element.Height *= w / Element.Width;
			Element.Width = w;
		});
	}

	public decimal Height
	{
		get => D(Element.Height);
		set => Set("resize", () =>
		{
			// Lines accept a height down to 0.1, while other elements stop at 0.5. When aspect is
			// kept, the width follows: 20×10 set to height 5 becomes 10×5.
			var h = System.Math.Max(IsLine ? 0.1 : 0.5, (double)value);
			if (I is { KeepAspect: true } && Element.Height > 0)
				Element.Width *= h / Element.Height;
			Element.Height = h;
		});
	}

	public decimal Rotation
	{
		get => D(Element.Rotation);
		// Keeps the angle in the range 0 to 360, including negative input: -90 gives -90 % 360 =
		// -90, then +360 = 270, then % 360 = 270. An input of 450 gives 90.
		set => Set("rotate", () => Element.Rotation = (((double)value % 360) + 360) % 360);
	}

	public decimal OpacityPercent
	{
		// Opacity is stored as 0 to 1 and shown as a whole percent, so 0.456 shows as 46. The
		// setter clamps, so 150 is stored as 1.
		get => System.Math.Round((decimal)Element.Opacity * 100m);
		set => Set("opacity", () => Element.Opacity = System.Math.Clamp((double)value / 100, 0, 1));
	}

	public bool Locked
	{
		get => Element.Locked;
		set => Set(value ? "lock" : "unlock", () => Element.Locked = value);
	}

	public bool Visible
	{
		get => Element.Visible;
		set => Set(value ? "show" : "hide", () => Element.Visible = value);
	}

	// ---- Text --------------------------------------------------------------

	public string Text
	{
		get => T?.Text ?? "";
		set => Set("edit text", () => T!.Text = value);
	}

	public string FontFamily
	{
		get => T?.FontFamily ?? "";
		// A blank or whitespace family is ignored entirely and records no undo step.
		set { if (!string.IsNullOrWhiteSpace(value)) Set("font", () => T!.FontFamily = value); }
	}

	public decimal FontSize
	{
		get => D(T?.FontSizePt ?? 9);
		set => Set("font size", () => T!.FontSizePt = System.Math.Clamp((double)value, 2, 200));
	}

	public decimal MinFontSize
	{
		get => D(T?.MinFontSizePt ?? 5);
		set => Set("minimum font size", () => T!.MinFontSizePt = System.Math.Clamp((double)value, 2, 200));
	}

	public bool Bold
	{
		get => T?.Bold ?? false;
		set => Set("bold", () => T!.Bold = value);
	}

	public bool Italic
	{
		get => T?.Italic ?? false;
		set => Set("italic", () => T!.Italic = value);
	}

	public string TextColor
	{
		get => T?.Color ?? "#000000";
		set => Set("text colour", () => T!.Color = value);
	}

	public decimal LineSpacing
	{
		get => D(T?.LineSpacing ?? 1.15);
		set => Set("line spacing", () => T!.LineSpacing = System.Math.Clamp((double)value, 0.5, 4));
	}

	public bool Wrap
	{
		get => T?.Wrap ?? true;
		set => Set("wrap", () => T!.Wrap = value);
	}

	public string EmptyText
	{
		get => T?.EmptyText ?? "";
		// An empty box is stored as null. Whitespace is kept as entered, unlike the colour fields
		// that go through NullIfEmpty.
		set => Set("empty text", () => T!.EmptyText = string.IsNullOrEmpty(value) ? null : value);
	}

	public static System.Collections.Generic.IReadOnlyList<Choice<TextAlign>> AlignChoices { get; } =
	[
		new(TextAlign.Left, "Left"), new(TextAlign.Centre, "Centre"), new(TextAlign.Right, "Right"),
	];
	public Choice<TextAlign>? Align
	{
		// First needs every alignment the element can hold to appear in AlignChoices. A value
		// missing from the list would throw.
		get => T is null ? null : AlignChoices.First(c => c.Value == T.Align);
		// A null selection is ignored instead of being recorded as an edit.
		set { if (value is not null) Set("alignment", () => T!.Align = value.Value); }
	}

	public static System.Collections.Generic.IReadOnlyList<Choice<VerticalAlign>> VAlignChoices { get; } =
	[
		new(VerticalAlign.Top, "Top"), new(VerticalAlign.Middle, "Middle"), new(VerticalAlign.Bottom, "Bottom"),
	];
	public Choice<VerticalAlign>? VAlign
	{
		get => T is null ? null : VAlignChoices.First(c => c.Value == T.VerticalAlign);
		set { if (value is not null) Set("vertical alignment", () => T!.VerticalAlign = value.Value); }
	}

	public static System.Collections.Generic.IReadOnlyList<Choice<TextOverflow>> OverflowChoices { get; } =
	[
		// Shrink first: a binder or card must never carry a truncated name,
		// and shrinking does not change what is spelled.
		new(TextOverflow.ShrinkToFit, "Shrink to fit"),
		new(TextOverflow.Ellipsis, "Shorten with …"),
		new(TextOverflow.Clip, "Cut off"),
	];
	public Choice<TextOverflow>? Overflow
	{
		get => T is null ? null : OverflowChoices.First(c => c.Value == T.Overflow);
		set { if (value is not null) Set("overflow", () => T!.Overflow = value.Value); }
	}

	[RelayCommand]
	private void InsertField(FieldItem field)
	{
		if (T is null) return;
		// Adds a space only between existing text and the token. "Name" becomes "Name " + token,
		// "Hi " gets no extra space, and empty text becomes just the token.
		var sep = T.Text.Length > 0 && !T.Text.EndsWith(' ') ? " " : "";
		// Assigning through the Text property, not T.Text, makes the insertion one undoable edit
		// and refreshes the text box.
		Text = T.Text + sep + field.Token;
	}

	// ---- Image -------------------------------------------------------------

	public static System.Collections.Generic.IReadOnlyList<Choice<ImageSource>> SourceChoices { get; } =
	[
		new(ImageSource.FromRecord, "Record photo"),
		new(ImageSource.StaticImage, "Fixed image (logo)"),
		new(ImageSource.FromField, "File name from a field"),
	];
	public Choice<ImageSource>? Source
	{
		get => I is null ? null : SourceChoices.First(c => c.Value == I.Source);
		set
		{
			if (value is null) return;
			Set("image source", () => I!.Source = value.Value);
			// Raised after the mutation so the sections for static and field images, and the kind
			// label, reflect the new source.
			RaiseImageFlags();
		}
	}

	public static System.Collections.Generic.IReadOnlyList<Choice<ImageFit>> FitChoices { get; } =
	[
		new(ImageFit.CoverCrop, "Fill (crop)"),
		new(ImageFit.Contain, "Fit (show all)"),
		new(ImageFit.Stretch, "Stretch"),
	];
	public Choice<ImageFit>? Fit
	{
		get => I is null ? null : FitChoices.First(c => c.Value == I.Fit);
		// Only the fill mode uses the focus and zoom controls, so their visibility flag is raised
		// as well.
		set { if (value is not null) { Set("image fit", () => I!.Fit = value.Value); OnPropertyChanged(nameof(IsFillImage)); } }
	}

	public FieldItem? ImageField
	{
		get
		{
			var key = I?.FieldKey;
			// Matches the stored key case-insensitively. The result is null when no key is stored
			// or no field has that key.
			return key is null ? null : Fields.FirstOrDefault(f => string.Equals(f.Key, key, System.StringComparison.OrdinalIgnoreCase));
		}
		set { if (value is not null) Set("image field", () => I!.FieldKey = value.Key); }
	}

	/// <summary>
	/// Only the file name of the stored path is displayed.
	/// </summary>
	public string? ImageName => I?.ImagePath is { } p ? Path.GetFileName(p) : null;

	public decimal FocusX
	{
		// The focus point is stored as a 0 to 1 fraction and shown as a percent, so the default
		// 0.5 shows as 50.
		get => D((I?.FocusX ?? 0.5) * 100);
		set => Set("crop position", () => I!.FocusX = System.Math.Clamp((double)value / 100, 0, 1));
	}

	public decimal FocusY
	{
		get => D((I?.FocusY ?? 0.5) * 100);
		set => Set("crop position", () => I!.FocusY = System.Math.Clamp((double)value / 100, 0, 1));
	}

	public decimal ZoomPercent
	{
		get => D((I?.Zoom ?? 1) * 100);
		// Zoom is clamped to 100–500 percent, so an image can never be shown smaller than its
		// fitted size.
		set => Set("image zoom", () => I!.Zoom = System.Math.Clamp((double)value / 100, 1, 5));
	}

	public decimal ImageCornerRadius
	{
		get => D(I?.CornerRadiusMm ?? 0);
		set => Set("corner radius", () => I!.CornerRadiusMm = System.Math.Max(0, (double)value));
	}

	public string BorderColor
	{
		get => I?.BorderColor ?? "";
		// A blank box means "no border", which is distinct from black.
		set => Set("border colour", () => I!.BorderColor = NullIfEmpty(value));
	}

	public decimal BorderWidth
	{
		get => D(I?.BorderWidthMm ?? 0);
		set => Set("border width", () => I!.BorderWidthMm = System.Math.Max(0, (double)value));
	}

	public bool KeepAspect
	{
		get => I?.KeepAspect ?? false;
		set => Set("keep proportions", () => I!.KeepAspect = value);
	}

	[RelayCommand]
	private async System.Threading.Tasks.Task ChooseImageAsync()
	{
		var rel = await _host.PickAssetAsync("Choose an image");
		// A null result or a non-image element leaves the element untouched.
		if (rel is null || I is null) return;
		// Passes ImageName as the key and raised property, since the path itself is not a bound
		// property.
		Set("choose image", () => I!.ImagePath = rel, nameof(ImageName));
	}

	private void RaiseImageFlags()
	{
		OnPropertyChanged(nameof(IsStaticImage));
		OnPropertyChanged(nameof(IsFieldImage));
		OnPropertyChanged(nameof(KindLabel));
	}

	// ---- Code --------------------------------------------------------------

	public string CodeValue
	{
		get => C?.Value ?? "";
		set => Set("code value", () => C!.Value = value);
	}
	public bool ShowText
	{
		get => C?.ShowText ?? false;
		set => Set("human-readable text", () => C!.ShowText = value);
	}
	public decimal QuietZone
	{
		get => C?.QuietZoneModules ?? 0;
		// Clamped to 0–20, then truncated, so 3.7 is stored as 3 modules.
		set => Set("quiet zone", () => C!.QuietZoneModules = (int)System.Math.Clamp(value, 0, 20));
	}
	public string CodeForeground
	{
		get => C?.Foreground ?? "#000000";
		set => Set("code colour", () => C!.Foreground = value);
	}
	public string CodeBackground
	{
		get => C?.Background ?? "#FFFFFF";
		set => Set("code background", () => C!.Background = value);
	}

	public static System.Collections.Generic.IReadOnlyList<Choice<CodeSymbology>> SymbologyChoices { get; } =
	[
		new(CodeSymbology.Qr, "QR code"), new(CodeSymbology.Code128, "Code 128"), new(CodeSymbology.Code39, "Code 39"),
	];
	public Choice<CodeSymbology>? Symbology
	{
		get => C is null ? null : SymbologyChoices.First(c => c.Value == C.Symbology);
		set
		{
			if (value is null) return;
			Set("code type", () =>
			{
				// Switching away from QR raises the quiet zone to at least 10 modules, so 4
				// becomes 10. Switching to QR caps it at 4, so 10 becomes 4. A change between two
				// linear types leaves it unchanged.
				var wasQr = C!.Symbology == CodeSymbology.Qr;
				C.Symbology = value.Value;
				if (wasQr && value.Value != CodeSymbology.Qr)
					C.QuietZoneModules = System.Math.Max(C.QuietZoneModules, 10);
				if (!wasQr && value.Value == CodeSymbology.Qr)
					C.QuietZoneModules = System.Math.Min(C.QuietZoneModules, 4);
			});
			OnPropertyChanged(nameof(IsLinearCode));
			OnPropertyChanged(nameof(IsQr));
			// The quiet zone may have changed inside the mutation, so its editor is refreshed
			// along with the type flags.
			OnPropertyChanged(nameof(QuietZone));
			OnPropertyChanged(nameof(KindLabel));
		}
	}

	public static System.Collections.Generic.IReadOnlyList<Choice<QrErrorCorrection>> EccChoices { get; } =
	[
		new(QrErrorCorrection.Low, "Low (7%)"), new(QrErrorCorrection.Medium, "Medium (15%)"),
		new(QrErrorCorrection.Quartile, "Quartile (25%)"), new(QrErrorCorrection.High, "High (30%)"),
	];
	public Choice<QrErrorCorrection>? ErrorCorrection
	{
		get => C is null ? null : EccChoices.First(c => c.Value == C.ErrorCorrection);
		set { if (value is not null) Set("error correction", () => C!.ErrorCorrection = value.Value); }
	}

	[RelayCommand]
	private void InsertCodeField(FieldItem field)
	{
		if (C is null) return;
		// Tokens are joined with "|", so "A" plus a field gives "A|" followed by the token. An
		// empty value takes the token alone.
		CodeValue = C.Value.Length == 0 ? field.Token : C.Value + "|" + field.Token;
	}

	// ---- Shape -------------------------------------------------------------

	public bool HasFill
	{
		get => S?.Fill is not null;
		// A null fill means no fill, which is why HasFill is derived from it. Turning fill on
		// keeps an existing colour or falls back to a default, and turning it off stores null.
		set => Set(value ? "add fill" : "remove fill", () => S!.Fill = value ? (S.Fill ?? "#2459D6") : null);
	}
	public string FillColor
	{
		get => S?.Fill ?? "";
		set => Set("fill colour", () => S!.Fill = NullIfEmpty(value));
	}
	public bool HasStroke
	{
		get => S?.Stroke is not null;
		// This follows the same pattern as the fill: null means no outline, and enabling it keeps
		// the current colour or falls back to a default.
		set => Set(value ? "add outline" : "remove outline", () => S!.Stroke = value ? (S.Stroke ?? "#111111") : null);
	}
	public string StrokeColor
	{
		get => S?.Stroke ?? "";
		set => Set("outline colour", () => S!.Stroke = NullIfEmpty(value));
	}
	public decimal StrokeWidth
	{
		get => D(S?.StrokeWidthMm ?? 0);
		set => Set("outline width", () => S!.StrokeWidthMm = System.Math.Max(0, (double)value));
	}
	public decimal ShapeCornerRadius
	{
		get => D(S?.CornerRadiusMm ?? 0);
		set => Set("corner radius", () => S!.CornerRadiusMm = System.Math.Max(0, (double)value));
	}

	/// <summary>
	/// Returns null for null, empty or whitespace input, and the trimmed string otherwise.
	/// </summary>
	private static string? NullIfEmpty(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();
}
