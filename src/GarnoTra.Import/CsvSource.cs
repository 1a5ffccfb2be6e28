using System.Text;
using GarnoTra.Core.Import;

namespace GarnoTra.Import;

/// <summary>
/// RFC 4180-ish CSV reader with automatic encoding and delimiter detection. CSV has no worksheets, so
/// the single "sheet" is the file name (without extension). Handles quoted fields with embedded
/// delimiters, quotes and newlines, CRLF/LF line endings, and a trailing newline.
/// </summary>
public sealed class CsvSource : ITabularSource
{
    // Delimiters to sniff, strongest bias first (a table more often uses "," than ";" or tab).
    private static readonly char[] CandidateDelimiters = { ',', ';', '\t', '|' };

    private readonly string _path;
    private int? _rowCount;

    public CsvSource(string path)
    {
        _path = path;
        // Encoding must be known before the delimiter is sniffed, because DetectDelimiter decodes
        // the sample lines with it.
        Encoding = DetectEncoding(path);
        Delimiter = DetectDelimiter(path, Encoding);
    }

    public string FileName => Path.GetFileName(_path);

    public Encoding Encoding { get; }

    public char Delimiter { get; }

    private string SheetName => Path.GetFileNameWithoutExtension(_path);

    public IReadOnlyList<SheetInfo> Sheets
    {
        get
        {
            // Counting rows reads the whole file once; the result is cached so later Sheets calls
            // don't rescan it. A file that changes afterwards keeps the old count.
            _rowCount ??= ReadRows(SheetName).Count();
            // The column count is always 0 here because CSV rows can differ in width; callers must
            // not size grids from it.
            return [new SheetInfo(SheetName, _rowCount.Value, 0)];
        }
    }

    /// <summary>
    /// The sheetName argument is ignored: a CSV has one sheet, so every name yields the same rows.
    /// </summary>
    public IEnumerable<IReadOnlyList<string>> ReadRows(string sheetName)
    {
        // The reader is opened lazily on first enumeration and closed when enumeration ends, so
        // each enumeration rereads the file from the start.
        using var reader = new StreamReader(_path, Encoding, detectEncodingFromByteOrderMarks: true, bufferSize: 65536);
        foreach (var row in Parse(reader, Delimiter))
        {
            yield return row;
        }
    }

    /// <summary>Character-level RFC 4180 parser. Deliberately forgiving: stray quotes that aren't a
    /// quoted-field boundary are kept literally rather than aborting the whole file.</summary>
    internal static IEnumerable<IReadOnlyList<string>> Parse(TextReader reader, char delimiter)
    {
        var row = new List<string>();
        var field = new StringBuilder();
        var inQuotes = false;
        var rowHasData = false;

        int read;
        while ((read = reader.Read()) != -1)
        {
            var c = (char)read;

            if (inQuotes)
            {
                if (c == '"')
                {
                    // Inside quotes, a doubled quote is a literal quote; e.g. "a""b" yields a"b.
                    if (reader.Peek() == '"')
                    {
                        reader.Read();
                        field.Append('"'); // escaped quote
                    }
                    else
                    {
                        inQuotes = false; // closing quote
                    }
                }
                else
                {
                    field.Append(c);
                }

                continue;
            }

            // A quote opens a quoted field only as the field's first character; in ab"c the quote
            // is kept literally.
            if (c == '"' && field.Length == 0)
            {
                inQuotes = true;
                rowHasData = true;
            }
            else if (c == delimiter)
            {
                row.Add(field.ToString());
                field.Clear();
                rowHasData = true;
            }
            else if (c == '\r' || c == '\n')
            {
                // CRLF counts as one line break, so a Windows file doesn't produce an empty row
                // after every line.
                if (c == '\r' && reader.Peek() == '\n')
                {
                    reader.Read();
                }

                // An empty line still yields a row with one empty field rather than being skipped.
                row.Add(field.ToString());
                field.Clear();
                yield return row;
                // A fresh list is needed because the yielded row is handed to the caller and must
                // not be cleared under it.
                row = [];
                rowHasData = false;
            }
            else
            {
                field.Append(c);
                rowHasData = true;
            }
        }

        // Flush the final row when the file has no trailing newline.
        if (rowHasData || field.Length > 0 || row.Count > 0)
        {
            row.Add(field.ToString());
            yield return row;
        }
    }

    /// <summary>BOM first (certain), then strict UTF-8 (which almost every modern tool exports and is
    /// very recognizable once it decodes cleanly), then the Windows-1252 fallback for some Excel locales.</summary>
    internal static Encoding DetectEncoding(string path)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        // At most 1 MiB is probed, so a file that first turns non-UTF-8 after that point is still
        // reported as UTF-8.
        var probe = new byte[(int)Math.Min(stream.Length, 1 << 20)];
        var length = stream.ReadAtLeast(probe.AsSpan(), probe.Length, throwOnEndOfStream: false);
        var data = probe.AsSpan(0, length);

        if (data.StartsWith(new byte[] { 0xEF, 0xBB, 0xBF }))
        {
            // The returned encoding already matches the BOM, and the reader's own BOM detection
            // skips the BOM bytes.
            return new UTF8Encoding(encoderShouldEmitUTF8Identifier: true);
        }

        if (data.StartsWith(new byte[] { 0xFF, 0xFE }))
        {
            return Encoding.Unicode; // UTF-16 LE
        }

        if (data.StartsWith(new byte[] { 0xFE, 0xFF }))
        {
            return Encoding.BigEndianUnicode; // UTF-16 BE
        }

        try
        {
            var strictUtf8 = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);
            // Our read is capped at 1 MiB, so a multi-byte character can straddle the cut. If the tail looks
            // like a lead byte or partial sequence — didn't finish cleanly — just drop it before deciding.
            var toCheck = (length == probe.Length) ? TrimIncompleteUtf8(data) : data;
            // GetCharCount throws DecoderFallbackException on the first invalid byte, which is the
            // only signal used here.
            _ = strictUtf8.GetCharCount(toCheck);
            return new UTF8Encoding(encoderShouldEmitUTF8Identifier: false);
        }
        catch (DecoderFallbackException)
        {
            // Not valid UTF-8 → most likely a legacy single-byte encoding (e.g. Windows-1252 "smart quotes"
            // from Excel) or Latin-1.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            // Registering the code-pages provider is needed on .NET, whose built-in encodings
            // don't include 1252.
            return Encoding.GetEncoding(1252);
        }
    }

    /// <summary>Drops a trailing multi-byte UTF-8 sequence (lead byte plus any continuation bytes) that may
    /// have been cut off by our read cap.</summary>
    private static ReadOnlySpan<byte> TrimIncompleteUtf8(ReadOnlySpan<byte> s)
    {
        // Back up over a run of continuation bytes (0b10xxxxxx) to reach the lead byte, at most 3 steps.
        var i = s.Length - 1;
        // UTF-8 sequences have at most 3 continuation bytes, so more than 3 steps back can't reach
        // the lead of a valid character.
        for (var back = 0; i >= 0 && back < 3 && (s[i] & 0xC0) == 0x80; i--, back++)
        {
            // just walking back over continuation bytes
        }

        // A byte below 0xC0 there is ASCII or a stray continuation byte; either way nothing is
        // trimmed and the strict decode decides.
        if (i < 0 || s[i] < 0xC0)
        {
            return s; // not a lead byte, nothing to trim (e.g. ends with plain ASCII)
        }
        return s[..i]; // drop the sequence from its lead byte on
    }

    /// <summary>
    /// Picks the most likely column delimiter. A real CSV has the same number of delimiters on every
    /// row, so we prefer the candidate that's both present and *consistent* across the first ten
    /// lines (the delimiter count on the first line breaks ties).
    /// </summary>
    internal static char DetectDelimiter(string path, Encoding encoding)
    {
        using var reader = new StreamReader(path, encoding, detectEncodingFromByteOrderMarks: true);
        var sampleLines = new List<string>();
        // Only the first ten non-empty lines are sampled; ReadLine ignores quotes, so a quoted
        // newline splits a sample line.
        for (var i = 0; i < 10; i++)
        {
            var line = reader.ReadLine();
            if (line is null)
            {
                break;
            }
            if (line.Length > 0)
            {
                sampleLines.Add(line);
            }
        }

        // An empty or all-blank file falls back to a comma.
        if (sampleLines.Count == 0)
        {
            return ',';
        }

        var best = ',';
        var bestScore = -1.0;
        foreach (var candidate in CandidateDelimiters)
        {
            var counts = sampleLines.Select(l => CountOutsideQuotes(l, candidate)).ToList();
            // A candidate absent from the first line is ruled out, because the header row should
            // contain every separator.
            if (counts[0] == 0)
            {
                continue;
            }

            // Prefer a count that shows up on as many sampled lines as possible.
            var consistent = counts.Count(c => c == counts[0]);
            // Consistency dominates: e.g. a comma matching on 10 lines with count 3 scores 10003,
            // beating a semicolon on 2 lines with count 8 (2008). On equal scores the earlier
            // candidate in the list wins.
            var score = consistent * 1000 + counts[0];
            if (score > bestScore)
            {
                bestScore = score;
                best = candidate;
            }
        }

        return best;
    }

    private static int CountOutsideQuotes(string line, char d)
    {
        var count = 0;
        var inQuotes = false;
        foreach (var c in line)
        {
            if (c == '"')
            {
                // Each quote toggles the state, so a doubled "" toggles twice and leaves it
                // unchanged.
                inQuotes = !inQuotes;
            }
            else if (c == d && !inQuotes)
            {
                count++;
            }
        }

        return count;
    }

    public void Dispose()
    {
        // Streams are opened per ReadRows() call, so there's nothing to release here.
    }
}
