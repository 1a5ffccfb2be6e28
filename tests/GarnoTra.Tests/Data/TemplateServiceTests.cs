/*
 * Checks the template service against a DataHost: validation on create, version-checked saves,
 * rename, duplicate and delete, and importing image assets into a project. SaveAsync takes the
 * version the caller loaded and returns a new one. Saving again with the old version throws
 * ConcurrencyException, so a stale copy cannot overwrite a newer save. After the host clock moves
 * one minute, the returned version equals the clock's time. The asset test also checks that
 * ResolveProjectFile refuses a path that climbs out of the project folder, one that reaches a
 * sibling folder whose name starts with the project's, and an absolute path.
 */
using GarnoTra.Core.Domain;
using GarnoTra.Core.Services;
using GarnoTra.Core.Templates;

namespace GarnoTra.Tests.Data;

public class TemplateServiceTests
{
    [Fact]
    public async Task Template_is_created_saved_against_its_version_renamed_duplicated_and_deleted()
    {
        using var host = await DataHost.StartAsync();
        var templates = host.Get<ITemplateService>();
        var projectId = await host.ProjectAsync();
        // A blank name and a zero width are both refused.
        await Assert.ThrowsAsync<ValidationException>(() => templates.CreateAsync(new(projectId, " ", 85.6, 53.98, CardOrientation.Landscape, false)));
        await Assert.ThrowsAsync<ValidationException>(() => templates.CreateAsync(new(projectId, "Big", 0, 53.98, CardOrientation.Landscape, false)));

        // Portrait orientation swaps the sides given: 85.6 by 53.98 comes back as width 53.98 and
        // height 85.6.
        var created = await templates.CreateAsync(new(projectId, "Badge", 85.6, 53.98, CardOrientation.Portrait, true));
        Assert.Equal((53.98, 85.6, CardOrientation.Portrait, true, 0), (created.WidthMm, created.HeightMm, created.Orientation, created.HasBack, created.ElementCount));

        var loaded = (await templates.GetAsync(created.Id))!;
        // One element on each face gives the element count of 2 checked after the rename.
        loaded.Document.Front.Elements.Add(new TextElement { Text = "{{name}}" });
        loaded.Document.Back.Elements.Add(new TextElement { Text = "{{id}}" });
        // The clock has not moved since the create: the new version must still differ.
        var v2 = await templates.SaveAsync(created.Id, loaded.Document, loaded.Version);
        Assert.True(v2 > loaded.Version);
        // The version read before the save is now stale, so a second save with it throws.
        await Assert.ThrowsAsync<ConcurrencyException>(() => templates.SaveAsync(created.Id, loaded.Document, loaded.Version));

        await templates.RenameAsync(created.Id, "Visitor badge");
        var renamed = (await templates.GetAsync(created.Id))!;
        // Renaming leaves the version at v2 and keeps both elements.
        Assert.Equal(("Visitor badge", v2, 2), (renamed.Summary.Name, renamed.Version, renamed.Summary.ElementCount));
        host.Clock.UtcNow = host.Clock.UtcNow.AddMinutes(1);
        Assert.Equal(host.Clock.UtcNow, await templates.SaveAsync(created.Id, renamed.Document, v2));

        var copy = await templates.DuplicateAsync(created.Id, "Copy");
        Assert.Equal(["Copy", "Visitor badge"], (await templates.ListAsync(projectId)).Select(t => t.Name));
        // The duplicate carries both elements of its source.
        Assert.Equal(2, copy.ElementCount);
        // Deleting the source leaves the duplicate in place.
        await templates.DeleteAsync(created.Id);
        Assert.Null(await templates.GetAsync(created.Id));
        Assert.Equal(["Copy"], (await templates.ListAsync(projectId)).Select(t => t.Name));
    }

    [Fact]
    public async Task Assets_are_copied_into_the_project_and_paths_outside_it_refused()
    {
        using var host = await DataHost.StartAsync();
        var templates = host.Get<ITemplateService>();
        var projectId = await host.ProjectAsync();
        File.WriteAllText(host.File("logo.png"), "text, not an image");
        // Content is checked, not the extension: a text file named .png is refused.
        await Assert.ThrowsAsync<ValidationException>(() => templates.ImportAssetAsync(projectId, host.File("logo.png")));

        var first = await templates.ImportAssetAsync(projectId, host.Png("logo.jpg"));
        var second = await templates.ImportAssetAsync(projectId, host.Png("logo.jpg"));
        // The copy is stored under Assets with a .png extension whatever the source name, and a
        // second import of the same name gets a "-2" suffix.
        Assert.Equal(("Assets/logo.png", "Assets/logo-2.png"), (first, second));
        var resolved = templates.ResolveProjectFile(projectId, first);
        Assert.True(File.Exists(resolved));
        Assert.StartsWith(host.Paths.ProjectDir(projectId), resolved);

        // Climbing two levels up out of the project folder must throw.
        Assert.ThrowsAny<Exception>(() => templates.ResolveProjectFile(projectId, "../../garnotra.db"));
        // This path lands in a sibling folder named like the project folder plus "x"; a plain
        // string-prefix check would let it through, so it must throw as well.
        Assert.ThrowsAny<Exception>(() => templates.ResolveProjectFile(projectId, "Assets/../../" + Path.GetFileName(host.Paths.ProjectDir(projectId)) + "x/a.png"));
        // An absolute path, here the database file, is refused too.
        Assert.ThrowsAny<Exception>(() => templates.ResolveProjectFile(projectId, host.Paths.DatabaseFile));
    }
}
