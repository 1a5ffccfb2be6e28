/*
 * Turns raw imported cell text into normalized strings: dates become yyyy-MM-dd, numbers become
 * invariant-culture decimals, and free text is collapsed to single-spaced printable characters.
 * Each Try method returns false and an empty output rather than throwing. Dates are matched
 * against the ISO formats first, then the day-first or month-first set the caller picks, then the
 * named-month forms. The format arrays are shared read-only and the class holds no other state.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace GarnoTra.Core.Import;

public static class ValueParsers
{
    private static readonly string[] IsoFormats =
        ["yyyy-MM-dd", "yyyy/MM/dd", "yyyy.MM.dd", "yyyyMMdd"];

    private static readonly string[] DayFirstFormats =
        ["d/M/yyyy", "d-M-yyyy", "d.M.yyyy", "d/M/yy", "d-M-yy", "d.M.yy"];

    private static readonly string[] MonthFirstFormats =
        ["M/d/yyyy", "M-d-yyyy", "M.d.yyyy", "M/d/yy", "M-d-yy", "M.d.yy"];

    private static readonly string[] NamedMonthFormats =
    [
        "d MMM yyyy", "d MMMM yyyy", "d-MMM-yyyy", "d-MMM-yy",
        "MMM d, yyyy", "MMMM d, yyyy", "d MMM, yyyy"
    ];

    public static bool TryParseDate(string? input, DateOrder order, out string iso)
    {
        iso = string.Empty;
        var value = input?.Trim();
        if (string.IsNullOrEmpty(value)) return false;

        // Strip a time portion: Excel stores dates as ISO strings when typed that
        // way ("1987-01-08 00:00:00"); keep only the date part.
        var space = value.IndexOfAny(new[] { ' ', 'T' });
        // Index 10 is just past a "yyyy-MM-dd" prefix, so "1987-01-08 00:00:00" and
        // "1987-01-08T10:00" both keep only their date. Named-month input such as "8 Jan 1987"
        // keeps its spaces, because the space falls elsewhere.
        if (space == 10 && char.IsDigit(value[0]))
        {
            value = value[..space];
        }

        var culture = CultureInfo.InvariantCulture;
        // For "03/04/2020", DayFirst gives "2020-04-03" and MonthFirst gives "2020-03-04".
        var ambiguous = order == DateOrder.DayFirst ? DayFirstFormats : MonthFirstFormats;

        DateTime date;
        // ISO is tried first, so "2020/03/04" is always read as year, month, day, whatever order
        // is passed.
        if (DateTime.TryParseExact(value, IsoFormats, culture, DateTimeStyles.AllowWhiteSpaces, out date) ||
            DateTime.TryParseExact(value, ambiguous, culture, DateTimeStyles.AllowWhiteSpaces, out date) ||
            DateTime.TryParseExact(value, NamedMonthFormats, culture, DateTimeStyles.AllowWhiteSpaces, out date))
        {
            // A date that parses but falls outside 1900 to 2200 is rejected, leaving iso empty.
            if (date.Year < 1900 || date.Year > 2200) return false;
            iso = date.ToString("yyyy-MM-dd", culture);
            return true;
        }

        return false;
    }

    public static bool TryParseNumber(string? input, out string normalized)
    {
        normalized = string.Empty;
        var value = input?.Trim();
        if (string.IsNullOrEmpty(value)) return false;

        // A comma only groups thousands, so a comma decimal such as "1,5" or "2,50" fails
        // instead of parsing as 15 or 250.
        if (value.Contains(',') && !Regex.IsMatch(value, @"^[+-]?\d{1,3}(,\d{3})+(\.\d*)?$")) return false;

        // NumberStyles.Number allows signs, a decimal point and thousands separators but no
        // exponent, so "1e5" fails.
        if (decimal.TryParse(value, NumberStyles.Number, CultureInfo.InvariantCulture, out var number))
        {
            // Invariant culture only: "1,234.50" gives "1234.50".
            normalized = number.ToString(CultureInfo.InvariantCulture);
            return true;
        }

        return false;
    }

    /// <summary>
    /// Clean line breaks, zero-width / BOM invisibles, repeated whitespace and
    /// trailing spaces, keeping internal single spaces and normal accents.
    /// </summary>
    public static string CleanText(string? input)
    {
        if (string.IsNullOrEmpty(input)) return string.Empty;

        var builder = new StringBuilder(input.Length);
        var pendingSpace = false;

        foreach (var ch in input)
        {
            // Runs of control and whitespace characters become one space, and leading ones are
            // dropped while the builder is still empty. For example, "  a\r\n\tb" gives "a b".
            if (char.IsControl(ch) || char.IsWhiteSpace(ch))
            {
                if (!pendingSpace && builder.Length > 0)
                {
                    builder.Append(' ');
                }
                pendingSpace = true;
                continue;
            }

            if (ch is '\u200B' or '\u200C' or '\u200D' or '\uFEFF')
            {
                continue;
            }

            builder.Append(ch);
            pendingSpace = false;
        }

        // This removes the single trailing space left when the input ends in whitespace.
        return builder.ToString().TrimEnd();
    }
}
