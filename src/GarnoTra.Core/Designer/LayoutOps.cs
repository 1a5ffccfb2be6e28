using GarnoTra.Core.Domain;
using GarnoTra.Core.Templates;

namespace GarnoTra.Core.Designer;

/// <summary>
/// Edits on a selection of elements of one side. Ids not on the side are ignored. Moves (nudge,
/// align, distribute) leave locked elements where they are; positions are rounded to 0.0001 mm so
/// repeated steps do not collect floating-point noise.
/// </summary>
public static class LayoutOps
{
    /// <summary>How far a duplicate or a paste onto the same spot is offset, in millimetres.</summary>
    private const double CascadeMm = 2;

    public static void Delete(CardSide side, IReadOnlyCollection<Guid> ids)
    {
        var set = ids.ToHashSet();
        side.Elements.RemoveAll(e => set.Contains(e.Id));
    }

    /// <summary>Copies of the elements, offset and placed on top; returns the new ids in layer order.</summary>
    public static IReadOnlyList<Guid> Duplicate(CardSide side, IReadOnlyCollection<Guid> ids) =>
        AddCopies(side, Selected(side, ids).Select(TemplateSerializer.Clone).ToList());

    /// <summary>The elements as clipboard text, in layer order.</summary>
    public static string Copy(CardSide side, IReadOnlyCollection<Guid> ids) =>
        TemplateSerializer.SerializeElements(Selected(side, ids));

    /// <summary>
    /// Adds the elements of clipboard text made by <see cref="Copy"/>; any other text adds nothing.
    /// Returns the new ids.
    /// </summary>
    public static IReadOnlyList<Guid> Paste(CardSide side, string? text)
    {
        var elements = TemplateSerializer.DeserializeElements(text);
        return elements is null || elements.Count == 0 ? [] : AddCopies(side, elements);
    }

    public static void Nudge(CardSide side, IReadOnlyCollection<Guid> ids, double dx, double dy)
    {
        foreach (var e in Movable(side, ids))
            MoveBy(e, dx, dy);
    }

    /// <summary>
    /// Lines the elements up by their rotated outlines: a single element against the card, several
    /// against the box around all of them.
    /// </summary>
    public static void Align(CardSide side, IReadOnlyCollection<Guid> ids, AlignMode mode, CardSize card)
    {
        var selected = Selected(side, ids);
        if (selected.Count == 0) return;
        var target = selected.Count == 1
            ? new RectMm(0, 0, card.WidthMm, card.HeightMm)
            : RectMm.Union(selected.Select(RectMm.RotatedBounds));

        foreach (var e in selected.Where(e => !e.Locked))
        {
            var b = RectMm.RotatedBounds(e);
            var (dx, dy) = mode switch
            {
                AlignMode.Left => (target.X - b.X, 0d),
                AlignMode.Center => (target.CenterX - b.CenterX, 0d),
                AlignMode.Right => (target.Right - b.Right, 0d),
                AlignMode.Top => (0d, target.Y - b.Y),
                AlignMode.Middle => (0d, target.CenterY - b.CenterY),
                AlignMode.Bottom => (0d, target.Bottom - b.Bottom),
                _ => (0d, 0d),
            };
            MoveBy(e, dx, dy);
        }
    }

    /// <summary>
    /// Spaces three or more elements evenly between the outermost two, which stay where they are:
    /// the gaps between neighbouring outlines come out equal.
    /// </summary>
    public static void Distribute(CardSide side, IReadOnlyCollection<Guid> ids, bool horizontal)
    {
        var items = Movable(side, ids)
            .Select(e => (Element: e, Bounds: RectMm.RotatedBounds(e)))
            .OrderBy(x => horizontal ? x.Bounds.X : x.Bounds.Y)
            .ThenBy(x => horizontal ? x.Bounds.CenterX : x.Bounds.CenterY)
            .ToList();
        if (items.Count < 3) return;

        double Start(RectMm r) => horizontal ? r.X : r.Y;
        double Size(RectMm r) => horizontal ? r.Width : r.Height;

        var first = items[0].Bounds;
        var last = items[^1].Bounds;
        var span = Start(last) + Size(last) - Start(first);
        var gap = (span - items.Sum(x => Size(x.Bounds))) / (items.Count - 1);

        var position = Start(first) + Size(first) + gap;
        foreach (var (element, bounds) in items.Skip(1).SkipLast(1))
        {
            var shift = position - Start(bounds);
            if (horizontal) MoveBy(element, shift, 0);
            else MoveBy(element, 0, shift);
            position += Size(bounds) + gap;
        }
    }

    /// <summary>Moves the elements to the top of the side, keeping their order among themselves.</summary>
    public static void BringToFront(CardSide side, IReadOnlyCollection<Guid> ids)
    {
        var moving = Selected(side, ids);
        side.Elements.RemoveAll(moving.Contains);
        side.Elements.AddRange(moving);
    }

    /// <summary>Moves the elements to the bottom of the side, keeping their order among themselves.</summary>
    public static void SendToBack(CardSide side, IReadOnlyCollection<Guid> ids)
    {
        var moving = Selected(side, ids);
        side.Elements.RemoveAll(moving.Contains);
        side.Elements.InsertRange(0, moving);
    }

    /// <summary>Moves each element one layer up, past the next unselected element.</summary>
    public static void BringForward(CardSide side, IReadOnlyCollection<Guid> ids)
    {
        var set = ids.ToHashSet();
        var list = side.Elements;
        // From the top down, so a selected run moves up as a block.
        for (var i = list.Count - 2; i >= 0; i--)
        {
            if (set.Contains(list[i].Id) && !set.Contains(list[i + 1].Id))
                (list[i], list[i + 1]) = (list[i + 1], list[i]);
        }
    }

    /// <summary>Moves each element one layer down, past the next unselected element.</summary>
    public static void SendBackward(CardSide side, IReadOnlyCollection<Guid> ids)
    {
        var set = ids.ToHashSet();
        var list = side.Elements;
        for (var i = 1; i < list.Count; i++)
        {
            if (set.Contains(list[i].Id) && !set.Contains(list[i - 1].Id))
                (list[i], list[i - 1]) = (list[i - 1], list[i]);
        }
    }

    /// <summary>The side's elements with these ids, in layer order (bottom first).</summary>
    private static List<CardElement> Selected(CardSide side, IReadOnlyCollection<Guid> ids)
    {
        var set = ids.ToHashSet();
        return side.Elements.Where(e => set.Contains(e.Id)).ToList();
    }

    private static IEnumerable<CardElement> Movable(CardSide side, IReadOnlyCollection<Guid> ids) =>
        Selected(side, ids).Where(e => !e.Locked);

    private static void MoveBy(CardElement e, double dx, double dy)
    {
        if (dx != 0) e.X = Math.Round(e.X + dx, 4);
        if (dy != 0) e.Y = Math.Round(e.Y + dy, 4);
    }

    /// <summary>
    /// Gives the copies fresh ids and names not yet on the side, moves any that would sit exactly on
    /// an element already there, and puts them on top.
    /// </summary>
    private static IReadOnlyList<Guid> AddCopies(CardSide side, List<CardElement> copies)
    {
        var added = new List<Guid>(copies.Count);
        // The whole group moves by one offset, so it keeps its own arrangement.
        var offset = 0d;
        while (copies.Any(c => side.Elements.Any(o => Math.Abs(o.X - (c.X + offset)) < 0.01 && Math.Abs(o.Y - (c.Y + offset)) < 0.01)))
            offset += CascadeMm;
        foreach (var copy in copies)
        {
            copy.Id = Guid.NewGuid();
            copy.Name = ElementFactory.UniqueName(side, copy.Name);
            MoveBy(copy, offset, offset);
            side.Elements.Add(copy);
            added.Add(copy.Id);
        }
        return added;
    }
}
