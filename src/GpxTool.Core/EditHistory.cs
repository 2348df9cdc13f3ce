namespace GpxTool.Core;

/// <summary>
/// The undo stack: every step taken, and how to take it back and make it again.
///
/// A step is an edit of tracks - kept as the tracks' points and marks before and after it, so
/// that undo and redo put those back rather than work the edit out again - or an edit that
/// brings its own undo and redo, or a mark: a step that changes no file, such as entering
/// solo, kept so that an undo walks back through it like any other.
/// </summary>
public sealed class EditHistory
{
    private sealed record Step(string Action, Action Undo, Action Redo, object? Tag, object? Token, bool IsMark);

    private readonly List<Step> _done = [];
    private readonly List<Step> _undone = [];

    public bool CanUndo => _done.Count > 0;

    public bool CanRedo => _undone.Count > 0;

    /// <summary>The name of the step an undo would take back.</summary>
    public string? UndoAction => Last(_done)?.Action;

    /// <summary>The name of the step a redo would make again.</summary>
    public string? RedoAction => Last(_undone)?.Action;

    public bool UndoIsMark => Last(_done)?.IsMark ?? false;

    public bool RedoIsMark => Last(_undone)?.IsMark ?? false;

    /// <summary>What the step an undo would take back was given to carry - for the editing
    /// session, the files it acted on.</summary>
    public object? UndoTag => Last(_done)?.Tag;

    public object? RedoTag => Last(_undone)?.Tag;

    /// <summary>The token of the mark an undo would take back; null for an edit.</summary>
    public object? UndoToken => Last(_done)?.Token;

    /// <summary>
    /// Makes an edit of the given tracks and keeps it: their points and marks as they were
    /// before it and as it left them.
    /// </summary>
    public void Do(string action, IReadOnlyList<Track> tracks, Action edit, object? tag)
    {
        var before = Snapshot(tracks);
        edit();
        var after = Snapshot(tracks);
        Push(new Step(action, () => Restore(before), () => Restore(after), tag, null, false));
    }

    /// <summary>Makes an edit that brings its own undo, and keeps it; a redo runs the edit again.</summary>
    public void Do(string action, Action undo, Action redo, object? tag)
    {
        redo();
        Push(new Step(action, undo, redo, tag, null, false));
    }

    /// <summary>Takes a step that changes no file, known by its token.</summary>
    public void Mark(object token, string action, Action undo, Action redo)
    {
        redo();
        Push(new Step(action, undo, redo, null, token, true));
    }

    /// <summary>
    /// Drops the last step, without taking it back, where it is the mark of that token - a step
    /// nothing followed is not worth the stack an undo would walk. What was undone before it
    /// cannot be redone after.
    /// </summary>
    public bool DropLast(object token)
    {
        if (token is null || !ReferenceEquals(UndoToken, token)) return false;
        _done.RemoveAt(_done.Count - 1);
        _undone.Clear();
        return true;
    }

    /// <summary>Whether a step of that token is still there to be undone.</summary>
    public bool Holds(object token) => _done.Any(s => ReferenceEquals(s.Token, token));

    /// <summary>Takes the last step back as if it had never been made: nothing is left to redo of it.</summary>
    public bool Forget()
    {
        if (Pop(_done) is not { } step) return false;
        step.Undo();
        return true;
    }

    public void Undo()
    {
        if (Pop(_done) is not { } step) return;
        step.Undo();
        _undone.Add(step);
    }

    public void Redo()
    {
        if (Pop(_undone) is not { } step) return;
        step.Redo();
        _done.Add(step);
    }

    private void Push(Step step)
    {
        _done.Add(step);
        _undone.Clear();
    }

    private static Step? Last(List<Step> steps) => steps.Count > 0 ? steps[^1] : null;

    private static Step? Pop(List<Step> steps)
    {
        var last = Last(steps);
        if (last is not null) steps.RemoveAt(steps.Count - 1);
        return last;
    }

    /// <summary>The tracks as they are: their lists of points, which no edit changes in place,
    /// and their marks.</summary>
    private static List<(Track Track, IReadOnlyList<TrackPoint> Points, VariantMark? Variant)> Snapshot(IReadOnlyList<Track> tracks) =>
        [.. tracks.Distinct().Select(t => (t, t.Points, t.Variant))];

    private static void Restore(List<(Track Track, IReadOnlyList<TrackPoint> Points, VariantMark? Variant)> snapshot)
    {
        foreach (var (track, points, variant) in snapshot)
        {
            track.ReplaceAll(points);
            track.Variant = variant;
        }
    }
}
