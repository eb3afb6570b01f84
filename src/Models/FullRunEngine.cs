/*
 * Tracks progress through a full run's ordered plan of test subjects. A done flag is kept for each
 * component, the cursor sits at the first unfinished one, and an optional active index marks the
 * component under way. Start opens a session with a fresh upper-case GUID, and Resume rebuilds one
 * with the first N components marked done. Callers call BeginComponent, then ComponentSaved with
 * the matching code, or Exit to abandon the active component.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace QuadeLia.Models;

public sealed class FullRunEngine
{
    public string SessionId { get; private set; }
    public FullRunKind Kind { get; private set; }
    public int? ActiveIndex { get; private set; }
    public IReadOnlyList<TestSubject> Plan => _plan;
    public IReadOnlyList<bool> Done => _done;
    public bool IsActive => ActiveIndex.HasValue;
    public int TotalCount => _plan.Count;
    public int CompletedCount => _done.Count(d => d);
    /// <summary>
    /// Done flags [true, false, true] give a cursor of 1, and all flags true give the plan length,
    /// which marks the run complete.
    /// </summary>
    public int Cursor => _done.FindIndex(d => !d) is var c && c >= 0 ? c : _done.Count;
    public bool IsComplete => Cursor >= _plan.Count;
    public TestSubject? CurrentComponent => ActiveIndex is { } i && i >= 0 && i < _plan.Count ? _plan[i] : null;

    private readonly List<TestSubject> _plan = new();
    private readonly List<bool> _done = new();

    private FullRunEngine(string sessionId, FullRunKind kind, IEnumerable<TestSubject> plan, int completedCount)
    {
        SessionId = sessionId;
        Kind = kind;
        _plan.AddRange(plan);
        foreach (var _ in _plan) _done.Add(false);
        // The resume count is clamped to the plan, so -2 becomes 0 and 10 becomes 5 for a
        // five-component plan, and only that prefix is marked done.
        var n = Math.Max(0, Math.Min(completedCount, _plan.Count));
        for (var i = 0; i < n; i++) _done[i] = true;
    }

    public static FullRunEngine Start(FullRunKind kind)
    {
        var id = Guid.NewGuid().ToString().ToUpperInvariant();
        return new FullRunEngine(id, kind, FullRunPlan.Components(kind), 0);
    }

    public static FullRunEngine Resume(string sessionId, FullRunKind kind, int completedCount)
    {
        return new FullRunEngine(sessionId, kind, FullRunPlan.Components(kind), completedCount);
    }

    public void BeginComponent()
    {
        var c = Cursor;
        // Once every component is done, nothing becomes active.
        ActiveIndex = c < _plan.Count ? c : null;
    }

    public bool ComponentSaved(TestSubject code)
    {
        if (ActiveIndex is not { } i || i < 0 || i >= _plan.Count) return false;
        // Saving a code other than the active one returns false and leaves all state unchanged.
        if (_plan[i] != code) return false;
        _done[i] = true;
        ActiveIndex = null;
        return true;
    }

    public void Exit() => ActiveIndex = null;

    /// <summary>
    /// A subject is locked only while it is the active component.
    /// </summary>
    public bool IsLocked(TestSubject code)
    {
        if (ActiveIndex is not { } i || i < 0 || i >= _plan.Count) return false;
        return _plan[i] == code;
    }
}
