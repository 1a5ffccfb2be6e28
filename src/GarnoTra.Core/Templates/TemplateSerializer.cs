using System.Text.Json;
using System.Text.Json.Serialization;

namespace GarnoTra.Core.Templates;

/// <summary>The stored JSON of a template could not be read.</summary>
public sealed class TemplateFormatException(string message) : Exception(message);

/// <summary>
/// Template documents to and from JSON. The output is deterministic (same document, same string):
/// the designer compares serialized snapshots for its dirty flag and undo steps. Enums are written
/// as numbers, elements carry a "$type" discriminator (text, image, code, shape).
/// </summary>
public static class TemplateSerializer
{
    internal static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        WriteIndented = false,
        // A NaN that slipped in through arithmetic must not make every later snapshot throw.
        NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals,
        AllowOutOfOrderMetadataProperties = true,
        ReadCommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true,
    };

    public static string Serialize(TemplateDocument doc)
    {
        ArgumentNullException.ThrowIfNull(doc);
        return JsonSerializer.Serialize(doc, Options);
    }

    /// <exception cref="TemplateFormatException">The text is not a template document.</exception>
    public static TemplateDocument Deserialize(string json)
    {
        if (string.IsNullOrWhiteSpace(json))
            throw new TemplateFormatException("The template is empty.");
        TemplateDocument? doc;
        try
        {
            doc = JsonSerializer.Deserialize<TemplateDocument>(json, Options);
        }
        catch (Exception ex) when (ex is JsonException or NotSupportedException or InvalidOperationException or ArgumentException)
        {
            throw new TemplateFormatException("The template could not be read: " + ex.Message);
        }
        if (doc is null)
            throw new TemplateFormatException("The template is empty.");
        if (!(doc.WidthMm > 0 && doc.HeightMm > 0) || double.IsInfinity(doc.WidthMm) || double.IsInfinity(doc.HeightMm))
            throw new TemplateFormatException("The template has no valid card size.");
        doc.Normalize();
        return doc;
    }

    /// <summary>Elements as JSON (the designer's clipboard format).</summary>
    internal static string SerializeElements(IEnumerable<CardElement> elements) =>
        JsonSerializer.Serialize(new ElementClip { Format = ElementClip.FormatName, Elements = elements.ToList() }, Options);

    /// <summary>Null when the text is not an element clip.</summary>
    internal static List<CardElement>? DeserializeElements(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        try
        {
            var clip = JsonSerializer.Deserialize<ElementClip>(json, Options);
            if (clip?.Format != ElementClip.FormatName || clip.Elements is null) return null;
            var elements = clip.Elements.Where(e => e is not null).ToList();
            foreach (var e in elements) e.Normalize();
            return elements;
        }
        catch (Exception ex) when (ex is JsonException or NotSupportedException or InvalidOperationException or ArgumentException)
        {
            return null;
        }
    }

    /// <summary>A deep copy with the same id.</summary>
    internal static CardElement Clone(CardElement element) =>
        JsonSerializer.Deserialize<CardElement>(JsonSerializer.Serialize(element, Options), Options)!;

    private sealed class ElementClip
    {
        public const string FormatName = "GarnoTra.Elements";

        public string? Format { get; set; }
        public List<CardElement>? Elements { get; set; }
    }
}
