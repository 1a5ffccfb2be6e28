namespace GarnoTra.App.ViewModels.Designer;

/// <summary>
/// Snapshot undo / redo for the designer: each step keeps the document JSON from before the change.
/// Steps recorded with the same coalesce key merge into one until <see cref="Seal"/> is called.
/// </summary>
public sealed class UndoHistory(int capacity)
{
    private sealed record Step(string Json, string Label, string? CoalesceKey);

    private readonly LinkedList<Step> _undo = new();
    private readonly Stack<Step> _redo = new();
    private bool _sealed = true;

    public event EventHandler? Changed;

    public bool CanUndo => _undo.Count > 0;
    public bool CanRedo => _redo.Count > 0;
    public string? UndoLabel => _undo.Last?.Value.Label;
    public string? RedoLabel => _redo.TryPeek(out var step) ? step.Label : null;

    public void Clear()
    {
        _undo.Clear();
        _redo.Clear();
        _sealed = true;
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Ends the current step, so the next record starts a new one even with the same key.</summary>
    public void Seal() => _sealed = true;

    /// <summary>Records a change; <paramref name="beforeJson"/> is the document before it.</summary>
    public void Record(string beforeJson, string label, string? coalesceKey = null)
    {
        _redo.Clear();
        // A step that continues the last unsealed one with the same key keeps that step's "before".
        var merges = !_sealed && coalesceKey is not null && _undo.Last?.Value.CoalesceKey == coalesceKey;
        if (!merges)
        {
            _undo.AddLast(new Step(beforeJson, label, coalesceKey));
            if (_undo.Count > capacity)
                _undo.RemoveFirst();
        }
        _sealed = coalesceKey is null;
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>The document to restore, or null when there is nothing to undo.</summary>
    public string? Undo(string currentJson)
    {
        if (_undo.Last is not { } node)
            return null;
        _undo.RemoveLast();
        _redo.Push(node.Value with { Json = currentJson });
        _sealed = true;
        Changed?.Invoke(this, EventArgs.Empty);
        return node.Value.Json;
    }

    /// <summary>The document to restore, or null when there is nothing to redo.</summary>
    public string? Redo(string currentJson)
    {
        if (!_redo.TryPop(out var step))
            return null;
        _undo.AddLast(step with { Json = currentJson });
        _sealed = true;
        Changed?.Invoke(this, EventArgs.Empty);
        return step.Json;
    }
}
