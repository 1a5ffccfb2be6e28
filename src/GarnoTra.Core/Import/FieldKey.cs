using System.Text;

namespace GarnoTra.Core.Import;

/// <summary>Turns a spreadsheet header into a field key.</summary>
public static class FieldKey
{
    public const int MaxLength = 64;

    /// <summary>A letter first, then key characters or underscores, at most <see cref="MaxLength"/> long.</summary>
    public static bool IsValid(string? key) => !string.IsNullOrEmpty(key) && key.Length <= MaxLength && char.IsLetter(key[0]) && key.All(c => IsKeyChar(c) || c == '_');

    /// <summary>A character a field key may carry in any script: a letter or digit of any alphabet, or a
    /// combining mark (non-spacing or spacing) that joins a spelling together. Everything else is a separator.</summary>
    public static bool IsKeyChar(char c) => char.IsLetterOrDigit(c) || char.GetUnicodeCategory(c) is System.Globalization.UnicodeCategory.NonSpacingMark or System.Globalization.UnicodeCategory.SpacingCombiningMark;

    /// <summary>
    /// "Emp No." becomes "EmpNo". The operator sees the original header everywhere; the key is only the internal name.
    /// Columns that cannot yield a key get a neutral "Column n" name rather than an unusable one.
    /// </summary>
    public static string FromHeader(string? header, int columnIndex)
    {
        string raw = (header ?? string.Empty).Trim();
        StringBuilder sb = new();
        bool boundary = true;
        // Composing to form C first makes a decomposed accent one character, so the same header
        // typed either way yields the same key.
        foreach (char c in raw.Normalize(NormalizationForm.FormC))
        {
            if (IsKeyChar(c))
            {
                // Every word after a separator is capitalised, and the rest is left as typed: "emp
                // no." gives "EmpNo".
                sb.Append(boundary ? char.ToUpper(c, System.Globalization.CultureInfo.InvariantCulture) : c);
                boundary = false;
            }
            else
            {
                boundary = true;
            }
        }
        string key = sb.ToString();
        if (key.Length == 0)
        {
            return $"Column{columnIndex + 1}";
        }
        if (!char.IsLetter(key[0]))
        {
            // Keys must start with a letter, so "2nd Phone" becomes "F2ndPhone".
            key = "F" + key;
        }
        return key.Length > MaxLength ? key[..MaxLength] : key;
    }

    /// <summary>Two columns can collapse to the same key ("Emp No" and "EmpNo"); later ones get a numeric suffix.</summary>
    public static IReadOnlyList<string> MakeUnique(IEnumerable<string> keys)
    {
        // Collisions are tested without regard to case, so "EmpNo" and "empno" still get distinct
        // keys.
        HashSet<string> used = new(StringComparer.OrdinalIgnoreCase);
        List<string> result = [];
        foreach (string key in keys)
        {
            string candidate = key;
            int n = 2;
            while (!used.Add(candidate))
            {
                string suffix = "_" + n;
                // The base is shortened so that the suffixed key still fits in MaxLength. A
                // truncated candidate can clash again, in which case the loop simply tries the
                // next n.
                candidate = (key.Length + suffix.Length > MaxLength ? key[..(MaxLength - suffix.Length)] : key) + suffix;
                n++;
            }
            result.Add(candidate);
        }
        return result;
    }
}
