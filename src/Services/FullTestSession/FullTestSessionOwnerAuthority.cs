/*
 * Issues and checks owner tokens that limit background work to the current Full Test Session
 * owner. TryCapture records the UID and generation from the source delegate, plus the current
 * epoch. IsCurrent later rechecks all three and the optional sign-in callback. Invalidate bumps
 * the epoch under the same lock that BeginAdmission holds for the life of its lease, so an
 * invalidation waits until admitted work releases it.
 */
using System;
using System.Threading;

namespace QuadeLia.Services.FullTestSession
{
    /// <summary>Opaque admission evidence for one Full Test Session owner context.</summary>
    public sealed class FullTestSessionOwnerToken
    {
        public string OwnerUid { get; init; } = string.Empty;
        public long Generation { get; init; }
        public long Epoch { get; init; }
    }

    /// <summary>
    /// Sole production authority for Full Test Session background-work admission.
    /// A captured token is tied to the current owner UID, current owner generation,
    /// and explicit invalidation epoch. Callers must admit work through this class
    /// rather than comparing UID/generation values themselves.
    /// </summary>
    public sealed class FullTestSessionOwnerAuthority : IFullTestSessionOwnerAuthority
    {
        /// <summary>
        /// Read on every capture and check, so tokens are compared with the live owner rather than
        /// a cached one.
        /// </summary>
        private readonly Func<(string? OwnerUid, long OwnerGeneration)> _source;
        private readonly Func<string, long, bool>? _stillSignedIn;
        /// <summary>
        /// Accessed through Interlocked so 64-bit reads stay atomic on 32-bit platforms; a token
        /// whose Epoch differs is stale.
        /// </summary>
        private long _epoch;
        private readonly object _transitionGate = new();

        public FullTestSessionOwnerAuthority(
            Func<(string? OwnerUid, long OwnerGeneration)> source,
            Func<string, long, bool>? stillSignedIn = null)
        {
            _source = source ?? throw new ArgumentNullException(nameof(source));
            _stillSignedIn = stillSignedIn;
        }

        /// <summary>Forces every token captured before this call to fail, including tokens for the same UID.</summary>
        public void Invalidate()
        {
            lock (_transitionGate)
            {
                Interlocked.Increment(ref _epoch);
            }
        }

        public IDisposable? BeginAdmission(FullTestSessionOwnerToken token)
        {
            // The gate is taken before the check and stays held on success, so no Invalidate can
            // slip in between the check and the admitted work.
            Monitor.Enter(_transitionGate);
            bool current;
            try
            {
                current = IsCurrent(token);
            }
            catch
            {
                Monitor.Exit(_transitionGate);
                throw;
            }
            if (!current)
            {
                Monitor.Exit(_transitionGate);
                return null;
            }
            // Dispose must run on the thread that called BeginAdmission, because Monitor.Exit
            // throws SynchronizationLockException on any other thread.
            return new AdmissionLease(_transitionGate);
        }

        public bool TryCapture(out FullTestSessionOwnerToken? token)
        {
            token = null;
            var (uid, generation) = _source();
            // Whitespace UIDs are refused here and in IsCurrent, so such a token can never admit
            // work.
            if (string.IsNullOrWhiteSpace(uid))
                return false;
            if (_stillSignedIn is not null && !_stillSignedIn(uid!, generation))
                return false;

            token = new FullTestSessionOwnerToken
            {
                OwnerUid = uid!,
                Generation = generation,
                Epoch = Interlocked.Read(ref _epoch),
            };
            return true;
        }

        public bool IsCurrent(FullTestSessionOwnerToken? token)
        {
            if (token is null || string.IsNullOrWhiteSpace(token.OwnerUid))
                return false;
            if (Interlocked.Read(ref _epoch) != token.Epoch)
                return false;

            var (uid, generation) = _source();
            // Comparison is ordinal, so UIDs differing only in case are different owners; a token
            // with generation 3 fails once the source reports generation 4.
            if (!string.Equals(uid, token.OwnerUid, StringComparison.Ordinal) || generation != token.Generation)
                return false;
            return _stillSignedIn is null || _stillSignedIn(uid!, generation);
        }

        private sealed class AdmissionLease : IDisposable
        {
            private object? _gate;
            public AdmissionLease(object gate) => _gate = gate;

            public void Dispose()
            {
                var gate = _gate;
                if (gate is null)
                    return;
                // Clearing the gate first makes a second Dispose a no-op instead of a second
                // Monitor.Exit.
                _gate = null;
                Monitor.Exit(gate);
            }
        }
    }
}
