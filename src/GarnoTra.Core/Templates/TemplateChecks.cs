/*
 * Checks a template's front, and its back when it has one, and returns findings with a severity
 * before any record is printed. Check builds the set of known field keys once and shares it with
 * each CheckSide call. CheckSide takes each element in turn: hidden, non-finite or sizeless
 * elements get one finding and are skipped, and the rest are tested against the card's edges, for
 * opacity, and then by kind. Token keys in text and code values are compared with the known keys,
 * and the fixed part of a linear code's value is checked against what its symbology can hold.
 */
using GarnoTra.Core.Designer;

namespace GarnoTra.Core.Templates;

/// <summary>One finding of <see cref="TemplateChecks.Check"/>; <see cref="ElementName"/> is null for the side itself.</summary>
public sealed record TemplateIssue(CardFace Face, string? ElementName, string Message, CheckSeverity Severity);

/// <summary>Problems a template shows before any record is printed with it.</summary>
public static class TemplateChecks
{
    private const string Code39Chars = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ-. $/+%";

    /// <summary>Checks the front, and the back when the template has one.</summary>
    /// <param name="doc">The template.</param>
    /// <param name="fieldKeys">The project's field keys; "ID" and "Name" are always known.</param>
    public static IReadOnlyList<TemplateIssue> Check(TemplateDocument doc, IEnumerable<string> fieldKeys)
    {
        // The set ignores case, like PlaceholderContext, so {{id}} or {{NAME}} count as known even
        // when the project has no such field.
        var known = new HashSet<string>(fieldKeys, StringComparer.OrdinalIgnoreCase) { "ID", "Name" };
        var issues = new List<TemplateIssue>();
        CheckSide(doc, CardFace.Front, known, issues);
        if (doc.HasBack) CheckSide(doc, CardFace.Back, known, issues);
        return issues;
    }

    private static void CheckSide(TemplateDocument doc, CardFace face, HashSet<string> known, List<TemplateIssue> issues)
    {
        var side = doc.Side(face);
        // A side is reported as empty only when it has no elements and no background image path; a
        // background alone is enough to keep it quiet.
        if (side.Elements.Count == 0 && string.IsNullOrWhiteSpace(side.Background.ImagePath))
            issues.Add(new(face, null, "This side is empty.", CheckSeverity.Info));

        var card = new RectMm(0, 0, doc.WidthMm, doc.HeightMm);
        foreach (var e in side.Elements)
        {
            var name = string.IsNullOrWhiteSpace(e.Name) ? e.KindLabel : e.Name;
            void Add(string message, CheckSeverity severity) => issues.Add(new(face, name, message, severity));

            // Each of the first three checks ends with continue: once an element will not show, or
            // has geometry that cannot be used, it gets a single finding and none of the later
            // checks.
            if (!e.Visible)
            {
                Add("Is hidden and will not print.", CheckSeverity.Info);
                continue;
            }
            if (!double.IsFinite(e.X) || !double.IsFinite(e.Y) || !double.IsFinite(e.Width) || !double.IsFinite(e.Height) || !double.IsFinite(e.Rotation))
            {
                Add("Has an invalid position or size.", CheckSeverity.Error);
                continue;
            }
            var isLine = e is ShapeElement { Shape: ShapeKind.Line };
            // A line needs only a width, because zero height is a normal line; every other element
            // needs both. For example, width 40 and height 0 passes for a line, but gives an error
            // for a rectangle.
            if (e.Width <= 0 || (!isLine && e.Height <= 0))
            {
                Add("Has no size and will not show.", CheckSeverity.Error);
                continue;
            }

            // The bounds come from RectMm.RotatedBounds, so rotation is taken into account. The
            // 0.01 mm allowance keeps an element that sits on the card edge, give or take
            // rounding, from being reported as cut off.
            var bounds = RectMm.RotatedBounds(e);
            if (!bounds.IntersectsWith(card))
                Add("Lies outside the card and will not print.", CheckSeverity.Warning);
            else if (bounds.X < -0.01 || bounds.Y < -0.01 || bounds.Right > doc.WidthMm + 0.01 || bounds.Bottom > doc.HeightMm + 0.01)
                Add("Reaches past the card edge and will be cut off there.", CheckSeverity.Info);

            if (e.Opacity <= 0)
                Add("Is fully transparent and will not show.", CheckSeverity.Info);

            switch (e)
            {
                case TextElement t:
                    if (string.IsNullOrWhiteSpace(t.Text))
                        Add("Has no text.", CheckSeverity.Warning);
                    UnknownFields(t.Text, known, Add);
                    break;

                case CodeElement c:
                    if (string.IsNullOrWhiteSpace(c.Value))
                    {
                        Add("Has no value to encode.", CheckSeverity.Error);
                        break;
                    }
                    UnknownFields(c.Value, known, Add);
                    if (CodeValueProblem(c) is { } problem)
                        Add(problem, CheckSeverity.Error);
                    break;

                case ImageElement i:
                    // Which setting is required depends on the source; a record photo needs
                    // neither. The field key is trimmed before the lookup, so a key typed with
                    // spaces around it still matches.
                    if (i.Source == ImageSource.Static && string.IsNullOrWhiteSpace(i.ImagePath))
                        Add("Has no image chosen.", CheckSeverity.Warning);
                    else if (i.Source == ImageSource.Field && string.IsNullOrWhiteSpace(i.FieldKey))
                        Add("Has no field chosen for the image file.", CheckSeverity.Warning);
                    else if (i.Source == ImageSource.Field && !known.Contains(i.FieldKey!.Trim()))
                        Add($"Uses {Placeholders.Token(i.FieldKey!.Trim())}, which is not a field of this project.", CheckSeverity.Warning);
                    break;

                case ShapeElement s:
                    // An outline counts only when it has a colour and a positive width; a line
                    // counts with a stroke colour alone.
                    var stroke = s.Stroke is not null && (s.StrokeWidthMm > 0 || isLine);
                    if (s.Fill is null && !stroke)
                        Add("Has no fill or outline and will not show.", CheckSeverity.Info);
                    break;
            }
        }
    }

    private static void UnknownFields(string text, HashSet<string> known, Action<string, CheckSeverity> add)
    {
        // Keys returns each key once, ignoring case, so an unknown key gets one finding per
        // element however often it is used.
        foreach (var key in Placeholders.Keys(text).Where(k => !known.Contains(k)))
            add($"Uses {Placeholders.Token(key)}, which is not a field of this project.", CheckSeverity.Warning);
    }

    /// <summary>Characters a linear code cannot carry, judged on the fixed part of the value.</summary>
    private static string? CodeValueProblem(CodeElement c)
    {
        // Token values are only known per record; the renderer reports those per card.
        var fixedPart = Placeholders.Resolve(c.Value, PlaceholderContext.Empty).Text;
        // Tokens resolve to "" here, so "ab{{ID}}" as Code 39 is judged as "ab" and refused,
        // because the allowed set has no lowercase letters. Code 128 accepts characters up to 127.
        // A QR code gets no finding here.
        return c.Symbology switch
        {
            CodeSymbology.Code39 when fixedPart.Any(ch => !Code39Chars.Contains(ch)) =>
                "Code 39 can only hold capital letters, digits, space and - . $ / + %.",
            CodeSymbology.Code128 when fixedPart.Any(ch => ch > 127) =>
                "Code 128 can only hold plain ASCII characters.",
            _ => null,
        };
    }
}
