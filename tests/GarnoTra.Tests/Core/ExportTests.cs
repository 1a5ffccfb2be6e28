/*
 * Checks the print-export helpers. SheetLayout places cards of a given size in millimetres on a
 * sheet, choosing orientation, grid, crop marks and mirrored back positions. FileNaming validates
 * a name pattern and strips unsafe characters, and UniqueFileNames numbers names that clash with
 * files already on disk.
 */
using GarnoTra.Core.Export;

namespace GarnoTra.Tests.Core;

public class ExportTests
{
    [Fact]
    public void Sheet_layout_fits_cr80_cards_on_a4_and_letter()
    {
        var a4 = SheetLayout.Compute(85.6, 53.98, SheetOptions.Default);
        // Three by three in landscape beats two by four in portrait.
        Assert.Equal((297.0, 210.0, true), (a4.PaperWidthMm, a4.PaperHeightMm, a4.Landscape));
        Assert.Equal((3, 3, 9), (a4.Columns, a4.Rows, a4.PerSheet));
        Assert.NotEmpty(a4.CropMarks);
        // Backs mirror left to right: slot 0's back sits where the last column's front is.
        Assert.Equal(a4.Slots[2].X, a4.BackSlot(0).X, 6);
        Assert.Equal(a4.Slots[0].Y, a4.BackSlot(0).Y, 6);

        // This is a portrait card on Letter with crop marks off. 215.9 mm is the short side of the
        // sheet whichever way it is turned.
        var letter = SheetLayout.Compute(53.98, 85.6, SheetOptions.Default with { Paper = PaperKind.Letter, CropMarks = false });
        Assert.Equal(215.9, Math.Min(letter.PaperWidthMm, letter.PaperHeightMm), 6);
        Assert.Empty(letter.CropMarks);
        Assert.True(letter.PerSheet >= 6);

        // A 300 mm square card fits on no sheet and is a validation error. A zero width is an
        // argument error instead.
        Assert.Throws<ExportValidationException>(() => SheetLayout.Compute(300, 300, SheetOptions.Default));
        Assert.Throws<ArgumentOutOfRangeException>(() => SheetLayout.Compute(0, 50, SheetOptions.Default));
    }

    [Fact]
    public void File_names_are_validated_sanitized_and_unique()
    {
        Assert.Null(FileNaming.Validate("{{ID}}_{{Dept}}", ["Dept"]));
        Assert.Contains("{{Dpt}}", FileNaming.Validate("{{ID}}_{{Dpt}}", ["Dept"]));
        Assert.NotNull(FileNaming.Validate("cards", ["Dept"]));
        Assert.Equal("a_b_c", FileNaming.Sanitize("a/b:c", "card"));
        Assert.Equal("card", FileNaming.Sanitize(" ?? ", "card"));

        using var dir = new TempDir();
        File.WriteAllText(dir.File("E1.png"), "");
        var names = new UniqueFileNames(dir.Path);
        // E1.png already exists, so the first name gets (2) and the next gets (3). Names already
        // handed out are remembered as well as files on disk.
        Assert.Equal(dir.File("E1 (2).png"), names.Next("E1", ".png"));
        Assert.Equal(dir.File("E1 (3).png"), names.Next("E1", ".png"));
        Assert.Equal(dir.File("E2.png"), names.Next("E2", ".png"));
    }
}
