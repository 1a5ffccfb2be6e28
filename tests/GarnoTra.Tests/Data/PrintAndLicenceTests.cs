/*
 * Drives the print-job, printer-profile, dashboard and licence services through a DataHost and
 * checks what each reports back. The first test imports three records, marks one printed, then
 * records a finished test print and a partly failed run. It reads these back through the job list,
 * the printer profile and the dashboard summary, moving the host clock forward between the two
 * jobs so the later run sorts first. The second test builds three hosts in turn: one without key
 * server options, one pointed at KeyServerStub and one pointed at a loopback port with nothing
 * listening. It checks the activation outcome and message of each.
 */
using System.Net;
using System.Net.Sockets;
using GarnoTra.Core.Domain;
using GarnoTra.Core.Import;
using GarnoTra.Core.Licensing;
using GarnoTra.Core.Printing;
using GarnoTra.Core.Services;
using GarnoTra.Data.Services;
using GarnoTra.Stubs;
using Microsoft.Extensions.DependencyInjection;

namespace GarnoTra.Tests.Data;

public class PrintAndLicenceTests
{
    /// <summary>
    /// Contact details passed to both activation attempts in the licence test.
    /// </summary>
    private static readonly ActivationDetails Ann = new("Ann Example", "ann@example.com", "555 0100");

    [Fact]
    public async Task Print_jobs_are_recorded_and_summed_up_on_the_dashboard()
    {
        using var host = await DataHost.StartAsync();
        var jobs = host.Get<IPrintJobService>();
        var id = await host.ProjectAsync();
        await host.ImportAsync(id, DuplicatePolicy.Update, ["E1", "Ann", ""], ["E2", "Bo", ""], ["E3", "Cy", ""]);
        var rows = (await host.Get<IRecordService>().QueryAsync(new RecordQuery(id))).Items;
        // Marking one of the three records printed leaves two unprinted, which is the 2 the
        // dashboard's PendingCards check expects further down.
        await host.Get<IRecordService>().SetStatusAsync([rows[0].Id], RecordPrintStatus.Printed);
        var printer = await host.Get<IPrinterProfileService>().SaveAsync(null, new PrinterProfileInput("Desk", "Card Printer 1"));
        // A freshly saved profile has no test print time yet, so the later NotNull check shows
        // that finishing the test job is what sets it.
        Assert.Null(printer.LastTestPrintUtc);

        var test = await jobs.StartAsync(id, null, "Card Printer 1", 1, isTestPrint: true);
        // A started job stays Queued until FinishAsync is called for it.
        Assert.Equal(PrintJobStatus.Queued, (await jobs.RecentAsync(id)).Single().Status);
        await jobs.FinishAsync(test, PrintJobStatus.Completed, 1, 0, null);
        // Five minutes between the two jobs gives them distinct start times, so newest-first
        // ordering is well defined.
        host.Clock.UtcNow = host.Clock.UtcNow.AddMinutes(5);
        var run = await jobs.StartAsync(id, null, "Card Printer 1", 2, isTestPrint: false);
        await jobs.FinishAsync(run, PrintJobStatus.PartiallyFailed, 1, 1, "Paper jam");

        // Passing null rather than a project id still returns this project's jobs, newest first,
        // with the project name filled in on each entry.
        var recent = await jobs.RecentAsync(null);
        Assert.Equal((run, "Paper jam", "Staff 2025"), (recent[0].Id, recent[0].ErrorMessage, recent[0].ProjectName));
        // A finished test print counts as the printer's last test.
        Assert.NotNull((await host.Get<IPrinterProfileService>().GetAsync(printer.Id))!.LastTestPrintUtc);

        var summary = await host.Get<IDashboardService>().GetSummaryAsync();
        // Read in order: one project, three imported records, no templates, and two records not
        // yet printed.
        Assert.Equal((1, 3, 0, 2), (summary.TotalProjects, summary.TotalRecords, summary.TotalTemplates, summary.PendingCards));
        Assert.Equal("Staff 2025", Assert.Single(summary.RecentProjects).Name);
        // Newest first: the partly failed run started five minutes after the completed test print.
        Assert.Equal([PrintJobStatus.PartiallyFailed, PrintJobStatus.Completed], summary.RecentPrintJobs.Select(j => j.Status));
    }

    [Fact]
    public async Task Licence_starts_in_evaluation_and_activation_goes_through_the_key_server()
    {
        // Without a key server in the build, activation is local only.
        using (var plain = await DataHost.StartAsync())
        {
            // With no key server registered, a refresh reports no licence and keeps the watermark
            // on.
            var info = await plain.Get<ILicenseService>().RefreshAsync();
            Assert.Equal(LicenseState.None, info.State);
            Assert.True(info.Watermark);
            Assert.False(plain.Get<ILicenseService>().OnlineActivation);
        }

        // The stand-in refuses, and its text reaches the user.
        await using var stub = new KeyServerStub(0);
        using (var host = await DataHost.StartAsync(s => s.AddSingleton(new KeyServerOptions(stub.BaseAddress))))
        {
            var licence = host.Get<ILicenseService>();
            Assert.True(licence.OnlineActivation);
            // The stub's refusal surfaces as a ValidationException carrying the stub's own error
            // text, and the licence state is left at None.
            var refused = await Assert.ThrowsAsync<ValidationException>(() => licence.ActivateAsync("TEST-1234-5678-ABCD", Ann));
            Assert.Equal(KeyServerStub.ErrorText, refused.Message);
            Assert.Equal(LicenseState.None, licence.Current.State);
        }

        // Nothing listening: the "could not be reached" message.
        var closed = new TcpListener(IPAddress.Loopback, 0);
        // Binding to port 0 lets the system pick a free port, and stopping the listener straight
        // away leaves nothing answering on it.
        closed.Start();
        var port = ((IPEndPoint)closed.LocalEndpoint).Port;
        closed.Stop();
        using (var host = await DataHost.StartAsync(s => s.AddSingleton(new KeyServerOptions(new Uri($"http://127.0.0.1:{port}/")))))
        {
            var unreachable = await Assert.ThrowsAsync<ValidationException>(() =>
                host.Get<ILicenseService>().ActivateAsync("TEST-1234-5678-ABCD", Ann));
            // A failed connection is reported with the client's fixed unreachable message rather
            // than the socket error.
            Assert.Equal(KeyServerClient.UnreachableMessage, unreachable.Message);
        }
    }
}
