/*
 * Checks that the licensing types refuse bad input. SerialKey recognises serial-shaped text, and
 * LicenseToken and ActivationRecord parse their prefixed text forms. LicenseVerifier built with
 * null arguments reports NotConfigured, and ActivationDetails validates and trims contact details.
 */
using GarnoTra.Core.Licensing;

namespace GarnoTra.Tests.Core;

public class LicensingTests
{
    /// <summary>
    /// A fixed date keeps the verifier results independent of the machine clock.
    /// </summary>
    private static readonly DateOnly Today = new(2026, 6, 1);

    [Fact]
    public void Serial_checks_reject_bad_input()
    {
        // No secret is configured in this build, so a serial can't even be checked.
        Assert.Throws<InvalidOperationException>(() => SerialKey.Check("", "ABCD-EFGH-JKLM-NPQR", out _));
        var verifier = new LicenseVerifier(null, null);
        Assert.False(verifier.IsConfigured);
        Assert.Equal(LicenseState.NotConfigured, verifier.Check("ABCD-EFGH-JKLM-NPQR", "M", Today).State);

        // Lower case and a space separator are accepted, but a 0 in the last place is not.
        Assert.True(SerialKey.LooksLikeSerial("abcd efgh-jklm-npqr"));
        Assert.False(SerialKey.LooksLikeSerial("ABCD-EFGH-JKLM-NPQ0"));
    }

    [Fact]
    public void Tokens_and_activation_records_reject_bad_input()
    {
        Assert.False(LicenseToken.TryParse("hello", out _, out _));
        Assert.False(LicenseToken.TryParse(LicenseToken.Prefix + "!!.AA", out _, out _));
        var token = LicenseToken.Create([1, 2, 3], [4, 5]);
        // Line breaks and spaces inside the token still parse back to the same body and signature
        // bytes.
        Assert.True(LicenseToken.TryParse(LicenseToken.ToFileText(token[..10] + "\n " + token[10..]), out var body, out var sig));
        Assert.Equal([1, 2, 3], body);
        Assert.Equal([4, 5], sig);
        // A token is accepted neither as an activation record nor as a serial.
        Assert.False(ActivationRecord.TryParse(token, out _, out _));
        Assert.False(SerialKey.LooksLikeSerial(token));

        var record = new LicensePayload { Id = "1", Customer = "X" };
        Assert.Throws<InvalidOperationException>(() => ActivationRecord.Create(record, "short"));
        // Even text with the activation-record prefix gets NotConfigured from a verifier built
        // with a null argument.
        Assert.Equal(LicenseState.NotConfigured, new LicenseVerifier(null).Check(ActivationRecord.Prefix + "AAAA.AAAA", "M", Today).State);
    }

    [Fact]
    public void Activation_details_need_a_name_email_and_contact()
    {
        Assert.NotNull(new ActivationDetails(" ", "a@b.co", "555").Problem());
        Assert.NotNull(new ActivationDetails("Ana", "not-an-email", "555").Problem());
        Assert.NotNull(new ActivationDetails("Ana", "a@b.co", " ").Problem());
        var ok = new ActivationDetails(" Ana ", " a@b.co ", " 555 ");
        Assert.Null(ok.Problem());
        // Normalized trims every field.
        Assert.Equal(new ActivationDetails("Ana", "a@b.co", "555"), ok.Normalized());
    }
}
