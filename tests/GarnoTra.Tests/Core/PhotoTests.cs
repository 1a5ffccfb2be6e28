/*
 * Tests image detection and photo matching. ImageFileInspector judges format and validity from a
 * file's bytes. PhotoMatcher.ScanFolder lists candidate image files, and PhotoMatcher.Match pairs
 * records with files by record ID, by photo column or by a named field. Results are sorted into
 * matches, missing, invalid and ambiguous.
 */
using GarnoTra.Core.Photos;

namespace GarnoTra.Tests.Core;

public class PhotoTests
{
    /// <summary>
    /// These are the byte contents the tests below expect the inspector to report as png and jpeg.
    /// </summary>
    internal static readonly byte[] Png = [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 0, 0, 0, 13];
    internal static readonly byte[] Jpeg = [0xFF, 0xD8, 0xFF, 0xE0, 0, 16];

    [Fact]
    public void Images_are_recognised_by_content_not_name()
    {
        using var dir = new TempDir();
        File.WriteAllBytes(dir.File("real.dat"), Png);
        File.WriteAllBytes(dir.File("photo.jpg"), Png);
        File.WriteAllBytes(dir.File("jpeg.png"), Jpeg);
        File.WriteAllText(dir.File("text.jpg"), "hello world");
        File.WriteAllBytes(dir.File("empty.png"), []);

        // The extension is ignored and the format comes from the content.
        Assert.Equal("png", ImageFileInspector.Check(dir.File("photo.jpg")).Format);
        Assert.Equal("jpeg", ImageFileInspector.Check(dir.File("jpeg.png")).Format);
        Assert.True(ImageFileInspector.Check(dir.File("real.dat")).IsValid);
        Assert.False(ImageFileInspector.Check(dir.File("text.jpg")).IsValid);
        Assert.NotNull(ImageFileInspector.Check(dir.File("empty.png")).Problem);
    }

    [Fact]
    public void Photos_match_by_each_strategy()
    {
        using var dir = new TempDir();
        Directory.CreateDirectory(dir.File("sub"));
        File.WriteAllBytes(dir.File("E1.jpg"), Jpeg);
        File.WriteAllBytes(dir.File("ana-pic.png"), Png);
        File.WriteAllBytes(dir.File("B7.jpg"), Jpeg);
        File.WriteAllBytes(dir.File("B7.png"), Png);
        File.WriteAllText(dir.File("E3.jpg"), "broken");
        File.WriteAllBytes(dir.File("sub/E2.jpg"), Jpeg);
        File.WriteAllText(dir.File("readme.txt"), "x");

        var e1 = new PhotoMatchCandidate(Guid.NewGuid(), "E1", "ana-pic.png", new Dictionary<string, string> { ["Badge"] = "B7" });
        var e2 = new PhotoMatchCandidate(Guid.NewGuid(), "E2", null, new Dictionary<string, string> { ["Badge"] = "ana-pic" });
        var e3 = new PhotoMatchCandidate(Guid.NewGuid(), "E3", "C:\\photos\\ana-pic", new Dictionary<string, string>());

        var top = PhotoMatcher.ScanFolder(dir.Path);
        // readme.txt is skipped, but the broken E3.jpg is still listed, which gives five files.
        // Recursion adds sub/E2.jpg.
        Assert.Equal(5, top.Count);
        Assert.Equal(6, PhotoMatcher.ScanFolder(dir.Path, recursive: true).Count);

        var byId = PhotoMatcher.Match([e1, e2, e3], top, PhotoMatchStrategy.ByRecordId);
        Assert.Equal(["E1"], byId.Matches.Select(m => m.ExternalId));
        // E2's file sits in the subfolder, and E3 has only the unreadable file, which lands in
        // Invalid.
        Assert.Equal(["E2", "E3"], byId.Missing.Select(m => m.ExternalId));
        Assert.Single(byId.Invalid);

        var byColumn = PhotoMatcher.Match([e1, e2, e3], top, PhotoMatchStrategy.ByPhotoColumn);
        // The folder and extension are dropped from the photo value, so e3's path still finds
        // ana-pic.png. e2 has no photo value.
        Assert.Equal(["E1", "E3"], byColumn.Matches.Select(m => m.ExternalId));

        var byField = PhotoMatcher.Match([e1, e2, e3], top, PhotoMatchStrategy.ByField, "Badge");
        Assert.Equal("E2", byField.Matches.Single().ExternalId);
        // e1's badge B7 hits both B7.jpg and B7.png, so it is ambiguous instead of matched.
        Assert.Equal("E1", byField.Ambiguous.Single().ExternalId);
        Assert.Throws<ArgumentException>(() => PhotoMatcher.Match([e1], top, PhotoMatchStrategy.ByField));
    }
}
