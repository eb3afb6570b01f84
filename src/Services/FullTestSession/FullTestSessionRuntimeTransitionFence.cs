using System;

namespace QuadeLia.Services.FullTestSession;

/// <summary>
/// Runtime-lifetime durable fence for session-changing transitions. It is not
/// cleared merely because every current local store is clean throughout a
/// debounce window; callers clear it only when the transition definitively
/// could not have changed the same stable identity/account record. Once a
/// context-capture component has supplied that definitive signal, a throwy or
/// deleting component cannot resume locally or expose its unavailable state.
/// </summary>
internal sealed class FullTestSessionRuntimeTransitionFence
{
    private readonly object _gate = new();
    private bool _fenced;
    /// <summary>
    /// This is default while unfenced; IsOwnerFenced also tests _fenced, so a default uid never
    /// matches.
    /// </summary>
    private FullTestSessionSessionSnapshot _owner;

    public bool IsFenced
    {
        get { lock (_gate) return _fenced; }
    }

    internal bool IsOwnerFenced(string uid)
    {
        lock (_gate)
        {
            return _fenced &&
                string.Equals(_owner.Uid, uid, StringComparison.Ordinal);
        }
    }

    /// <summary>
    /// Atomically permits publication and records the exact current owner the
    /// transition gate captured. This prevents signOut/claim from observing an
    /// incomplete earlier transition and clearing its generic fence underneath
    /// the caller. The caller must pre-capture the owner before changing files.
    /// </summary>
    public bool Begin(IFullTestSessionSessionGate sessions)
    {
        // Capture and Begin are separate steps, and Begin checks IsCurrent again under the lock,
        // so an owner change in between makes it return false.
        return sessions != null &&
            sessions.TryCaptureOwner(out var owner) &&
            Begin(sessions, owner);
    }

    internal bool Begin(
        IFullTestSessionSessionGate sessions,
        FullTestSessionSessionSnapshot owner)
    {
        if (sessions == null || string.IsNullOrWhiteSpace(owner.Uid)) return false;
        lock (_gate)
        {
            // The check and the store happen under one lock, so the fence always records an owner
            // that was current when it was set.
            if (!sessions.IsCurrent(owner)) return false;
            _fenced = true;
            _owner = owner;
            return true;
        }
    }

    public bool IsSameTransition(IFullTestSessionSessionGate sessions)
    {
        if (sessions == null) return false;
        lock (_gate)
        {
            return _fenced && sessions.IsCurrent(_owner);
        }
    }

    /// <summary>
    /// Definitively AND idempotently removes this one transition's local
    /// boundary after the session system can only have changed the same
    /// same-UID identity/profile account. A no-op call cannot authorize the
    /// first uncoordinated local change of a transaction.
    /// </summary>
    public bool TryResumeAfterFailure(
        IFullTestSessionSessionGate sessions,
        bool certainlyNotDeleted)
    {
        if (sessions == null) return false;
        lock (_gate)
        {
            // Returns true when there is no fence, so repeated calls succeed without side effects.
            if (!_fenced) return true;
            // Evidence is same-owner/identity evidence, not a UI-call self
            // report. Earlier infrastructure/race failures may rightly keep
            // the runtime closed indefinitely until this exact transition is
            // reconciled as stale or retried. Once reconciled, success has no
            // deadline and cannot clear a different newer transition.
            if (!certainlyNotDeleted) return false;
            // Only the owner that set the fence can clear it, so a newer transition's fence is
            // left in place.
            if (!sessions.IsCurrent(_owner)) return false;
            _fenced = false;
            _owner = default;
            return true;
        }
    }

    /// <summary>
    /// Clears unconditionally, with no owner check, unlike TryResumeAfterFailure.
    /// </summary>
    public void Clear()
    {
        lock (_gate)
        {
            _fenced = false;
            _owner = default;
        }
    }
}
