/*
 * Holds one setting as a required string key and an optional value.
 */
namespace GarnoTra.Core.Domain;

public class AppSetting
{
    public required string Key { get; set; }
    public string? Value { get; set; }
}
