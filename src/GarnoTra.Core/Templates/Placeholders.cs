using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace GarnoTra.Core.Templates;

/// <summary>Text after its tokens were filled in.</summary>
/// <param name="Text">The filled-in text.</param>
/// <param name="AllEmpty">The text had tokens and every one of them came out blank.</param>
public sealed record PlaceholderResult(string Text, bool AllEmpty);

/// <summary>The values a card's tokens are filled from. Keys ignore case.</summary>
public sealed class PlaceholderContext
{
    private const string IdKey = "ID";
    private const string NameKey = "Name";

    private readonly Dictionary<string, string?> _fields = new(StringComparer.OrdinalIgnoreCase);
    private readonly string? _externalId;
    private readonly string? _displayName;

    /// <param name="fields">The record's field values by key.</param>
    /// <param name="externalId">The record's ID, the value of <c>{{ID}}</c>.</param>
    /// <param name="displayName">The record's display name, the value of <c>{{Name}}</c>.</param>
    public PlaceholderContext(IReadOnlyDictionary<string, string?> fields, string? externalId = null, string? displayName = null)
    {
        foreach (var (key, value) in fields) _fields[key] = value;
        _externalId = externalId;
        _displayName = displayName;
    }

    /// <summary>Values that are not a record's (a test card's printer name and the like).</summary>
    public PlaceholderContext(IReadOnlyDictionary<string, string> fields)
    {
        foreach (var (key, value) in fields) _fields[key] = value;
    }

    /// <summary>No values: every token comes out blank.</summary>
    public static PlaceholderContext Empty { get; } = new(new Dictionary<string, string>());

    /// <summary>
    /// False when the key is unknown. A known key with no value gives "". "ID" and "Name" are the
    /// record's ID and display name when those were given.
    /// </summary>
    public bool TryGet(string key, [NotNullWhen(true)] out string? value)
    {
        key = key.Trim();
        if (_externalId is not null && string.Equals(key, IdKey, StringComparison.OrdinalIgnoreCase))
        {
            value = _externalId;
            return true;
        }
        if (_displayName is not null && string.Equals(key, NameKey, StringComparison.OrdinalIgnoreCase))
        {
            value = _displayName;
            return true;
        }
        if (_fields.TryGetValue(key, out var found))
        {
            value = found ?? "";
            return true;
        }
        value = null;
        return false;
    }
}

/// <summary><c>{{Key}}</c> tokens in element text, code values and file name patterns.</summary>
public static partial class Placeholders
{
    /// <summary>"{{", a key without braces or line breaks (spaces around it are ignored), "}}".</summary>
    [GeneratedRegex(@"\{\{\s*([^{}\r\n]*?)\s*\}\}")]
    private static partial Regex TokenPattern();

    public static string Token(string key) => "{{" + key + "}}";

    /// <summary>The keys the text refers to, in order of first use, each once (case ignored).</summary>
    public static IReadOnlyList<string> Keys(string? text)
    {
        if (string.IsNullOrEmpty(text)) return [];
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var keys = new List<string>();
        foreach (Match m in TokenPattern().Matches(text))
        {
            var key = m.Groups[1].Value;
            if (key.Length > 0 && seen.Add(key)) keys.Add(key);
        }
        return keys;
    }

    /// <summary>Fills every token from <paramref name="context"/>; unknown keys give "".</summary>
    public static PlaceholderResult Resolve(string text, PlaceholderContext context)
    {
        if (string.IsNullOrEmpty(text)) return new PlaceholderResult("", false);
        var any = false;
        var allEmpty = true;
        var result = TokenPattern().Replace(text, m =>
        {
            var key = m.Groups[1].Value;
            // "{{}}" names nothing and is left as typed.
            if (key.Length == 0) return m.Value;
            any = true;
            var value = context.TryGet(key, out var v) ? v : "";
            if (!string.IsNullOrWhiteSpace(value)) allEmpty = false;
            return value;
        });
        return new PlaceholderResult(result, any && allEmpty);
    }

    /// <summary>
    /// Makes field values safe to draw: line breaks become "\n", tabs spaces, other control and
    /// invisible formatting characters are dropped, and the text is composed (form C).
    /// </summary>
    public static string Sanitize(string text)
    {
        if (string.IsNullOrEmpty(text)) return "";
        var sb = new StringBuilder(text.Length);
        for (var i = 0; i < text.Length; i++)
        {
            var c = text[i];
            switch (c)
            {
                case '\r':
                    sb.Append('\n');
                    if (i + 1 < text.Length && text[i + 1] == '\n') i++;
                    continue;
                case '\n':
                    sb.Append('\n');
                    continue;
                case '\t':
                    sb.Append(' ');
                    continue;
                case '\u2028' or '\u2029':
                    sb.Append('\n');
                    continue;
            }
            if (char.IsControl(c)) continue;
            // Zero-width joiners stay: they shape emoji and some scripts. Bidi overrides and byte
            // order marks go.
            if (char.GetUnicodeCategory(c) == UnicodeCategory.Format && c is not '\u200C' and not '\u200D') continue;
            // A lone surrogate cannot be drawn or encoded.
            if (char.IsHighSurrogate(c))
            {
                if (i + 1 < text.Length && char.IsLowSurrogate(text[i + 1]))
                {
                    sb.Append(c).Append(text[i + 1]);
                    i++;
                }
                continue;
            }
            if (char.IsLowSurrogate(c)) continue;
            sb.Append(c);
        }
        return sb.ToString().Normalize(NormalizationForm.FormC);
    }

    /// <summary>How text reads in the designer with no record chosen: each token shows its key in brackets.</summary>
    public static string DesignPreview(string text)
    {
        if (string.IsNullOrEmpty(text)) return "";
        var shown = TokenPattern().Replace(text, m => m.Groups[1].Value.Length == 0 ? m.Value : "[" + m.Groups[1].Value + "]");
        return Sanitize(shown);
    }
}
