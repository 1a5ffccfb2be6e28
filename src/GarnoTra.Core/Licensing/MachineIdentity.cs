using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace GarnoTra.Core.Licensing;

/// <summary>
/// Stable, non-secret per-machine code for machine-locked licences: SHA-256 of a platform hardware/installation identifier,
/// truncated to 16 base32-like characters in four dash-separated groups. The code never reveals the identifier on screen.
/// </summary>
public static class MachineIdentity
{
    /// <summary>Unambiguous alphabet (no I/O/0/1).</summary>
    private const string Alphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";

    /// <summary>Known placeholder / blank hardware values that must never become a licence identity.</summary>
    private static readonly HashSet<string> Placeholders = new(StringComparer.Ordinal)
    {
        // Firmware "no value" markers (normalised, case/punctuation removed).
        "TOBEFILLEDBYOEM", "DEFAULTSTRING", "NONE", "NA", "NULL", "NOTSPECIFIED",
        "NOTAPPLICABLE", "NOTAVAILABLE", "SYSTEMSERIALNUMBER", "BASEBOARDSERIALNUMBER",
        "SERIALNUMBER", "INVALID", "OEM", "UNKNOWN",
        // Sequential digit runs.
        "123456789", "1234567890", "0123456789",
        // Well-known firmware placeholder UUID.
        "03000200-0400-0500-0006-000700080009",
    };

    /// <summary>Hashes a machine identifier into the dash-grouped display code (e.g. <c>K7M2-...-XXXX</c>).</summary>
    public static string CodeFor(string rawId)
    {
        // The fixed prefix separates these hashes from other uses of the same identifier; trimming
        // and lower-casing make case or spacing differences yield the same code.
        var Hash = SHA256.HashData(Encoding.UTF8.GetBytes("GarnoTra-machine-v1|" + rawId.Trim().ToLowerInvariant()));
        var Code = new StringBuilder(19);
        for (var i = 0; i < 16; i++)
        {
            // Sixteen characters in groups of four give three dashes, so the builder needs exactly
            // 19 characters.
            if (i > 0 && i % 4 == 0)
                Code.Append('-');
            // Rejection-free modulo mapping: each byte picks one of the 32 unambiguous characters.
            Code.Append(Alphabet[Hash[i] % Alphabet.Length]);
        }

        return Code.ToString();
    }

    /// <summary>Compares codes regardless of dash placement or letter case.</summary>
    public static string Normalize(string code) => new string(code.Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();

    /// <summary>Machine code of the running computer.</summary>
    public static string Current() => CodeFor(ReadInstallationId());

    /// <summary>
    /// Upper-cases a firmware value and keeps only letters, digits and dashes, so equal IDs hash equal regardless of
    /// spacing and punctuation.
    /// </summary>
    internal static string Clean(string? value)
        => new string((value ?? "").ToUpperInvariant().Where(c => c is >= 'A' and <= 'Z' or >= '0' and <= '9' or '-').ToArray());

    /// <summary>
    /// True when the (already <see cref="Clean" />ed) value carries enough real identity to bind a licence to. A blank,
    /// a firmware placeholder, or an all-same string proves nothing and must never become its machine identity.
    /// </summary>
    internal static bool IsReal(string cleaned)
    {
        var Plain = cleaned.Replace("-", "");
        // Both the dashed and undashed forms are checked against placeholders, so the firmware
        // UUID placeholder matches with dashes and "N-A" matches as "NA". Requiring at least four
        // characters and more than one distinct character rejects values such as "0000" or
        // "FFFF-FFFF".
        return Plain.Length >= 4 && !Placeholders.Contains(cleaned) && !Placeholders.Contains(Plain) && Plain.Distinct().Count() > 1;
    }

    /// <summary>
    /// The hardware identifier for a presented motherboard UUID (<c>Win32_ComputerSystemProduct.UUID</c>) paired with the
    /// board serial (<c>Win32_BaseBoard.SerialNumber</c>).
    /// </summary>
    /// <remarks>
    /// Either value on its own is enough: the two come from different firmware tables and almost no machine ships both
    /// blank, so requiring both would refuse to activate on real hardware. Returns null only when neither value carries
    /// real identity. Versioned so the machine code changes deliberately rather than silently, and disjoint from the
    /// installation-id values so the two can never collide.
    /// </remarks>
    public static string? HardwareId(string? uuid, string? boardSerial)
    {
        var Uuid = Clean(uuid);
        if (!IsReal(Uuid))
            Uuid = "";

        var Board = Clean(boardSerial);
        if (!IsReal(Board))
            Board = "";

        // A missing part stays as an empty field, so a UUID-only and a board-only machine still
        // give different identifiers.
        return Uuid.Length > 0 || Board.Length > 0 ? $"hw2|uuid:{Uuid}|board:{Board}" : null;
    }

    private static string ReadInstallationId()
    {
        try
        {
            if (OperatingSystem.IsWindows())
            {
                // "hw2|" prefixed IDs never collide with a raw registry MachineGuid, so a PC whose motherboard
                // reports an identity never matches a licence issued to its own MachineGuid (and vice versa).
                var Hardware = HardwareId(Wmi("Win32_ComputerSystemProduct", "UUID"), Wmi("Win32_BaseBoard", "SerialNumber"));
                // Hardware identity wins over the registry, so it must not be reordered: swapping
                // the sources would change every existing machine code.
                if (Hardware is not null)
                    return Hardware;

                using var Base = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                using var Crypto = Base.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
                if (Crypto?.GetValue("MachineGuid") is string Guid && Guid.Length > 0)
                    return Guid;
            }

            // Also reached on Windows when neither WMI nor the registry gave a value.
            foreach (var Path in new[] { "/etc/machine-id", "/var/lib/dbus/machine-id" })
            {
                if (System.IO.File.Exists(Path))
                {
                    // Trimmed because these files usually end in a newline that would otherwise
                    // change the hash.
                    var Content = System.IO.File.ReadAllText(Path).Trim();
                    if (Content.Length > 0)
                        return Content;
                }
            }
        }
        catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            // Fall through to the coarse fallback.
        }

        // Coarse fallback when no stable ID is available.
        return Environment.MachineName;
    }

    /// <summary>
    /// Reads one WMI property, returning null when it is missing or blank so the caller falls back to the next
    /// platform source.
    /// </summary>
    [SupportedOSPlatform("windows")]
    private static string? Wmi(string wmiClass, string property)
    {
        try
        {
            // Property and class names are passed in from constants here and are not user input.
            using var Searcher = new System.Management.ManagementObjectSearcher("SELECT " + property + " FROM " + wmiClass);
            using var Results = Searcher.Get();
            foreach (System.Management.ManagementBaseObject Row in Results)
            {
                // Each row is disposed as it is read, including the row that is returned early.
                using (Row)
                {
                    var Value = Row[property]?.ToString();
                    if (Value is { Length: > 0 })
                        return Value;
                }
            }
        }
        catch (Exception)
        {
            // The WMI service can be unavailable; the registry fallback still yields a stable per-image ID.
        }

        return null;
    }
}
