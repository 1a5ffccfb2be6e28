namespace GarnoTra.Core.Licensing;

/// <summary>
/// What a licence check found. None is evaluation mode: no licence installed.
/// </summary>
public enum LicenseState
{
    None = 0,
    Valid = 1,
    NotConfigured = 2,
    BadSignature = 3,
    Malformed = 4,
    UnsupportedVersion = 5,
    WrongProduct = 6,
    WrongMachine = 7,
    Expired = 8,
}

/// <summary>
/// Result of <see cref="SerialKey.Check"/>: Malformed when the text is not shaped like a serial,
/// Invalid when its check symbols do not match.
/// </summary>
public enum SerialState
{
    Malformed = 0,
    Invalid = 1,
    Valid = 2,
    WrongProduct = 3,
}

/// <summary>
/// Licence tier carried in a serial's four edition bits; its name becomes <see cref="LicensePayload.Edition"/>.
/// </summary>
public enum SerialEdition
{
    Standard = 0,
    Professional = 1,
}

/// <summary>
/// This computer's machine code, as shown to the customer and bound into licences.
/// </summary>
public interface IMachineIdentity
{
    string Code { get; }
}

/// <summary>
/// Who registers an activation: name, email and contact number, as the activation form asks for them.
/// </summary>
public sealed record ActivationDetails(string Name, string Email, string? ContactNo)
{
    /// <summary>A message for the person when the details can't be used; null when they are fine.</summary>
    public string? Problem()
    {
        var name = (Name ?? "").Trim();
        var email = (Email ?? "").Trim();
        if (name.Length == 0)
            return "Please enter the name the licence is registered to.";
        if (email.IndexOf('@') < 1)
            return "Please enter a valid email address.";
        if (string.IsNullOrWhiteSpace(ContactNo))
            return "Please enter a contact number.";
        return null;
    }

    /// <summary>Trimmed values; a blank contact number becomes null.</summary>
    public ActivationDetails Normalized() => new(
        (Name ?? "").Trim(),
        (Email ?? "").Trim(),
        string.IsNullOrWhiteSpace(ContactNo) ? null : ContactNo.Trim());
}
