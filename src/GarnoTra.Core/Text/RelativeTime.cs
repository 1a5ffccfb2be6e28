/*
 * Turns the time since a past UTC moment into short text, using the first range it falls in and
 * dropping fractions: 90 minutes gives "1 h ago", and a future time gives "just now".
 */
namespace GarnoTra.Core.Text;

/// <summary>Short "5 min ago" style text for a past UTC time.</summary>
public static class RelativeTime
{
    public static string Format(DateTime utc, DateTime nowUtc)
    {
        var span = nowUtc - utc;
        if (span < TimeSpan.FromMinutes(1)) return "just now";
        if (span < TimeSpan.FromHours(1)) return $"{(int)span.TotalMinutes} min ago";
        if (span < TimeSpan.FromDays(1)) return $"{(int)span.TotalHours} h ago";
        if (span < TimeSpan.FromDays(2)) return "yesterday";
        if (span < TimeSpan.FromDays(30)) return $"{(int)span.TotalDays} days ago";
        // After 30 days a date is shown instead, in local time, with invariant month names.
        return utc.ToLocalTime().ToString("d MMM yyyy", System.Globalization.CultureInfo.InvariantCulture);
    }
}
