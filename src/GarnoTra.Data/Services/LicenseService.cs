namespace GarnoTra.Data.Services;

using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using GarnoTra.Core;
using GarnoTra.Core.Domain;
using GarnoTra.Core.Licensing;
using GarnoTra.Core.Services;

/// <summary>
/// File-first licence storage (<see cref="FileName"/> in <see cref="AppPaths.Root"/> is the licence;
/// the database only backs the monotonic clock and incidental settings). Signatures are checked by
/// <see cref="GarnoTra.Core.Licensing.LicenseVerifier"/>. When keys are not configured in the
/// build the service starts in evaluation mode and <see cref="RefreshAsync"/> is forgiving.
/// </summary>
public sealed class LicenseService(
    AppPaths paths,
    IDbContextFactory<AppDbContext> factory,
    IClock clock,
    LicenseVerifier verifier,
    IMachineIdentity machine,
    ILogger<LicenseService> logger,
    IKeyServerClient? keyServer = null) : ILicenseService
{
    /// <summary>The licence file inside <see cref="AppPaths.Root"/>: the pasted serial exactly as received.</summary>
    public const string FileName = "license.yidlic";

    /// <summary>Monotonic-clock marker: furthest local date seen.</summary>
    public const string LastSeenKey = "License.LastSeenDate";

    /// <summary>The serial the licence was activated from, kept for periodic online re-checks.</summary>
    public const string OnlineKeySetting = "License.OnlineKey";

    /// <summary>When the licence was last confirmed against the key server (round-trip).</summary>
    public const string OnlineCheckSetting = "License.LastOnlineCheck";

    /// <summary>Text to show when no licence is active because the server turned the key off.</summary>
    public const string OnlineNoteSetting = "License.OnlineNote";

    /// <summary>Fingerprint of the last installer registration file that was applied.</summary>
    public const string RegistrationUsedSetting = "License.RegistrationUsed";

    /// <summary>Shown when <see cref="AcceptsOldSerials"/> is false and a stored licence is a local serial.</summary>
    public const string OldSerialMessage = "This computer was activated with an old serial key. Activate again with the serial key from your supplier.";

    private const string SerialPrefix = "SERIAL ";

    private const string NamePrefix = "NAME ";

    private volatile LicenseInfo? _current;

    /// <summary>Whether serial keys are activated through a configured key server.</summary>
    public bool OnlineActivation => keyServer is { IsConfigured: true };

    /// <summary>
    /// Local serial keys are only accepted when no key server is configured.
    /// </summary>
    public bool AcceptsOldSerials => !OnlineActivation;

    /// <summary>How often a licensed machine re-checks its serial key with the server while it is running.</summary>
    public int RecheckDays { get; init; } = 1;

    /// <summary>Where the licence file lives (and where an activation file can be dropped to apply it).</summary>
    public string LicenseFile => Path.Combine(paths.Root, FileName);

    /// <inheritdoc />
    public string MachineCode => machine.Code;

    /// <inheritdoc />
    public LicenseInfo Current => _current ?? LicenseInfo.Evaluation(MachineCode);

    /// <inheritdoc />
    public event EventHandler? Changed;

    /// <inheritdoc />
    public async Task<LicenseInfo> RefreshAsync(CancellationToken ct = default)
    {
        // The clock comes from here because a clock baked into a stateless verifier could never notice a rollback
        var today = await EffectiveTodayAsync(ct);
        LicenseInfo info;
        // Without verifier keys the state is NotConfigured whatever the licence file holds.
        if (!verifier.IsConfigured)
        {
            info = new LicenseInfo(LicenseState.NotConfigured, null,
                "Licensing is not set up in this build — running in evaluation mode.", MachineCode);
        }
        else if (!File.Exists(LicenseFile))
        {
            // A revocation note replaces the default evaluation text until activation or
            // RemoveAsync clears it.
            var onlineNote = await GetSettingAsync(OnlineNoteSetting, ct);
            info = onlineNote is null
                ? LicenseInfo.Evaluation(MachineCode)
                : new LicenseInfo(LicenseState.None, null, onlineNote, MachineCode);
        }
        else
        {
            var (keyText, registeredTo) = ReadStored(await File.ReadAllTextAsync(LicenseFile, ct));
            // With a key server configured, a stored local serial is not verified at all. It shows
            // as evaluation with OldSerialMessage.
            info = !AcceptsOldSerials && SerialKey.LooksLikeSerial(keyText)
                ? new LicenseInfo(LicenseState.None, null, OldSerialMessage, MachineCode)
                : ToInfo(verifier.Check(keyText, MachineCode, today), registeredTo);
        }

        Set(info);
        logger.LogInformation("Licence state {State} ({Id})", info.State, info.Payload?.Id ?? "none");
        return info;
    }

    /// <inheritdoc />
    public Task<LicenseInfo> ActivateAsync(string keyText, string? registeredTo = null, CancellationToken ct = default)
        => ActivateCoreAsync(keyText, new ActivationDetails(registeredTo ?? "", "", null), ct);

    /// <inheritdoc />
    public Task<LicenseInfo> ActivateAsync(string keyText, ActivationDetails details, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(details);
        // Invalid details are rejected before any server call. Normalized input is what gets sent
        // and stored.
        if (details.Problem() is { } problem)
        {
            throw new ValidationException(problem);
        }

        return ActivateCoreAsync(keyText, details.Normalized(), ct);
    }

    private async Task<LicenseInfo> ActivateCoreAsync(string keyText, ActivationDetails details, CancellationToken ct)
    {
        var registeredTo = string.IsNullOrWhiteSpace(details.Name) ? null : details.Name.Trim();
        // Only a bare serial goes to the key server. Full tokens and activation records are
        // verified locally even when online activation is on, and without a configured server
        // everything is verified locally.
        if (!OnlineActivation ||
            LicenseToken.TryParse(keyText, out _, out _) ||
            ActivationRecord.TryParse(keyText, out _, out _))
        {
            return await ActivateLocalAsync(keyText, registeredTo, ct);
        }

        // The key is trimmed only on the online path. Local parsing receives the text as typed.
        return await ActivateOnlineAsync(keyText.Trim(), details, ct);
    }

    private async Task<LicenseInfo> ActivateOnlineAsync(string key, ActivationDetails details, CancellationToken ct)
    {
        // Accepts 4 to 80 characters inclusive, with no control characters, before anything is
        // sent to the server.
        if (key.Length is < 4 or > 80 || key.Any(char.IsControl))
        {
            throw new ValidationException("Enter the serial key you received (as on your invoice).");
        }

        var registeredTo = string.IsNullOrWhiteSpace(details.Name) ? null : details.Name.Trim();
        KeyServerReply reply;
        try
        {
            reply = await keyServer!.ActivateAsync(key, MachineCode, details, ct);
        }
        catch (KeyServerUnavailableException ex)
        {
            // Unavailability becomes a ValidationException so callers see one exception type with
            // a user-facing message.
            throw new ValidationException(ex.Message);
        }

        if (!reply.Success)
        {
            logger.LogWarning("Online activation refused: {Error}", reply.Error);
            throw new ValidationException(KeyServerMessages.For(reply));
        }

        LicenseInfo installed;
        if (reply.License is not null)
        {
            try
            {
                // A licence from the server passes the same signature and machine check as a
                // pasted one. No name is passed, because a token file never stores one.
                installed = await ActivateLocalAsync(reply.License, null, ct);
            }
            catch (ValidationException ex)
            {
                throw new ValidationException($"The server's licence could not be verified: {ex.Message}");
            }
        }
        else
        {
            if (!verifier.AcceptsSerials)
            {
                throw new ValidationException("Licensing is not set up in this build, so a licence cannot be activated.");
            }

            // The record uses the serial as its Id. "Registered user" is the placeholder that
            // ToInfo later replaces with the registered name.
            var record = verifier.CreateActivationRecord(new LicensePayload
            {
                Id = key,
                Customer = reply.CustomerName ?? registeredTo ?? "Registered user",
                ActivatedBy = registeredTo,
                Email = string.IsNullOrWhiteSpace(details.Email) ? null : details.Email,
                Edition = "Professional",
                Machine = MachineCode,
                Issued = DateOnly.FromDateTime(clock.UtcNow),
            });
            installed = await ActivateLocalAsync(record, null, ct);
        }

        // These settings are written only after the licence file is installed. Clearing the note
        // removes any earlier revocation text.
        await SetSettingsAsync(ct,
            (OnlineKeySetting, key),
            (OnlineCheckSetting, clock.UtcNow.ToString("O", System.Globalization.CultureInfo.InvariantCulture)),
            (OnlineNoteSetting, null));
        return installed;
    }

    /// <inheritdoc />
    public async Task CheckOnlineAsync(CancellationToken ct = default)
    {
        // A RecheckDays of zero or less turns re-checks off entirely.
        if (!OnlineActivation || RecheckDays <= 0)
        {
            return;
        }

        try
        {
            var key = await GetSettingAsync(OnlineKeySetting, ct);
            // The key is cleared on revocation and removal, so after either of those no further
            // online checks run.
            if (key is null || !File.Exists(LicenseFile))
            {
                return; // not activated through the key server
            }

            // Only the *last* check time drives re-checks, so a failed check is retried on the next launch
            var lastRaw = await GetSettingAsync(OnlineCheckSetting, ct);
            // An expired licence is always due, so a renewal can be picked up at once. A missing
            // or unparseable timestamp is also due. With RecheckDays 1, a check 23 hours ago is
            // not due and one 24 hours ago is.
            var due = Current.State == LicenseState.Expired
                || !DateTime.TryParse(lastRaw, System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.RoundtripKind, out var last)
                || clock.UtcNow - last >= TimeSpan.FromDays(RecheckDays);
            if (!due)
            {
                return;
            }

            KeyServerReply reply;
            try
            {
                reply = await keyServer!.ValidateAsync(key, MachineCode, ct);
            }
            catch (KeyServerUnavailableException)
            {
                // The check time is not updated here, so the check is due again on the next call.
                return; // off-line or server maintenance — keep the existing licence
            }

            if (reply.Success)
            {
                if (reply.License is not null)
                {
                    try
                    {
                        await ActivateLocalAsync(reply.License, null, ct);
                    }
                    catch (ValidationException ex)
                    {
                        // A rejected file is no reason to throw away the serial — checks are retried later
                        logger.LogWarning("Renewed licence from the server was not accepted: {Reason}", ex.Message);
                    }
                }

                // The timestamp advances even when a renewed licence was rejected above. That
                // rejection therefore waits a full RecheckDays before it is retried.
                await SetSettingsAsync(ct, (OnlineCheckSetting,
                    clock.UtcNow.ToString("O", System.Globalization.CultureInfo.InvariantCulture)));
                return;
            }

            // Errors that do not revoke leave the licence and the check time untouched, so the
            // next call checks again.
            if (KeyServerMessages.Revokes(reply.Error))
            {
                var note = "Licence deactivated by your supplier: " + KeyServerMessages.For(reply);
                // This method always rebuilds the state from the revocation. If the file were
                // missing, the same note would still be stored and shown.
                if (File.Exists(LicenseFile))
                {
                    File.Delete(LicenseFile);
                }

                await SetSettingsAsync(ct, (OnlineKeySetting, null), (OnlineNoteSetting, note));
                Set(new LicenseInfo(LicenseState.None, null, note, MachineCode));
                logger.LogWarning("Licence removed after online check: {Error}", reply.Error);
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            logger.LogWarning(ex, "Online licence check failed");
        }
    }

    private async Task<LicenseInfo> ActivateLocalAsync(string keyText, string? registeredTo, CancellationToken ct)
    {
        if (!verifier.IsConfigured)
        {
            throw new ValidationException("Licensing is not set up in this build, so a licence cannot be activated.");
        }

        var today = await EffectiveTodayAsync(ct);
        var check = verifier.Check(keyText, MachineCode, today);
        if (!check.IsValid)
        {
            throw new ValidationException(check.Message);
        }

        registeredTo = string.IsNullOrWhiteSpace(registeredTo)
            ? null
            : registeredTo.Trim().ReplaceLineEndings(" ");
        string content;
        if (SerialKey.LooksLikeSerial(keyText))
        {
            // The name's line breaks become spaces because ReadStored splits on '\n'. A multi-line
            // name would otherwise be cut off.
            content = SerialPrefix + SerialKey.Format(SerialKey.Normalize(keyText)) + "\n"
                      + (registeredTo is null ? "" : NamePrefix + registeredTo + "\n");
        }
        else if (ActivationRecord.TryParse(keyText, out _, out _))
        {
            // Whitespace is stripped so a record pasted across several lines is stored as one
            // string.
            content = LicenseToken.ToFileText(new string(keyText.Where(c => !char.IsWhiteSpace(c)).ToArray()));
            registeredTo = null;
        }
        else
        {
            // The parse result is not checked here, because Check above has already accepted this
            // text.
            LicenseToken.TryParse(keyText, out var bodyPart, out var sigPart);
            content = LicenseToken.ToFileText(LicenseToken.Create(bodyPart, sigPart));
            registeredTo = null;
        }

        // Writing to a temporary file and then moving it means a reader never sees a half-written
        // licence.
        var temp = LicenseFile + ".tmp";
        await File.WriteAllTextAsync(temp, content, ct);
        File.Move(temp, LicenseFile, overwrite: true); // replaces atomically
        var info = ToInfo(check, registeredTo);
        Set(info);
        // A valid check is expected to carry a payload, so the Id is read without a null guard.
        logger.LogInformation("Licence {Id} activated", check.Payload!.Id);
        return info;
    }

    /// <summary>
    /// Applies a registration file the installer left behind: serial line first, then optional name,
    /// email and a further line. An existing licence is kept unless online activation is on and the
    /// file names a different serial; a file already applied on this machine is skipped. Returns
    /// whether a licence was installed. Failures are logged and swallowed: an installer must never
    /// abort because a text file was malformed or empty.
    /// </summary>
    public async Task<bool> ActivateFromRegistrationFileAsync(string path, CancellationToken ct = default)
    {
        if (!File.Exists(path))
        {
            return false;
        }

        try
        {
            // Lines are trimmed, so surrounding spaces in the installer file do not change the
            // serial or the fingerprint.
            var lines = (await File.ReadAllLinesAsync(path, ct)).Select(l => l.Trim()).ToList();
            if (lines.Count == 0 || lines[0].Length == 0)
            {
                return false;
            }

            // Offline, any existing licence is kept. Online, it is kept only when the file names
            // the same serial (case-insensitive), so a different serial re-activates.
            if (Current.IsLicensed && (!OnlineActivation || string.Equals(
                    Current.Payload?.Id, lines[0], StringComparison.OrdinalIgnoreCase)))
            {
                return false; // a repair/upgrade install with an existing licence keeps it
            }

            // The fingerprint combines the serial with the machine code and keeps the first 24 hex
            // characters of SHA-256. The same file copied to another machine is therefore applied
            // there.
            var fingerprint = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
                System.Text.Encoding.UTF8.GetBytes(lines[0] + "|" + MachineCode)))[..24];
            if (await GetSettingAsync(RegistrationUsedSetting, ct) == fingerprint)
            {
                return false; // this exact file was already applied against this machine
            }

            // An empty fourth line is passed as null rather than "".
            await ActivateCoreAsync(lines[0], new ActivationDetails(
                Line(1), Line(2), Line(3).Length > 0 ? Line(3) : null), ct);
            // The fingerprint is recorded only after activation succeeds, so a failed file is
            // tried again on the next run.
            await SetSettingsAsync(ct, (RegistrationUsedSetting, fingerprint));
            return true;

            // Missing lines read as empty strings, so a file holding only a serial still
            // activates.
            string Line(int i) => lines.Count > i ? lines[i] : "";
        }
        catch (Exception ex) when (ex is ValidationException or IOException or UnauthorizedAccessException)
        {
            // An invalid serial or a failed activation means "not applied"; the app then starts in
            // evaluation mode. The install itself must not fail because of a text file.
            logger.LogWarning("Installer registration could not be activated: {Reason}", ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Current serial-file format: <c>SERIAL &lt;normalised serial&gt;</c>, then optionally
    /// <c>NAME &lt;registered to&gt;</c>. Anything else is read as a token string, so a build upgrade
    /// never rejects a previously issued licence.
    /// </summary>
    private static (string KeyText, string? RegisteredTo) ReadStored(string text)
    {
        // The prefix check is ordinal and case-sensitive. Any other content, including older
        // formats, goes to the verifier unchanged.
        if (!text.StartsWith(SerialPrefix, StringComparison.Ordinal))
        {
            return (text, null);
        }

        var lines = text.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var name = lines.FirstOrDefault(l => l.StartsWith(NamePrefix, StringComparison.Ordinal));
        return (lines[0][SerialPrefix.Length..], name?[NamePrefix.Length..]);
    }

    private LicenseInfo ToInfo(LicenseCheck check, string? registeredTo)
    {
        var payload = check.Payload;
        var message = check.Message;
        // Only the placeholder customer is replaced, so a name issued in a signed licence always
        // wins. The message is prefixed only for a valid licence.
        if (payload is not null && registeredTo is not null && payload.Customer == "Registered user")
        {
            payload = payload with { Customer = registeredTo };
            if (check.IsValid)
            {
                message = $"Registered to {registeredTo} — {message}";
            }
        }

        return new LicenseInfo(check.State, payload, message, MachineCode);
    }

    /// <inheritdoc />
    public async Task RemoveAsync(CancellationToken ct = default)
    {
        if (File.Exists(LicenseFile))
        {
            File.Delete(LicenseFile);
        }

        // Clearing the key stops online re-checks, and clearing the note drops any revocation
        // text.
        await SetSettingsAsync(ct, (OnlineKeySetting, null), (OnlineNoteSetting, null));
        Set(LicenseInfo.Evaluation(MachineCode));
        logger.LogInformation("Licence removed");
    }

    private async Task<string?> GetSettingAsync(string key, CancellationToken ct)
    {
        await using var db = await factory.CreateDbContextAsync(ct);
        // An empty stored value reads as null, just like a missing row.
        return (await db.Settings.AsNoTracking().FirstOrDefaultAsync(s => s.Key == key, ct))?.Value is { Length: > 0 } value
            ? value
            : null;
    }

    /// <summary>
    /// All values are saved in one context and one SaveChanges. A null value deletes the row.
    /// </summary>
    private async Task SetSettingsAsync(CancellationToken ct, params (string Key, string? Value)[] values)
    {
        await using var db = await factory.CreateDbContextAsync(ct);
        foreach (var (key, value) in values)
        {
            var row = await db.Settings.FirstOrDefaultAsync(s => s.Key == key, ct);
            if (value is null)
            {
                if (row is not null)
                {
                    db.Settings.Remove(row);
                }
            }
            else if (row is null)
            {
                db.Settings.Add(new AppSetting { Key = key, Value = value });
            }
            else
            {
                row.Value = value;
            }
        }

        await db.SaveChangesAsync(ct);
    }

    private void Set(LicenseInfo info)
    {
        // The field is written before the event is raised, so handlers that read Current see the
        // new state.
        _current = info;
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// The current local date for licence checks — never earlier than any date already seen. On a
    /// forward move (or first use) the new maximum is persisted; when the clock is behind it, the
    /// stored maximum wins. That makes a rolled-back clock look exactly like normal use,
    /// and nothing is stored for it, so restoring the clock loses nothing.
    /// </summary>
    private async Task<DateOnly> EffectiveTodayAsync(CancellationToken ct)
    {
        var today = DateOnly.FromDateTime(clock.UtcNow);
        await using var db = await factory.CreateDbContextAsync(ct);
        var row = await db.Settings.FirstOrDefaultAsync(s => s.Key == LastSeenKey, ct);
        // A missing or unparseable value counts as no previous date, so today is accepted and
        // stored.
        var last = row?.Value is { } raw && DateOnly.TryParseExact(
            raw, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None, out var parsed)
            ? (DateOnly?)parsed
            : null;
        if (last is { } seen && seen > today)
        {
            // A lead of exactly one day is returned without a warning; only a gap of two or more
            // days logs one. For example, seen 2024-05-10 and today 2024-05-09 returns the 10th
            // silently, while today 2024-05-07 also logs.
            if (seen.DayNumber - today.DayNumber > 1)
            {
                logger.LogWarning("System clock is earlier than a date already seen; using the later date for licence checks");
            }

            // Nothing is written on this path, so the stored maximum stays put and setting the
            // clock forward again loses nothing.
            return seen;
        }

        // This format must match the parse at the top. If they differ, the stored value never
        // parses, every call treats it as first use, and the maximum is silently reset to today.
        var stored = today.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
        if (row is null)
        {
            db.Settings.Add(new AppSetting { Key = LastSeenKey, Value = stored });
        }
        else
        {
            row.Value = stored;
        }

        await db.SaveChangesAsync(ct);
        return today;
    }
}
