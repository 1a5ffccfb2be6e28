using System.Text.Json;

namespace GarnoTra.Core.Records;

/// <summary>A record's field values as stored: one JSON object of string (or null) values.</summary>
public static class RecordFields
{
    public static Dictionary<string, string?> Parse(string? json)
    {
        var fields = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);
        if (string.IsNullOrWhiteSpace(json)) return fields;
        var parsed = JsonSerializer.Deserialize<Dictionary<string, string?>>(json);
        if (parsed is not null)
            foreach (var (key, value) in parsed) fields[key] = value;
        return fields;
    }

    /// <summary>Keys in ordinal order, so the same values always give the same text.</summary>
    public static string Serialize(IEnumerable<KeyValuePair<string, string?>> pairs)
        => JsonSerializer.Serialize(new SortedDictionary<string, string?>(
            pairs.ToDictionary(p => p.Key, p => p.Value, StringComparer.OrdinalIgnoreCase), StringComparer.Ordinal));

    /// <summary>Same keys (ignoring case) with the same values; a missing key equals an empty one.</summary>
    public static bool ContentEquals(IReadOnlyDictionary<string, string?> a, IReadOnlyDictionary<string, string?> b)
    {
        var keys = new HashSet<string>(a.Keys, StringComparer.OrdinalIgnoreCase);
        keys.UnionWith(b.Keys);
        return keys.All(k => string.Equals(Get(a, k), Get(b, k), StringComparison.Ordinal));

        static string Get(IReadOnlyDictionary<string, string?> d, string key)
            => d.FirstOrDefault(p => string.Equals(p.Key, key, StringComparison.OrdinalIgnoreCase)).Value ?? "";
    }
}
