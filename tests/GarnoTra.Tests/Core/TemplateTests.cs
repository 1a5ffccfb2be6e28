/*
 * Covers the card-template core. TemplateSerializer round-trips TemplateDocument through stable
 * JSON, and Placeholders resolve {{key}} fields against a PlaceholderContext. TemplateChecks flags
 * unknown fields and empty codes, and ElementFactory builds an element per tool. LayoutOps aligns,
 * distributes, reorders, copies and deletes elements on one side, and Snapping moves a rectangle
 * onto nearby edges or the grid.
 */
using GarnoTra.Core.Designer;
using GarnoTra.Core.Domain;
using GarnoTra.Core.Templates;

namespace GarnoTra.Tests.Core;

public class TemplateTests
{
    /// <summary>
    /// Builds a two-sided CR80 portrait document: a bold centred name and a record photo on the
    /// front, and a QR code of {{ID}} and a red bar on the back.
    /// </summary>
    internal static TemplateDocument TwoSided()
    {
        var doc = TemplateDocument.Create("Staff", CardSize.Cr80, CardOrientation.Portrait);
        doc.HasBack = true;
        doc.Front.Background.Color = "#102030";
        doc.Front.Elements.Add(new TextElement { Name = "Name", Text = "{{Name}}", X = 2, Y = 40, Width = 40, Height = 6, Bold = true, Align = TextAlign.Center });
        doc.Front.Elements.Add(new ImageElement { Name = "Photo", Source = ImageSource.RecordPhoto, X = 5, Y = 5, Width = 21, Height = 27 });
        doc.Back.Elements.Add(new CodeElement { Name = "QR", Symbology = CodeSymbology.QrCode, Value = "{{ID}}", X = 5, Y = 5, Width = 16, Height = 16 });
        doc.Back.Elements.Add(new ShapeElement { Name = "Bar", Shape = ShapeKind.Rectangle, Fill = "#FF0000", X = 0, Y = 0, Width = 10, Height = 3 });
        return doc;
    }

    [Fact]
    public void Serializer_round_trips_a_two_sided_document_deterministically()
    {
        var doc = TwoSided();
        var json = TemplateSerializer.Serialize(doc);
        var back = TemplateSerializer.Deserialize(json);

        // Serialising the document twice, and serialising its round-tripped copy, all give
        // identical text.
        Assert.Equal(json, TemplateSerializer.Serialize(doc));
        Assert.Equal(json, TemplateSerializer.Serialize(back));
        Assert.True(back.HasBack);
        // Portrait orientation must survive as a height greater than the width.
        Assert.True(back.HeightMm > back.WidthMm);
        Assert.Equal("#102030", back.Front.Background.Color);
        Assert.Equal([typeof(TextElement), typeof(ImageElement)], back.Front.Elements.Select(e => e.GetType()));
        Assert.Equal([typeof(CodeElement), typeof(ShapeElement)], back.Back.Elements.Select(e => e.GetType()));
        Assert.Equal(doc.Front.Elements[0].Id, back.Front.Elements[0].Id);
        Assert.Equal(TextAlign.Center, ((TextElement)back.Front.Elements[0]).Align);
    }

    /// <summary>
    /// Empty text, broken JSON, a zero width and an unknown element $type all surface as
    /// TemplateFormatException.
    /// </summary>
    [Theory]
    [InlineData("")]
    [InlineData("{not json")]
    [InlineData("{\"widthMm\":0,\"heightMm\":50}")]
    [InlineData("{\"widthMm\":85.6,\"heightMm\":54,\"front\":{\"elements\":[{\"$type\":\"hologram\"}]}}")]
    public void Malformed_documents_raise_TemplateFormatException(string json)
        => Assert.Throws<TemplateFormatException>(() => TemplateSerializer.Deserialize(json));

    [Fact]
    public void Placeholders_resolve_with_missing_values_and_empty_text()
    {
        var context = new PlaceholderContext(new Dictionary<string, string?> { ["dept"] = "HR", ["Title"] = "" }, "E1", "Ana");
        // Keys come back in order of appearance, spelled as in the text.
        Assert.Equal(["ID", "Dept"], Placeholders.Keys("{{ID}} / {{Dept}}"));
        // Lookups ignore case. ID and name come from the context's own arguments, and DEPT finds
        // the "dept" field.
        Assert.Equal(new PlaceholderResult("E1 Ana HR", false), Placeholders.Resolve("{{ID}} {{name}} {{DEPT}}", context));
        // An empty value and a missing key both count as empty. Text without placeholders is never
        // all-empty.
        Assert.True(Placeholders.Resolve("{{Title}}{{Missing}}", context).AllEmpty);
        Assert.False(Placeholders.Resolve("Fixed", context).AllEmpty);
        Assert.True(context.TryGet("NAME", out var name) && name == "Ana");
        Assert.False(PlaceholderContext.Empty.TryGet("ID", out _));

        // The card shows EmptyText only when every field in the text is blank.
        var render = new GarnoTra.Rendering.RenderContext { PixelsPerMm = 10, Record = context };
        Assert.Equal("n/a", GarnoTra.Rendering.CardRenderer.ResolveText(new TextElement { Text = "{{Title}}", EmptyText = "n/a" }, render));
        // Dept has a value, so EmptyText is not used even though Title is blank.
        Assert.Equal("HR", GarnoTra.Rendering.CardRenderer.ResolveText(new TextElement { Text = "{{Dept}}{{Title}}", EmptyText = "n/a" }, render));
    }

    [Fact]
    public void Checks_flag_unknown_fields_and_empty_codes()
    {
        var doc = TwoSided();
        ((CodeElement)doc.Back.Elements[0]).Value = "";
        ((TextElement)doc.Front.Elements[0]).Text = "{{Nmae}}";

        var issues = TemplateChecks.Check(doc, ["Dept"]);
        Assert.Contains(issues, i => i.Face == CardFace.Back && i.ElementName == "QR" && i.Severity == CheckSeverity.Error);
        Assert.Contains(issues, i => i.Face == CardFace.Front && i.ElementName == "Name" && i.Message.Contains("Nmae"));
        // The unmodified fixture has no errors with only Dept declared, so {{ID}} and {{Name}}
        // need no declaration.
        Assert.DoesNotContain(TemplateChecks.Check(TwoSided(), ["Dept"]), i => i.Severity == CheckSeverity.Error);
    }

    [Fact]
    public void Element_factory_makes_each_tool()
    {
        var doc = TemplateDocument.Create("T", CardSize.Cr80);
        // Distinct keeps enum members that share a value from being tested twice.
        foreach (var tool in Enum.GetValues<ToolKind>().Distinct())
        {
            var element = ElementFactory.Create(tool, doc, doc.Front, "Dept");
            Assert.True(element.X >= 0 && element.Right() <= doc.WidthMm, tool.ToString());
            doc.Front.Elements.Add(element);
        }
        // Every added element has a distinct name, so the factory must name each one apart from
        // those already on the side.
        Assert.Equal(doc.Front.Elements.Count, doc.Front.Elements.Select(e => e.Name).Distinct().Count());
        Assert.Equal("{{Dept}}", ((TextElement)ElementFactory.Create(ToolKind.Field, doc, doc.Front, "Dept")).Text);
        Assert.Equal(ImageSource.Field, ((ImageElement)ElementFactory.Create(ToolKind.Signature, doc, doc.Front, "Sig")).Source);
        Assert.Equal(ShapeKind.Ellipse, ((ShapeElement)ElementFactory.Create(ToolKind.Ellipse, doc, doc.Front)).Shape);
        Assert.Throws<ArgumentOutOfRangeException>(() => ElementFactory.Create((ToolKind)99, doc, doc.Front));
    }

    [Fact]
    public void Layout_ops_align_distribute_order_and_copy()
    {
        var doc = TemplateDocument.Create("T", CardSize.Cr80);
        var side = doc.Front;
        // Each box starts at X = Y = x and is 10 by 5.
        ShapeElement Box(double x) { var s = new ShapeElement { X = x, Y = x, Width = 10, Height = 5 }; side.Elements.Add(s); return s; }
        var (a, b, c) = (Box(0), Box(10), Box(50));
        Guid[] all = [a.Id, b.Id, c.Id];

        LayoutOps.Align(side, all, AlignMode.Top, doc.Size);
        Assert.All(side.Elements, e => Assert.Equal(0, e.Y, 6));
        b.X = 5;
        LayoutOps.Distribute(side, all, horizontal: true);
        // a spans 0 to 10 and c spans 50 to 60. The 30 mm of free space splits into two 15 mm
        // gaps, which places b at 10 + 15 = 25.
        Assert.Equal(25, b.X, 6);

        LayoutOps.BringToFront(side, [a.Id]);
        Assert.Same(a, side.Elements[^1]);
        LayoutOps.SendBackward(side, [a.Id]);
        // SendBackward moves one step, from last to second-to-last.
        Assert.Same(a, side.Elements[^2]);
        LayoutOps.SendToBack(side, [c.Id]);
        Assert.Same(c, side.Elements[0]);

        var pasted = LayoutOps.Paste(side, LayoutOps.Copy(side, [b.Id]));
        Assert.Single(pasted);
        // The pasted copy gets a new ID, and text that is not copied elements pastes nothing.
        Assert.NotEqual(b.Id, pasted[0]);
        Assert.Equal(4, side.Elements.Count);
        Assert.Empty(LayoutOps.Paste(side, "not elements"));
        LayoutOps.Delete(side, pasted);
        Assert.Equal(3, side.Elements.Count);
    }

    [Fact]
    public void Snapping_prefers_edges_then_grid()
    {
        var card = CardSize.Cr80;
        var toEdge = Snapping.SnapMove(new RectMm(75.3, 10.2, 10, 5), [], card, new SnapOptions());
        // The right edge at 85.3 lies near the card edge at 85.6, so X moves to 75.6 and a
        // vertical guide marks 85.6.
        Assert.Equal(75.6, toEdge.X, 6);
        Assert.Contains(toEdge.Guides, g => g.IsVertical && Math.Abs(g.PositionMm - 85.6) < 1e-6);
        // No edge lies near Y, so it falls back to the grid at 10.
        Assert.Equal(10, toEdge.Y, 6);

        var toOther = Snapping.SnapMove(new RectMm(30.4, 20, 10, 5), [new RectMm(40.6, 0, 5, 5)], card, new SnapOptions(SnapToGrid: false));
        // With the grid off, the right edge at 40.4 snaps to the other box's left edge at 40.6.
        Assert.Equal(30.6, toOther.X, 6);
    }
}

internal static class ElementExtensions
{
    /// <summary>
    /// Gives the right edge in the same millimetre units as WidthMm, for the bounds check.
    /// </summary>
    public static double Right(this CardElement e) => e.X + e.Width;
}
