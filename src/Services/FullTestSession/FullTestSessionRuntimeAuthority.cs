/*
 * Gates owner tokens for the runtime. A token captures the session gate's current uid and
 * generation plus a local epoch. It stays usable only while the authority is active, the epoch is
 * unchanged and the host still reports that session as current. Every Activate or Deactivate that
 * changes state, and every Invalidate, advances the epoch, so tokens taken earlier go stale.
 * BeginAdmission also holds the lifecycle lock for the life of its lease, so no activation change
 * can interleave with an admitted send.
 */
using System;

namespace QuadeLia.Services.FullTestSession
{
    // Runtime-local identity gate. A token is usable only while the exact
    // opaque account is still current and this runtime instance has stable,
    // active authorization; deactivation is an explicit signout/deletion cut.
    public sealed class FullTestSessionRuntimeAuthority : IFullTestSessionOwnerAuthority
    {
        private readonly IFullTestSessionSessionGate _sessions;
        private bool _active;
        /// <summary>
        /// Example: a token captured at epoch 3 fails after Deactivate (epoch 4), and stays stale
        /// after a later Activate (epoch 5).
        /// </summary>
        private long _epoch;
        private readonly object _lifecycle = new();

        internal FullTestSessionRuntimeAuthority(IFullTestSessionSessionGate sessions)
        {
            _sessions = sessions ?? throw new ArgumentNullException(nameof(sessions));
        }

        internal IFullTestSessionSessionGate Sessions => _sessions;
        public bool IsActive { get { lock (_lifecycle) return _active; } }

        public void Activate()
        {
            lock (_lifecycle)
            {
                // Repeat calls while already active leave the epoch alone, so existing tokens
                // survive.
                if (_active) return;
                _active = true;
                _epoch++;
            }
        }

        public void Deactivate()
        {
            lock (_lifecycle)
            {
                if (!_active) return;
                _active = false;
                _epoch++;
            }
        }

        // Advance the token epoch without changing the active bit.
        public void Invalidate()
        {
            lock (_lifecycle) _epoch++;
        }

        public bool TryCapture(out FullTestSessionOwnerToken token)
        {
            token = null;
            lock (_lifecycle)
            {
                // No token is issued while inactive, or when the host has no owner or reports a
                // blank uid.
                if (!_active) return false;
                if (!_sessions.TryCaptureOwner(out var current)
                    || string.IsNullOrWhiteSpace(current.Uid))
                    return false;
                token = new FullTestSessionOwnerToken
                {
                    OwnerUid = current.Uid,
                    Generation = current.Generation,
                    Epoch = _epoch,
                };
                return true;
            }
        }

        public bool IsCurrent(FullTestSessionOwnerToken token)
        {
            if (token is null || string.IsNullOrWhiteSpace(token.OwnerUid)) return false;
            lock (_lifecycle)
            {
                // The epoch is checked before asking the host, so a stale token fails even when
                // the same account is still signed in.
                if (!_active || token.Epoch != _epoch) return false;
                return _sessions.IsCurrent(new FullTestSessionSessionSnapshot(
                    token.OwnerUid, token.Generation));
            }
        }

        public IDisposable BeginAdmission(FullTestSessionOwnerToken token)
        {
            if (token is null || string.IsNullOrWhiteSpace(token.OwnerUid))
                return null;
            // The monitor is entered by hand because, on success, it stays held until the returned
            // lease is disposed; Activate, Deactivate, Invalidate, TryCapture and IsCurrent all
            // block until then. Monitor ownership is per thread, so the lease must be disposed on
            // the thread that called this method.
            System.Threading.Monitor.Enter(_lifecycle);
            try
            {
                if (!_active || token.Epoch != _epoch)
                {
                    System.Threading.Monitor.Exit(_lifecycle);
                    return null;
                }
                // Lock order is runtime lifecycle -> host session admission.
                var host = _sessions.BeginOwnerAdmission(new FullTestSessionSessionSnapshot(
                    token.OwnerUid, token.Generation));
                // A host refusal releases the lock and returns null, the same as a stale token.
                if (host is null)
                {
                    System.Threading.Monitor.Exit(_lifecycle);
                    return null;
                }
                return new RuntimeAdmissionLease(host, _lifecycle);
            }
            catch
            {
                // Any throw from the host releases the lock before it propagates, so a failed
                // admission never leaves the lock held.
                System.Threading.Monitor.Exit(_lifecycle);
                throw;
            }
        }

        private sealed class RuntimeAdmissionLease : IDisposable
        {
            private IDisposable _sessionLease;
            private object _lifecycle;

            public RuntimeAdmissionLease(
                IDisposable sessionLease,
                object lifecycle)
            {
                _sessionLease = sessionLease;
                _lifecycle = lifecycle;
            }

            public void Dispose()
            {
                // Dispose is idempotent: the fields are nulled before release, so a second call
                // returns early. The host lease is released before the lifecycle lock, the reverse
                // of the order in which they were taken.
                var entered = _sessionLease;
                var gate = _lifecycle;
                if (entered is null || gate is null) return;
                _sessionLease = null;
                _lifecycle = null;
                entered.Dispose();
                System.Threading.Monitor.Exit(gate);
            }
        }
    }
}
