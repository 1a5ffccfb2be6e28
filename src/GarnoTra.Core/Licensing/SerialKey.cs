using System.Security.Cryptography;
using System.Text;

namespace GarnoTra.Core.Licensing;

/// <summary>
/// A serial decoded from the key alone &#8212; no table is needed to recognise an issued number.
/// </summary>
/// <param name="Expires">null = perpetual.</param>
public sealed record SerialInfo(
    int Product,
    SerialEdition Edition,
    DateOnly? Expires,
    int Number)
{
    /// <summary>The label printed on the card, independent of the key.</summary>
    public string Id => $"SN-{Number:D6}";
}

/// <summary>
/// A self-validating serial, typed by hand.
///
///     [8 payload symbols][8 check symbols]              16 symbols, 80 bits
///
///     payload == product(4) . edition(4) . expiry(14 = days since 2025-01-01) . number(18)
///
/// The check is a truncated hash of (secret : payload). Before the payload is rendered it is XORed with a keyed
/// mask derived from the check, and the same mask is removed again when the key is read back, so the visible form
/// carries no counting sequence.
///
/// Symbols use a 32&#8209;character alphabet without 0, 1, I and O.
/// </summary>
public static class SerialKey
{
    /// <summary>
    /// Thirty-two symbols give exactly five bits each, so eight symbols hold one 40-bit half of the
    /// key.
    /// </summary>
    public const string Alphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
    public const int Length = 16;
    public const int ProductId = 1;
    public const int MaxNumber = 262143;      // 18 bits
    public const int MaxExpiryDays = 16383;   // 14 bits

    /// <summary>
    /// Day numbers are relative to this, not to .NET&#8217;s own epoch, so the expiry fits in 14 bits for over forty years.
    /// A serial cannot carry a date before this.
    /// </summary>
    public static readonly DateOnly Epoch = new(2025, 1, 1);

    /// <summary>
    /// Reduce whatever the person typed to the serial&#8217;s plain form: whitespace and hyphens removed, upper case.
    /// </summary>
    public static string Normalize(string text) =>
        new string([.. (text ?? "").Where(c => !char.IsWhiteSpace(c) && c != '-')]).ToUpperInvariant();

    /// <summary>Whether the text has the length and alphabet of a serial; that is how the dialog knows whether to arm the button.</summary>
    public static bool LooksLikeSerial(string text)
    {
        string clean = Normalize(text);
        return clean.Length == Length && clean.All(Alphabet.Contains);
    }

    /// <summary>16 characters in four groups of four &#8212; the form printed and spoken aloud.</summary>
    public static string Format(string normalized) => string.Join('-', Enumerable.Range(0, 4).Select(i => normalized.Substring(i * 4, 4)));

    /// <summary>
    /// Issue a serial.
    /// <paramref name="expires"/> null makes it perpetual. An out&#8209;of&#8209;range number, product, edition or
    /// expiry is refused.
    /// </summary>
    public static string Generate(string secret, SerialEdition edition, DateOnly? expires, int number, int product = ProductId)
    {
        RequireSecret(secret);
        // The unsigned cast also rejects negatives, because a negative number becomes a large
        // uint.
        if ((uint)number > MaxNumber)
        {
            throw new ArgumentOutOfRangeException(nameof(number), $"Serial numbers run from 0 to {MaxNumber}.");
        }
        if ((uint)product > 15)
        {
            throw new ArgumentOutOfRangeException(nameof(product));
        }
        if ((uint)edition > 15)
        {
            throw new ArgumentOutOfRangeException(nameof(edition));
        }

        int days = 0;
        if (expires is { } date)
        {
            days = date.DayNumber - Epoch.DayNumber;
            // Zero days is kept for "perpetual", so an expiry on the epoch itself is refused;
            // 16383 days from 2025-01-01 falls late in 2069.
            if (days is < 1 or > MaxExpiryDays)
            {
                throw new ArgumentOutOfRangeException(nameof(expires), "Expiry must be after 2025-01-01 and before 2069.");
            }
        }

        // Layout of the 40 bits: 4 + 4 + 14 + 18. For example, product 1, edition 0, 0 days and
        // number 5 give 0x1000000005.
        ulong payload = ((ulong)product << 36) | ((ulong)edition << 32) | ((ulong)days << 18) | (uint)number;
        // Ten hex digits are 40 bits, the same width as the 10-digit hash prefix, so the XOR with
        // the mask stays within 40 bits.
        string p = payload.ToString("x10");
        string check = Hash(secret + ":" + p);
        // The mask depends only on the secret and the check, so Check can rebuild it from the
        // visible check half before it knows the payload.
        string mask = Hash(secret + ":mask:" + check);
        return Format(ToSymbols(Convert.ToUInt64(p, 16) ^ Convert.ToUInt64(mask, 16)) + ToSymbols(Convert.ToUInt64(check, 16)));
    }

    /// <summary>
    /// Decode and validate a serial. Nothing is kept &#8212; the key itself is the record.
    ///
    /// The payload is unmasked with the mask derived from the check, then the check is compared with the hash of
    /// the payload. <paramref name="info"/> is filled whenever the check passes.
    /// </summary>
    public static SerialState Check(string secret, string text, out SerialInfo? info)
    {
        info = null;
        RequireSecret(secret);
        if (!LooksLikeSerial(text))
        {
            return SerialState.Malformed;
        }

        string clean = Normalize(text);
        // Formatting as ten hex digits puts the value in the same form that Generate hashed;
        // without the padding, the hash input would differ for small values.
        string scrambled = FromSymbols(clean[..8]).ToString("x10");
        string check = FromSymbols(clean[8..]).ToString("x10");
        string mask = Hash(secret + ":mask:" + check);
        string p = (Convert.ToUInt64(scrambled, 16) ^ Convert.ToUInt64(mask, 16)).ToString("x10");
        // Both sides are lowercase hex of equal length, so a byte-for-byte fixed-time compare is
        // valid.
        if (!CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(Hash(secret + ":" + p)), Encoding.ASCII.GetBytes(check)))
        {
            return SerialState.Invalid;
        }

        ulong value = Convert.ToUInt64(p, 16);
        int product = (int)(value >> 36) & 15;
        SerialEdition edition = (SerialEdition)((int)(value >> 32) & 15);
        // The masks reuse the maximum constants, which are all-ones bit patterns for their field
        // widths.
        int days = (int)(value >> 18) & MaxExpiryDays;
        int number = (int)(value & MaxNumber);
        info = new SerialInfo(product, edition, days == 0 ? null : Epoch.AddDays(days), number);
        // Info is still filled for another product's serial, so the caller can report what the
        // serial was issued for.
        return product == ProductId ? SerialState.Valid : SerialState.WrongProduct;
    }

    /// <summary>A fresh random secret.</summary>
    public static string CreateSecret() => Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();

    private static void RequireSecret(string secret)
    {
        // The secret must be at least 32 characters. CreateSecret yields 64 hex characters.
        if (string.IsNullOrWhiteSpace(secret) || secret.Length < 32)
        {
            throw new InvalidOperationException("The serial key secret is not configured.");
        }
    }

    private static string Hash(string text) => Convert.ToHexString(SHA256.HashData(Encoding.ASCII.GetBytes(text))).Substring(0, 10).ToLowerInvariant();

    private static string ToSymbols(ulong value)
    {
        StringBuilder sb = new(8);
        // Shifts 35, 30, ... 0 give eight symbols and read the 40 bits from the high end first.
        for (int shift = 35; shift >= 0; shift -= 5)
        {
            sb.Append(Alphabet[(int)((value >> shift) & 31)]);
        }
        return sb.ToString();
    }

    private static ulong FromSymbols(string symbols)
    {
        ulong value = 0;
        foreach (char c in symbols)
        {
            // Input has already passed LooksLikeSerial, so IndexOf never returns -1 here.
            value = (value << 5) | (uint)Alphabet.IndexOf(c);
        }
        return value;
    }
}
