/*
 * Backs the settings page: it reads the licence state from the licence service and turns it into
 * headline text and row lists, runs an activation form that takes either a typed key with
 * registration details or a picked licence file, and shows storage paths and runtime facts. Most
 * licence properties are computed on each read, so after any change to the service's current
 * licence the code calls RaiseLicense to announce them again. On navigation the licence is
 * refreshed first and, while unlicensed, the form may be pre-filled from a text file beside the
 * program. Both activation paths end in ActivateTextAsync, which clears the form on success and
 * turns failures into an inline error.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using GarnoTra.App.Services;
using GarnoTra.Core;
using GarnoTra.Core.Licensing;
using GarnoTra.Core.Services;

namespace GarnoTra.App.ViewModels;

/// <summary>One line of explanatory information.</summary>
public sealed record InfoRow(string Label, string Value, bool Highlight = false)
{
    /// <summary>
    /// Always the opposite of Highlight, so each row is exactly one of highlighted or plain.
    /// </summary>
    public bool IsPlain => !Highlight;
}

/// <summary>Shows the licence and where data lives, and lets the user open those folders.</summary>
public sealed partial class SettingsViewModel : PageViewModel
{
    private readonly AppPaths _paths;
    private readonly ISystemShell _shell;
    private readonly INotificationService _notify;
    private readonly ILicenseService _license;
    private readonly IClipboardService _clipboard;
    private readonly IFilePickerService _files;
    private readonly IDialogService _dialogs;
    private readonly ILogger<SettingsViewModel> _logger;

    /// <summary>Licence change and removal actions are hidden on the page.</summary>
    public const bool LicenseActionsEnabled = false;
    /// <summary>
    /// Shown as the tier for every online-activated licence; the payload's own edition is not used
    /// in that mode.
    /// </summary>
    public const string PremiumTier = "Premium";

    /// <summary>The user is replacing an installed licence and needs to see the activation form.</summary>
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(ShowActivationForm))] private bool _isChangingLicense;
    /// <summary>Shows progress while the licence is checked and applied.</summary>
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(ActivateButtonText))] private bool _isActivating;
    /// <summary>
    /// Cleared after a successful activation and on cancel; navigation only pre-fills it while it
    /// is blank.
    /// </summary>
    [ObservableProperty] private string _licenseKey = "";
    [ObservableProperty] private string _registeredTo = "";
    [ObservableProperty] private string _email = "";
    [ObservableProperty] private string _contactNo = "";
    /// <summary>
    /// Null or empty means no error is shown, through HasLicenseError.
    /// </summary>
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(HasLicenseError))] private string? _licenseError;

    public SettingsViewModel(
        AppPaths paths,
        ISystemShell shell,
        INotificationService notify,
        ILicenseService license,
        IClipboardService clipboard,
        IFilePickerService files,
        IDialogService dialogs,
        ILogger<SettingsViewModel> logger)
    {
        _paths = paths;
        _shell = shell;
        _notify = notify;
        _license = license;
        _clipboard = clipboard;
        _files = files;
        _dialogs = dialogs;
        _logger = logger;

        // Built once here, so these lists keep the paths as they were when the view model was
        // created.
        Storage =
        [
            new InfoRow("Data folder", paths.Root),
            new InfoRow("Database", paths.DatabaseFile),
            new InfoRow("Projects", paths.ProjectsDir),
            new InfoRow("Backups", paths.BackupsDir),
            new InfoRow("Logs", paths.LogsDir)
        ];

        About =
        [
            new InfoRow("Version", typeof(SettingsViewModel).Assembly.GetName().Version?.ToString(3) ?? "0.0.0"),
            new InfoRow("Publisher", "GarnoTra International Inc"),
            new InfoRow(".NET runtime", RuntimeInformation.FrameworkDescription),
            new InfoRow("Operating system", RuntimeInformation.OSDescription),
            new InfoRow("Network", "Not used — all data stays on this computer")
        ];
    }

    public override string Title => "Settings";
    public override string Subtitle => "Licence, data locations and application information";

    /// <summary>Shown so the user can give it to support or generate a licence for this computer.</summary>
    public string MachineCode => _license.MachineCode;

    /// <summary>
    /// Read from the service on every access; bound views only see a new value after a change
    /// notification.
    /// </summary>
    public LicenseInfo License => _license.Current;
    public bool IsLicensed => License.IsLicensed;
    public bool IsNotLicensed => !IsLicensed;

    /// <summary>
    /// None and NotConfigured share the evaluation text; any state not named here falls through to
    /// "Licence not valid".
    /// </summary>
    public string LicenseHeadline => License.State switch
    {
        LicenseState.Valid => "Licensed",
        LicenseState.None or LicenseState.NotConfigured => "Evaluation mode",
        LicenseState.Expired => "Licence expired",
        _ => "Licence not valid"
    };

    public string LicenseMessage => License.Message;

    /// <summary>
    /// Depends on a payload being present, not on validity, so an expired licence that still has a
    /// payload counts as installed.
    /// </summary>
    public bool HasInstalledLicense => License.Payload is not null;

    /// <summary>Details of the licence that is currently in use.</summary>
    public IReadOnlyList<InfoRow> LicenseDetails
    {
        get
        {
            var payload = License.Payload;
            // Without a payload there is nothing to describe, so the page gets an empty list.
            if (payload is null)
            {
                return [];
            }

            var rows = new List<InfoRow>();
            // Online mode shows who activated and the serial key; offline mode shows customer,
            // edition and ID instead.
            if (OnlineActivation)
            {
                if (!string.IsNullOrWhiteSpace(payload.ActivatedBy))
                {
                    rows.Add(new InfoRow("Activated by", payload.ActivatedBy!));
                }

                rows.Add(new InfoRow("Serial key", payload.Id));
                if (!string.IsNullOrWhiteSpace(payload.Email))
                {
                    rows.Add(new InfoRow("Email", payload.Email!));
                }

                rows.Add(new InfoRow("License tier", PremiumTier, Highlight: true));
            }
            else
            {
                rows.Add(new InfoRow("Licensed to", payload.Customer));
                rows.Add(new InfoRow("Edition", payload.Edition));
                rows.Add(new InfoRow("Licence ID", payload.Id));
            }
            // Added in both modes: a set expiry prints as day, short month name and four-digit
            // year, and a missing one as Perpetual.
            rows.Add(new InfoRow("License validity", payload.Expires is { } expires ? $"Until {expires:dd MMM yyyy}" : "Perpetual"));
            return rows;
        }
    }

    /// <summary>Whether licences are activated online with a serial key.</summary>
    public bool OnlineActivation => _license.OnlineActivation;

    /// <summary>Licence change and removal actions are not shown.</summary>
    public bool ShowLicenseActions => LicenseActionsEnabled;

    /// <summary>The form is shown while no licence is installed, or while replacing one.</summary>
    public bool ShowActivationForm => !IsLicensed || IsChangingLicense;

    /// <summary>
    /// True only for a licensed install that is not already showing the replacement form.
    /// </summary>
    public bool CanChangeLicense => IsLicensed && !IsChangingLicense;

    /// <summary>Licence files are only offered when activation is not online.</summary>
    public bool CanLoadLicenseFile => !OnlineActivation;

    [RelayCommand]
    private void ChangeLicense()
    {
        // Clears any message left from an earlier attempt before the form opens.
        LicenseError = null;
        IsChangingLicense = true;
        OnPropertyChanged(nameof(CanChangeLicense));
    }

    [RelayCommand]
    private void CancelChangeLicense()
    {
        LicenseError = null;
        // Only the key is cleared; the registered name, email and contact number stay filled for a
        // later attempt.
        LicenseKey = "";
        IsChangingLicense = false;
        OnPropertyChanged(nameof(CanChangeLicense));
    }

    public string KeyWatermark => OnlineActivation
        ? "Serial key from your invoice"
        : "Serial key (XXXX-XXXX-XXXX-XXXX) or licence key (YIDL1.…)";
    public string ActivateButtonText => IsActivating ? "Activating…" : "Activate";
    public bool HasLicenseError => !string.IsNullOrEmpty(LicenseError);

    /// <summary>
    /// Lists every computed property that depends on License; a new one that depends on it must be
    /// added here or views will not refresh it.
    /// </summary>
    private void RaiseLicense()
    {
        foreach (var name in new[]
                 {
                     nameof(License), nameof(IsLicensed), nameof(IsNotLicensed), nameof(LicenseHeadline),
                     nameof(LicenseMessage), nameof(LicenseDetails), nameof(HasInstalledLicense),
                     nameof(ShowActivationForm), nameof(CanChangeLicense)
                 })
        {
            OnPropertyChanged(name);
        }
    }

    public override async Task OnNavigatedToAsync(object? parameter)
    {
        try
        {
            // Refreshed first so the licensed check below sees the current state rather than a
            // cached one.
            await _license.RefreshAsync();

            // A registration.txt beside the program pre-fills the activation form.
            if (!_license.Current.IsLicensed && string.IsNullOrWhiteSpace(LicenseKey))
            {
                var registrationFile = Path.Combine(AppContext.BaseDirectory, "registration.txt");
                if (File.Exists(registrationFile))
                {
                    // Line one is the key, then name, email and contact; a two-line file sets only
                    // the key and the registered name, and each later field is filled only while
                    // it is blank.
                    var lines = await File.ReadAllLinesAsync(registrationFile);
                    if (lines.Length != 0)
                    {
                        LicenseKey = lines[0].Trim();
                    }

                    if (lines.Length > 1 && string.IsNullOrWhiteSpace(RegisteredTo))
                    {
                        RegisteredTo = lines[1].Trim();
                    }

                    if (lines.Length > 2 && string.IsNullOrWhiteSpace(Email))
                    {
                        Email = lines[2].Trim();
                    }

                    if (lines.Length > 3 && string.IsNullOrWhiteSpace(ContactNo))
                    {
                        ContactNo = lines[3].Trim();
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // Refresh or file errors are only logged; the page still re-announces whatever licence
            // state the service holds.
            _logger.LogError(ex, "Licence refresh failed");
        }

        RaiseLicense();
    }

    [RelayCommand]
    private async Task CopyMachineCodeAsync()
    {
        await _clipboard.SetTextAsync(MachineCode);
        // The notification repeats the code so the user can see what was copied.
        _notify.Show("Machine code copied", MachineCode, NotificationKind.Success);
    }

    [RelayCommand]
    private async Task ActivateAsync()
    {
        LicenseError = null;

        // An empty key is rejected before the registration details are checked, so the user sees
        // one problem at a time.
        if (string.IsNullOrWhiteSpace(LicenseKey))
        {
            LicenseError = "Please enter the serial key from your invoice.";
            return;
        }

        var details = new ActivationDetails(RegisteredTo, Email, ContactNo);
        // Problem returns a message for the first invalid detail, or null when the details can be
        // used.
        var detailsProblem = details.Problem();
        if (detailsProblem is not null)
        {
            LicenseError = detailsProblem;
            return;
        }

        await ActivateTextAsync(LicenseKey, details);
    }

    [RelayCommand]
    private async Task LoadLicenseFileAsync()
    {
        LicenseError = null;

        var path = await _files.PickFileAsync(
            "Load licence file", "GarnoTra licence", ["*.yidlic", "*.txt"]);
        // Null means the picker was dismissed, which is not treated as an error.
        if (path is null)
        {
            return;
        }

        string text;
        try
        {
            // Files over 65,536 bytes are rejected before reading; throwing IOException sends them
            // through the same catch and message as read failures.
            if (new FileInfo(path).Length > 64 * 1024)
            {
                throw new IOException("The file is too large to be a licence.");
            }

            text = await File.ReadAllTextAsync(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            LicenseError = "The file could not be read: " + ex.Message;
            return;
        }

        // A file carries its own details, so no registration details are passed.
        await ActivateTextAsync(text, details: null);
    }

    private async Task ActivateTextAsync(string text, ActivationDetails? details)
    {
        IsActivating = true;
        try
        {
            // The file path passes only the registered name, or null when it is blank; the
            // typed-key path passes the full details.
            var info = details is null
                ? await _license.ActivateAsync(text, string.IsNullOrWhiteSpace(RegisteredTo) ? null : RegisteredTo)
                : await _license.ActivateAsync(text, details);

            // Reached only when activation returned, so a failed attempt keeps the key and the
            // form open.
            LicenseKey = "";
            IsChangingLicense = false;
            RaiseLicense();
            _notify.Show("Licence activated", info.Message, NotificationKind.Success);
        }
        catch (ValidationException ex)
        {
            // Validation messages are shown as they are; any other failure is logged and replaced
            // by a general message.
            LicenseError = ex.Message;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Licence activation failed");
            LicenseError = "The licence could not be saved. Details were written to the log file.";
        }
        finally
        {
            // Reset in finally so the button text returns to Activate on every outcome.
            IsActivating = false;
        }
    }

    [RelayCommand]
    private async Task RemoveLicenseAsync()
    {
        var confirmed = await _dialogs.ConfirmAsync(
            "Remove licence",
            "Remove the licence from this computer? Exports will be watermarked until a licence is activated again.",
            "Remove", destructive: true);
        // Declining leaves the licence and the page unchanged.
        if (!confirmed)
        {
            return;
        }

        await _license.RemoveAsync();
        // Removal may follow an open replacement form, so the flag is cleared before the licence
        // properties are announced again.
        IsChangingLicense = false;
        RaiseLicense();
    }

    public IReadOnlyList<InfoRow> Storage { get; }
    public IReadOnlyList<InfoRow> About { get; }

    public string DataDirHelp =>
        "To move your data, close the app, move the folder, then start the app with --data-dir \"<new path>\" " +
        "or set the GARNOTRA_DATA_DIR environment variable.";

    [RelayCommand]
    private void OpenDataFolder() => Open(_paths.Root);

    [RelayCommand]
    private void OpenLogsFolder() => Open(_paths.LogsDir);

    private void Open(string path)
    {
        // A false result from the shell becomes a warning that shows the path the user can open by
        // hand.
        if (!_shell.OpenFolder(path))
        {
            _notify.Show("Could not open folder", path, NotificationKind.Warning);
        }
    }
}
