using System.Text;
using ZXing;
using ZXing.OneD;
using ZXing.QrCode.Internal;
using GarnoTra.Core.Templates;

namespace GarnoTra.Rendering;

/// <summary>
/// The modules of an encoded code, without its quiet zone (the renderer adds that). A linear code
/// has one row; its bars are read from row 0.
/// </summary>
public sealed class CodeMatrix
{
    private readonly bool[,] _dark;

    internal CodeMatrix(bool[,] dark, bool isLinear)
    {
        _dark = dark;
        IsLinear = isLinear;
    }

    public int Width => _dark.GetLength(0);

    public int Height => _dark.GetLength(1);

    public bool IsLinear { get; }

    /// <summary>True where the module at column <paramref name="x"/>, row <paramref name="y"/> is dark.</summary>
    public bool this[int x, int y] => _dark[x, y];
}

/// <summary>
/// Checks and encodes the values of code elements. ZXing.Net does the encoding; the checks here
/// run first so a bad value becomes a message rather than an exception.
/// </summary>
public static class CodeEncoder
{
    /// <summary>Longest value the linear writers accept.</summary>
    public const int MaxLinearLength = 80;

    /// <summary>Bytes a version 40 QR code holds at level H in byte mode, so every level can encode it.</summary>
    public const int MaxQrBytes = 1273;

    /// <summary>The 43 characters of plain Code 39; '*' is its start and stop sign and cannot be encoded.</summary>
    private const string Code39Alphabet = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ-. $/+%";

    /// <summary>Null when <paramref name="value"/> can be encoded; otherwise the reason, for the person.</summary>
    public static string? Validate(CodeSymbology symbology, string value)
    {
        if (string.IsNullOrEmpty(value)) return "has no value to encode.";
        switch (symbology)
        {
            case CodeSymbology.Code39:
                if (value.Length > MaxLinearLength) return $"is too long for Code 39 ({MaxLinearLength} characters at most).";
                var bad = value.Where(c => !Code39Alphabet.Contains(c)).Distinct().ToList();
                return bad.Count == 0 ? null
                    : $"Code 39 cannot encode {string.Join(" ", bad.Select(c => $"'{c}'"))}; use capital letters, digits, space and - . $ / + %.";
            case CodeSymbology.Code128:
                if (value.Length > MaxLinearLength) return $"is too long for Code 128 ({MaxLinearLength} characters at most).";
                // Code 128 covers ASCII only (sets A and B).
                var outside = value.Where(c => c > 127).Distinct().ToList();
                return outside.Count == 0 ? null
                    : $"Code 128 cannot encode {string.Join(" ", outside.Select(c => $"'{c}'"))}; use plain ASCII characters.";
            default:
                return Encoding.UTF8.GetByteCount(value) > MaxQrBytes ? "is too long for a QR code." : null;
        }
    }

    /// <summary>
    /// Encodes a value that passed <see cref="Validate"/>. Throws when it cannot be encoded (for a
    /// QR code, when it does not fit at the chosen error correction).
    /// </summary>
    public static CodeMatrix Encode(CodeSymbology symbology, string value, QrErrorCorrection errorCorrection)
    {
        switch (symbology)
        {
            case CodeSymbology.Code128: return Linear(new Code128Writer().encode(value));
            case CodeSymbology.Code39: return Linear(new Code39Writer().encode(value));
        }

        var level = errorCorrection switch
        {
            QrErrorCorrection.L => ErrorCorrectionLevel.L,
            QrErrorCorrection.Q => ErrorCorrectionLevel.Q,
            QrErrorCorrection.H => ErrorCorrectionLevel.H,
            _ => ErrorCorrectionLevel.M,
        };
        // Plain ASCII keeps ZXing's default (no ECI segment, which some readers dislike); anything
        // else is sent as UTF-8 so it does not turn into question marks.
        var hints = new Dictionary<EncodeHintType, object>();
        if (value.Any(c => c > 127)) hints[EncodeHintType.CHARACTER_SET] = "UTF-8";
        var matrix = ZXing.QrCode.Internal.Encoder.encode(value, level, hints).Matrix;

        var dark = new bool[matrix.Width, matrix.Height];
        for (int y = 0; y < matrix.Height; y++)
            for (int x = 0; x < matrix.Width; x++)
                dark[x, y] = matrix[x, y] == 1;
        return new CodeMatrix(dark, isLinear: false);
    }

    private static CodeMatrix Linear(bool[] bars)
    {
        var dark = new bool[bars.Length, 1];
        for (int x = 0; x < bars.Length; x++) dark[x, 0] = bars[x];
        return new CodeMatrix(dark, isLinear: true);
    }
}
