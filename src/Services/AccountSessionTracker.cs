/*
 * Keeps the signed-in user id and a generation counter under one lock, so that results of work
 * started for one session can be dropped if the session changed meanwhile. Callers take a Snapshot
 * with Capture and later pass it to ApplyIfCurrent; any user change in between bumps the
 * generation and makes the snapshot stale. Notifications raised while the lock is held are queued
 * and run by Run once the lock is released.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace QuadeLia.Services
{
    internal sealed class AccountSessionTracker
    {
        private readonly object _lock = new();
        private readonly Queue<Action> _notifications = new();

        /// <summary>
        /// apply runs under the lock, and the finally drains queued notifications even when apply
        /// throws.
        /// </summary>
        internal void Run(Action apply)
        {
            try
            {
                lock (_lock)
                {
                    apply();
                }
            }
            finally
            {
                DrainNotifications();
            }
        }

        internal void BeginUser(string uid, Action apply)
        {
            Run(() =>
            {
                _uid = uid;
                _generation++;
                apply();
            });
        }

        internal void End(Action clear)
        {
            Run(() =>
            {
                _uid = null;
                _generation++;
                clear();
            });
        }

        /// <summary>
        /// Monitor.IsEntered only tells whether the calling thread holds the lock, so calls made
        /// inside Run are deferred while calls from anywhere else run at once.
        /// </summary>
        internal void Notify(Action notification)
        {
            if (System.Threading.Monitor.IsEntered(_lock))
            {
                _notifications.Enqueue(notification);
            }
            else
            {
                notification();
            }
        }

        private void DrainNotifications()
        {
            // Monitor is re-entrant, so a Run nested inside another locked call still holds the
            // lock at this point; draining is left to the outermost Run.
            if (System.Threading.Monitor.IsEntered(_lock))
            {
                return;
            }

            Action[] pending;
            // The queue is copied and cleared under the lock, and the callbacks run outside it so
            // they can call back into the tracker.
            lock (_lock)
            {
                pending = _notifications.ToArray();
                _notifications.Clear();
            }

            foreach (var notification in pending)
            {
                notification();
            }
        }

        internal readonly record struct Snapshot(string? Uid, long Generation);
        private string? _uid;
        private long _generation;

        internal Snapshot Capture()
        {
            lock (_lock)
            {
                return new Snapshot(_uid, _generation);
            }
        }

        /// <summary>
        /// Unlike BeginUser, setting the same uid again leaves the generation unchanged, so
        /// existing snapshots stay current.
        /// </summary>
        internal void SetUser(string uid)
        {
            lock (_lock)
            {
                if (string.Equals(_uid, uid, StringComparison.Ordinal))
                {
                    return;
                }

                _uid = uid;
                _generation++;
            }
        }

        internal void Clear()
        {
            lock (_lock)
            {
                _uid = null;
                _generation++;
            }
        }

        internal bool IsCurrent(Snapshot snapshot)
        {
            lock (_lock)
            {
                return snapshot.Generation == _generation &&
                       string.Equals(snapshot.Uid, _uid, StringComparison.Ordinal);
            }
        }

        internal bool ApplyIfCurrent(Snapshot snapshot, Action apply)
        {
            var applied = false;
            // IsCurrent takes the lock again re-entrantly, so the check and apply happen with no
            // user change between them.
            Run(() =>
            {
                if (!IsCurrent(snapshot))
                {
                    return;
                }

                apply();
                applied = true;
            });
            return applied;
        }

        internal static bool TokenMatchesAccount(string? token, string expectedUid)
        {
            try
            {
                var parts = token?.Split('.');
                if (parts?.Length != 3)
                {
                    return false;
                }

                var payload = parts[1].Replace('-', '+').Replace('_', '/');
                // Base64url drops padding. For a 10-character payload, (4 - 10 % 4) % 4 is 2, so
                // two '=' bring it to 12, and a length already divisible by 4 gets none.
                payload = payload.PadRight(payload.Length + ((4 - payload.Length % 4) % 4), '=');
                using var document = JsonDocument.Parse(Convert.FromBase64String(payload));
                return document.RootElement.ValueKind == JsonValueKind.Object &&
                    document.RootElement.TryGetProperty("sub", out var sub) &&
                    sub.ValueKind == JsonValueKind.String &&
                    string.Equals(sub.GetString(), expectedUid, StringComparison.Ordinal);
            }
            catch (Exception exception) when (exception is FormatException or JsonException)
            {
                return false;
            }
        }
    }
}
