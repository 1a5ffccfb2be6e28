/*
 * Tests the settings page against the real licence service of a fresh DataHost, with the clipboard
 * and system shell replaced by recording fakes. PageAsync builds the page directly, not through a
 * container, so each test chooses its fakes, and navigates to it so it loads the licence state and
 * storage folders. Online activation tests register KeyServerOptions for either a local stub or a
 * port with nothing listening, to reach the server's refusal and the unreachable case.
 */
using System.Net;
using System.Net.Sockets;
using GarnoTra.App.Services;
using GarnoTra.App.ViewModels;
using GarnoTra.Core.Licensing;
using GarnoTra.Data.Services;
using GarnoTra.Stubs;
using GarnoTra.Tests.Data;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;

namespace GarnoTra.Tests.App;

public sealed class SettingsTests
{
    private sealed class Clipboard : IClipboardService
    {
        /// <summary>
        /// Starts empty, so a copy shows up as a change.
        /// </summary>
        public string Text = "";
        public Task SetTextAsync(string text) { Text = text; return Task.CompletedTask; }
        public Task<string> GetTextAsync() => Task.FromResult(Text);
    }

    private sealed class Shell : ISystemShell
    {
        public readonly List<string> Opened = [];
        /// <summary>
        /// Records the path and reports success without opening anything.
        /// </summary>
        public bool OpenFolder(string path) { Opened.Add(path); return true; }
    }

    /// <summary>The page on the real licence service of a fresh data folder.</summary>
    private static async Task<SettingsViewModel> PageAsync(DataHost host, IClipboardService? clipboard = null,
        IFilePickerService? files = null, ISystemShell? shell = null)
    {
        // Real NotificationService and DialogService instances. The null logger discards log
        // output.
        var page = new SettingsViewModel(host.Paths, shell ?? new Shell(), new NotificationService(),
            host.Get<ILicenseService>(), clipboard ?? new Clipboard(), files ?? new ScriptedFiles(), new DialogService(),
            NullLogger<SettingsViewModel>.Instance);
        await page.OnNavigatedToAsync(null);
        return page;
    }

    /// <summary>
    /// Registers KeyServerOptions with the given address, for the host to use when activating
    /// online.
    /// </summary>
    private static Action<IServiceCollection> OnServer(Uri address) =>
        s => s.AddSingleton(new KeyServerOptions(address));

    [Fact]
    public async Task Details_show_evaluation_and_the_machine_code_is_copied()
    {
        using var host = await DataHost.StartAsync();
        var clipboard = new Clipboard();
        var page = await PageAsync(host, clipboard);

        // A fresh data folder has no licence: evaluation mode, the activation form shown, no
        // details, and a licence file may be loaded.
        Assert.Equal("Evaluation mode", page.LicenseHeadline);
        Assert.True(page.ShowActivationForm);
        Assert.Empty(page.LicenseDetails);
        Assert.True(page.CanLoadLicenseFile);

        await page.CopyMachineCodeCommand.ExecuteAsync(null);
        Assert.False(string.IsNullOrWhiteSpace(page.MachineCode));
        Assert.Equal(page.MachineCode, clipboard.Text);
    }

    [Fact]
    public async Task Offline_activation_needs_a_name_and_refuses_a_made_up_key()
    {
        using var host = await DataHost.StartAsync();
        var page = await PageAsync(host);

        // Key, email and contact are filled in but the registered name is missing, so that error
        // comes before the key is checked.
        page.LicenseKey = "not a licence";
        (page.Email, page.ContactNo) = ("ann@example.com", "555 0100");
        await page.ActivateCommand.ExecuteAsync(null);
        Assert.Equal("Please enter the name the licence is registered to.", page.LicenseError);

        // With a name given, the made-up key is refused. The key stays in the box and the page
        // remains in evaluation mode.
        page.RegisteredTo = "Ann Example";
        await page.ActivateCommand.ExecuteAsync(null);
        Assert.True(page.HasLicenseError);
        Assert.Equal("not a licence", page.LicenseKey);
        Assert.False(page.IsLicensed);
        Assert.Equal("Evaluation mode", page.LicenseHeadline);
    }

    [Fact]
    public async Task Online_activation_shows_the_key_servers_refusal_and_an_unreachable_server()
    {
        await using var stub = new KeyServerStub(0);
        using (var host = await DataHost.StartAsync(OnServer(stub.BaseAddress)))
        {
            var page = await PageAsync(host);
            // With a key server configured, loading a licence file is not offered.
            Assert.False(page.CanLoadLicenseFile);
            (page.LicenseKey, page.RegisteredTo, page.Email, page.ContactNo) = ("TEST-1234-5678-ABCD", "Ann Example", "ann@example.com", "555 0100");
            await page.ActivateCommand.ExecuteAsync(null);
            // The stub's refusal text reaches the page unchanged.
            Assert.Equal(KeyServerStub.ErrorText, page.LicenseError);
            Assert.False(page.IsLicensed);
        }

        // Port 0 makes the system pick a free port. Stopping the listener leaves it closed, so the
        // connection is refused and the unreachable message is shown.
        var closed = new TcpListener(IPAddress.Loopback, 0);
        closed.Start();
        var port = ((IPEndPoint)closed.LocalEndpoint).Port;
        closed.Stop();
        using (var host = await DataHost.StartAsync(OnServer(new Uri($"http://127.0.0.1:{port}/"))))
        {
            var page = await PageAsync(host);
            (page.LicenseKey, page.RegisteredTo, page.Email, page.ContactNo) = ("TEST-1234-5678-ABCD", "Ann Example", "ann@example.com", "555 0100");
            await page.ActivateCommand.ExecuteAsync(null);
            Assert.Equal(KeyServerClient.UnreachableMessage, page.LicenseError);
        }
    }

    [Fact]
    public async Task A_file_that_is_not_a_licence_is_refused()
    {
        using var host = await DataHost.StartAsync();
        // A text file that is no licence: the page shows an error, ends not activating, stays
        // unlicensed and writes no licence file to the data root.
        var file = host.File("notes.txt");
        await File.WriteAllTextAsync(file, "Shopping list: milk, bread");
        var page = await PageAsync(host, files: new ScriptedFiles { Path = file });

        await page.LoadLicenseFileCommand.ExecuteAsync(null);

        Assert.True(page.HasLicenseError);
        Assert.False(page.IsActivating);
        Assert.Equal(LicenseState.None, page.License.State);
        Assert.False(File.Exists(Path.Combine(host.Paths.Root, LicenseService.FileName)));
    }

    [Fact]
    public async Task Storage_lists_the_folders_and_opens_data_and_logs()
    {
        using var host = await DataHost.StartAsync();
        var shell = new Shell();
        var page = await PageAsync(host, shell: shell);

        // The "Data folder" row shows the data root.
        Assert.Equal(host.Paths.Root, page.Storage.Single(r => r.Label == "Data folder").Value);
        page.OpenDataFolderCommand.Execute(null);
        page.OpenLogsFolderCommand.Execute(null);

        // The shell received the data root, then the logs folder, in the order the commands ran.
        Assert.Equal([host.Paths.Root, host.Paths.LogsDir], shell.Opened);
    }
}
