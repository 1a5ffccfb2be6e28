/*
 * Exercises the project, record, import, photo and archive services end to end against a DataHost
 * with its own data folder. Each test creates a project with host.ProjectAsync and imports rows
 * through host.ImportAsync. Each row array is the external id, the display name and a birth-date
 * field, in that order. Results are then checked through the services' query and get methods. The
 * import and record tests follow how print status moves: a Printed or Submitted record that
 * changes becomes ReprintRequired. The photo and archive tests also check files on disk at the
 * paths the services return or resolve.
 */
using GarnoTra.Core.Domain;
using GarnoTra.Core.Import;
using GarnoTra.Core.Photos;
using GarnoTra.Core.Services;

namespace GarnoTra.Tests.Data;

public class ProjectDataTests
{
    [Fact]
    public async Task Project_is_created_renamed_archived_duplicated_and_deleted_with_a_backup()
    {
        using var host = await DataHost.StartAsync();
        var projects = host.Get<IProjectService>();
        var id = await host.ProjectAsync();
        await host.ImportAsync(id, DuplicatePolicy.Update, ["E1", "Ann", "01/02/1990"], ["E2", "Bo", ""]);

        // The name is trimmed on save, and a name made only of spaces is refused.
        await projects.RenameAsync(id, "  Staff  ");
        Assert.Equal("Staff", (await projects.GetAsync(id))!.Name);
        await Assert.ThrowsAsync<ValidationException>(() => projects.RenameAsync(id, " "));

        // An archived project drops out of the default listing but still appears when
        // includeArchived is set.
        await projects.SetArchivedAsync(id, true);
        Assert.Empty(await projects.ListAsync());
        Assert.True(Assert.Single(await projects.ListAsync(includeArchived: true)).IsArchived);
        await projects.SetArchivedAsync(id, false);

        // The copy with records holds both imported rows, and neither has been printed, so both
        // counts come out as 2.
        var withRecords = await projects.DuplicateAsync(id, "Staff copy", includeRecords: true);
        var empty = await projects.DuplicateAsync(id, "Staff layout", includeRecords: false);
        Assert.Equal((2, 2), (withRecords.RecordCount, withRecords.PendingCount));
        Assert.Equal(0, empty.RecordCount);
        // Names clash without regard to case: "staff" is refused because the source is now called
        // "Staff".
        await Assert.ThrowsAsync<ValidationException>(() => projects.DuplicateAsync(id, "staff", false));

        // DeleteAsync writes a backup file under the backups folder and returns its path;
        // afterwards the project row and its folder are gone.
        var backup = await projects.DeleteAsync(id);
        Assert.True(File.Exists(backup));
        Assert.StartsWith(host.Paths.BackupsDir, backup);
        Assert.Null(await projects.GetAsync(id));
        Assert.False(Directory.Exists(host.Paths.ProjectDir(id)));
        // The two duplicates survive the deletion of their source.
        Assert.Equal(2, (await projects.ListAsync()).Count);
    }

    [Fact]
    public async Task Import_inserts_then_updates_or_skips_existing_ids()
    {
        using var host = await DataHost.StartAsync();
        var records = host.Get<IRecordService>();
        var id = await host.ProjectAsync();

        // The date "01/02/1990" is read day first and stored in ISO form as "1990-02-01".
        var first = await host.ImportAsync(id, DuplicatePolicy.Update, ["E1", "Ann", "01/02/1990"], ["E2", "Bo", ""]);
        Assert.Equal((2, 0), (first.Inserted, first.Updated));
        var e1 = (await records.QueryAsync(new RecordQuery(id, "E1"))).Items.Single();
        Assert.Equal("1990-02-01", e1.Fields["born"]);
        await records.SetStatusAsync([e1.Id], RecordPrintStatus.Printed);

        // A changed printed card needs a reprint; a new id is inserted.
        var update = await host.ImportAsync(id, DuplicatePolicy.Update, ["e1", "Ann Lee", "01/02/1990"], ["E3", "Cy", ""]);
        // "e1" matched the existing "E1", so external ids are compared without regard to case;
        // that row counts as updated and E3 as inserted.
        Assert.Equal((1, 1), (update.Inserted, update.Updated));
        e1 = (await records.GetAsync(e1.Id))!;
        Assert.Equal(("Ann Lee", RecordPrintStatus.ReprintRequired), (e1.DisplayName, e1.PrintStatus));

        // With Skip, the existing E2 is left untouched and only E4 is inserted, bringing the total
        // to four while E2 keeps the name "Bo".
        var skip = await host.ImportAsync(id, DuplicatePolicy.Skip, ["E2", "Changed", ""], ["E4", "Di", ""]);
        Assert.Equal((1, 0, 1), (skip.Inserted, skip.Updated, skip.Skipped));
        Assert.Equal(4, (await records.QueryAsync(new RecordQuery(id))).Total);
        Assert.Equal("Bo", (await records.QueryAsync(new RecordQuery(id, "E2"))).Items.Single().DisplayName);
    }

    [Fact]
    public async Task Records_are_searched_filtered_edited_and_given_a_status()
    {
        using var host = await DataHost.StartAsync();
        var records = host.Get<IRecordService>();
        var id = await host.ProjectAsync();
        // X_3 is the only external id with an underscore in it, which the "_" search below relies
        // on.
        await host.ImportAsync(id, DuplicatePolicy.Update, ["E1", "Ann", ""], ["E2", "Bo", ""], ["X_3", "Cy", ""]);

        // Search ignores case: "ann" finds the record named Ann.
        Assert.Equal(["E1"], (await records.QueryAsync(new RecordQuery(id, "ann"))).Items.Select(r => r.ExternalId));
        // "_" is matched literally, not as a wildcard.
        Assert.Equal(["X_3"], (await records.QueryAsync(new RecordQuery(id, "_"))).Items.Select(r => r.ExternalId));

        var e2 = (await records.QueryAsync(new RecordQuery(id, "E2"))).Items.Single();
        // A field value that does not parse as a date is refused, and the message says so.
        var bad = await Assert.ThrowsAsync<ValidationException>(() =>
            records.UpdateAsync(e2.Id, "Bo", new Dictionary<string, string?> { ["born"] = "not a date" }));
        Assert.Contains("not a recognised date", bad.Message);
        // Field keys are matched without regard to case: "BORN" updates the stored "born" field.
        await records.UpdateAsync(e2.Id, "Bob", new Dictionary<string, string?> { ["BORN"] = "1999-12-31" });
        Assert.Equal("1999-12-31", (await records.GetAsync(e2.Id))!.Fields["born"]);

        await records.SetStatusAsync([e2.Id], RecordPrintStatus.Submitted);
        Assert.Equal(["E2"], (await records.QueryAsync(new RecordQuery(id, Status: RecordStatusFilter.Submitted))).Items.Select(r => r.ExternalId));
        // Pending covers E1 and X_3 only, because E2 is now Submitted.
        Assert.Equal(2, (await records.QueryAsync(new RecordQuery(id, Status: RecordStatusFilter.Pending))).Total);
        // A card already sent to the printer that changes needs a reprint.
        await records.UpdateAsync(e2.Id, "Bobby", new Dictionary<string, string?>());
        Assert.Equal(RecordPrintStatus.ReprintRequired, (await records.GetAsync(e2.Id))!.PrintStatus);
    }

    [Fact]
    public async Task Photos_are_applied_into_the_project_and_cleared()
    {
        using var host = await DataHost.StartAsync();
        var records = host.Get<IRecordService>();
        var photos = host.Get<IPhotoService>();
        var id = await host.ProjectAsync();
        await host.ImportAsync(id, DuplicatePolicy.Update, ["E1", "Ann", ""], ["E2", "Bo", ""]);
        var rows = (await records.QueryAsync(new RecordQuery(id))).Items;
        // A file with a .jpg name but text content makes the apply step fail for E2 while E1
        // succeeds.
        File.WriteAllText(host.File("fake.jpg"), "not an image");

        // host.Png writes a real image; as the checks below show, the copy stored in the project
        // gets a .png extension whatever the source file was called.
        var result = await photos.ApplyMatchesAsync(id,
            [new PhotoMatch(rows[0].Id, "E1", host.Png("E1.jpg")), new PhotoMatch(rows[1].Id, "E2", host.File("fake.jpg"))],
            copyIntoProject: true);
        Assert.Equal((1, 1), (result.Assigned, result.Failed));
        var stored = (await records.GetAsync(rows[0].Id))!.PhotoPath!;
        Assert.StartsWith("Photos/", stored);
        Assert.EndsWith(".png", stored);
        // ResolvePath turns the stored relative path into a full path under the project folder.
        var file = photos.ResolvePath(id, stored)!;
        Assert.True(File.Exists(file));
        // Only E2, whose photo failed, is left under the missing-photo filter.
        Assert.Equal(["E2"], (await records.QueryAsync(new RecordQuery(id, Status: RecordStatusFilter.MissingPhoto))).Items.Select(r => r.ExternalId));

        // Clearing removes both the stored path and the copied file.
        await photos.ClearAsync(rows[0].Id);
        Assert.Null((await records.GetAsync(rows[0].Id))!.PhotoPath);
        Assert.False(File.Exists(file));

        // A copy the system refuses to delete (an immutable file) stays behind; the clear still
        // succeeds.
        await photos.AssignAsync(rows[1].Id, host.Png("E2.png"), copyIntoProject: true);
        var locked = photos.ResolvePath(id, (await records.GetAsync(rows[1].Id))!.PhotoPath!)!;
        // The immutable flag makes the file delete inside ClearAsync fail, and the finally block
        // drops the flag again so the temp folder can be removed afterwards.
        Chattr("+i", locked);
        try { await photos.ClearAsync(rows[1].Id); }
        finally { Chattr("-i", locked); }
        Assert.Null((await records.GetAsync(rows[1].Id))!.PhotoPath);
    }

    /// <summary>
    /// Runs the chattr tool with one flag on one path and fails the test if chattr exits with
    /// anything but 0.
    /// </summary>
    private static void Chattr(string flag, string path)
    {
        using var process = System.Diagnostics.Process.Start("chattr", [flag, path]);
        process.WaitForExit();
        Assert.Equal(0, process.ExitCode);
    }

    [Fact]
    public async Task Project_archive_exports_and_imports_as_a_new_project()
    {
        using var host = await DataHost.StartAsync();
        var records = host.Get<IRecordService>();
        var id = await host.ProjectAsync();
        await host.ImportAsync(id, DuplicatePolicy.Update, ["E1", "Ann", "01/02/1990"], ["E2", "Bo", ""]);
        var e1 = (await records.QueryAsync(new RecordQuery(id, "E1"))).Items.Single();
        await host.Get<IPhotoService>().AssignAsync(e1.Id, host.Png("ann.png"), copyIntoProject: true);
        await records.SetStatusAsync([e1.Id], RecordPrintStatus.Printed);
        await host.Get<ITemplateService>().CreateAsync(new NewTemplateRequest(id, "Front", 85.6, 53.98, CardOrientation.Landscape, false));
        var archives = host.Get<IProjectArchiveService>();

        // The export writes an archive file and returns its path, and importing that file creates
        // a second project beside the first.
        var file = await archives.ExportAsync(id, host.File("staff.yidproj"));
        var restored = await archives.ImportAsync(file);

        // " (2)" is appended because a project with the original name still exists; only one
        // record is pending because E1 was printed before the export.
        Assert.Equal(("Staff 2025 (2)", 2, 1, 1), (restored.Name, restored.RecordCount, restored.TemplateCount, restored.PendingCount));
        var copy = (await records.QueryAsync(new RecordQuery(restored.Id))).Items;
        Assert.Equal(["E1", "E2"], copy.Select(r => r.ExternalId));
        // Print status, fields and the photo file all travel with the archive.
        Assert.Equal(RecordPrintStatus.Printed, copy[0].PrintStatus);
        Assert.Equal("1990-02-01", copy[0].Fields["born"]);
        Assert.True(File.Exists(host.Get<IPhotoService>().ResolvePath(restored.Id, copy[0].PhotoPath!)));
        Assert.Single(await host.Get<ITemplateService>().ListAsync(restored.Id));
        // A PNG given the archive extension is refused as not being an archive.
        await Assert.ThrowsAsync<ValidationException>(() => archives.ImportAsync(host.Png("not-an-archive.yidproj")));
    }
}
