using QuadeLia.Models;
using QuadeLia.Services.FullTestSession;
using QuadeLia.Views.Tests.PBM.ACTSimulator.Engine;
using QuadeLia.Views.Tests.PBM.ACTSimulator.Services;
using System.Text.Json;

namespace QuadeLia.Services;

/// <summary>
/// Wires the Full Test V2 runner to the app.
///
/// Create / Continue / Exit / Discard go through the record store, which enforces
/// owner + generation and the revision check.
/// BeginLeg (navigation the user chose) and CompleteAsync (a section callback)
/// are the two seams.
///
/// Shared instance holds the current run while the app is open;
/// FullRunRecordStore.Shared is shared too, but every update carries
/// the owner and expected generation, so it is still safe to create
/// a private host in a test and give it a different store.
/// </summary>
public sealed class FullRunHost
{
    /// <summary>One run per process; pages that died with their Frame reattach here.</summary>
    public static FullRunHost Shared => SharedInstance.Value;

    /// <summary>
    /// Lazy creates the shared host once, on first use, even if several threads ask for it at the
    /// same time.
    /// </summary>
    static readonly Lazy<FullRunHost> SharedInstance =
        new(() => new FullRunHost(FullRunRecordStore.Shared));

    // Fires after a durable create, resume, completion or discard, so the cloud layer
    // refreshes its membership cache and re-syncs. It is NOT a durability
    // acknowledgement; consumers must never ACK the user on it alone.
    static internal event Action<string>? DurableCloudMutationCommitted;
    static void NotifyDurableCloudMutation(string runId)
    {
        // The event fires after the store has committed, so a failing subscriber must not turn a
        // stored change into an error for the caller.
        try { DurableCloudMutationCommitted?.Invoke(runId); }
        catch { /* a subscriber's problem, not the caller's */ }
    }

    readonly FullRunRecordStore _store;

    /// <summary>Whether a result is already stored under an attempt id. Replaced in tests.</summary>
    internal Func<string, string, Task<bool>> AttemptIsStored { get; set; } =
        (code, id) => FullRunRecordStore.HasStoredAttemptAsync(ResultDatabasePath, code, id);

    /// <summary>Reads the ACT profile a new run freezes. Replaced in tests.</summary>
    internal Func<FullRunActProfileSnapshot?> ActProfileSource { get; set; } = CaptureActProfileSnapshot;

    /// <summary>Produces the local row and wire payload of a saved ACT result. Replaced in tests.</summary>
    internal Func<string, string, Task<(string, string)>> CaptureActResult { get; set; } =
        (attempt, result) => FullRunResultEmbedding.CaptureSimulatorAsync("ACT", attempt, result, null, true);

    public FullRunHost(FullRunRecordStore store)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
    }

    /// <summary>The run currently on screen, or null.</summary>
    public FullRunRecord? Current { get; private set; }

    /// <summary>The record store, for the pages that already hold references.</summary>
    public FullRunRecordStore Store => _store;

    /// <summary>
    /// Current owner per the delivery layer. Replaced in tests so the host can be
    /// exercised without Firebase.
    /// </summary>
    internal static Func<(string? Uid, long Generation)> SessionSource { get; set; } =
        () =>
        {
            var snapshot = AuthService.Instance.Sessions.Capture();
            // A null uid becomes empty, so every owner check treats a signed-out session as an
            // empty owner.
            return (snapshot.Uid ?? string.Empty, snapshot.Generation);
        };

    /// <summary>The entitlement check the remote continue path uses. Replaced in tests.</summary>
    internal static Func<FullRunEntitlementVerdict> EntitlementGate { get; set; } = CheckEntitlement;

    /// <summary>Used by the page that starts a run, before it does any work.</summary>
    public static string CurrentOwnerUid() => SessionSource().Uid ?? string.Empty;

    public static long CurrentGeneration() => SessionSource().Generation;

    /// <summary>Whether a preset key is one the v2 engine runs.</summary>
    public static bool UsesRunRecord(string? presetKey) =>
        string.Equals(presetKey, "all", StringComparison.OrdinalIgnoreCase) ||
        string.Equals(presetKey, "anit", StringComparison.OrdinalIgnoreCase) ||
        string.Equals(presetKey, "acad", StringComparison.OrdinalIgnoreCase) ||
        string.Equals(presetKey, "sims", StringComparison.OrdinalIgnoreCase) ||
        string.Equals(presetKey, "oar", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A serialize-and-parse round trip gives a separate record, so changes to the copy do not
    /// reach the original.
    /// </summary>
    static FullRunRecord Draft(FullRunRecord record) =>
        FullRunRecord.FromJson(record.ToJson());

    static void RequirePayloads(string localRowJson, string wirePayloadJson)
    {
        foreach (var payload in new[] { localRowJson, wirePayloadJson })
        {
            // A non-empty row may still be the wrong kind of value, and resume
            // hydration reads these as JSON objects.
            if (string.IsNullOrWhiteSpace(payload))
                throw new InvalidOperationException("The saved result is not fully embedded yet.");
            // Invalid JSON throws a JsonException from Parse, and this method does not catch it.
            using var document = JsonDocument.Parse(payload);
            if (document.RootElement.ValueKind != JsonValueKind.Object)
                throw new InvalidOperationException("The saved result payload must be an object.");
        }
    }

    public static FullRunEntitlementVerdict CheckEntitlement()
    {
        if (string.IsNullOrWhiteSpace(CurrentOwnerUid()) || AuthService.Instance.IsAnonymous)
            return FullRunEntitlementVerdict.SignInRequired;
        return EntitlementService.Instance.HasFullAccess
            ? FullRunEntitlementVerdict.Allowed
            : FullRunEntitlementVerdict.FullAccessRequired;
    }

    /// <summary>
    /// The UI calls this immediately before doing full-run work so revocation after app
    /// start cannot ignore a stale flag.
    /// </summary>
    public static async Task<FullRunEntitlementVerdict> CheckEntitlementAtTapAsync()
    {
        if (string.IsNullOrWhiteSpace(CurrentOwnerUid()) || AuthService.Instance.IsAnonymous)
            return FullRunEntitlementVerdict.SignInRequired;
        // A failed refresh is ignored, and the verdict then comes from whatever entitlement state
        // is held.
        try { await EntitlementService.Instance.RefreshEntitlementAsync(); }
        catch { /* the checked verdict below decides */ }
        return CheckEntitlement();
    }

    /// <summary>Starts a new full run and makes it current.</summary>
    public async Task<FullRunRecord> StartAsync(
        FullRunKind kind,
        string presetKey,
        string runId)
    {
        var owner = CurrentOwnerUid();
        if (string.IsNullOrWhiteSpace(owner))
            throw new InvalidOperationException("A Full Test V2 run needs a signed-in owner (decision D5).");

        // The components keep the preset's order, and IncompatibilityReason later compares the
        // stored order against the snapshot.
        var components = AstbRunPlanLoader.PresetOrder(presetKey)
            .Select(c => (c.Code, c.Kind))
            .ToList();

        var (snapshot, hash) = FullRunCanonicalJson.BundledSnapshot(presetKey);

        // The frozen ACT half (decision D1). When the run has no ACT section there
        // is nothing to freeze and no profile read is made.
        var hasAct = components.Any(c => string.Equals(c.Code, "ACT", StringComparison.OrdinalIgnoreCase));
        // The profile is read only when the preset contains an ACT section, and any exception from
        // that read stops the start.
        var actSnapshot = hasAct
            ? ActProfileSource()
            : null;

        var record = FullRunRecord.Create(
            owner, CurrentGeneration(), runId, kind, presetKey, components,
            snapshot, hash,
            actSnapshot,
            FullAstbQaOverrides.IsShortened,
            DateTime.UtcNow);
        record.FirstSendAuthorized = true;

        // The record becomes Current only after a create that did not throw, so a failed create
        // never leaves an unsaved run held.
        await _store.CreateAsync(record);
        Current = record;
        NotifyDurableCloudMutation(record.RunId);
        return record;
    }

    /// <summary>Whether a record with this run id already exists.</summary>
    public Task<bool> RecordExistsAsync(string runId) => _store.ExistsAsync(runId);

    /// <summary>
    /// Makes an in-progress record current again, after an app restart.
    /// Returns null when there is nothing to continue.
    /// </summary>
    public async Task<FullRunRecord?> ResumeAsync(string runId)
    {
        var capability = CaptureOwnerCapability();
        var owner = capability.Uid;
        var generation = capability.Generation;
        if (string.IsNullOrWhiteSpace(owner))
        {
            Current = null;
            return null;
        }

        // The record is read under the captured owner. The owner is checked again after this await
        // because the account may change during the read.
        var loaded = await _store.LoadAsync(owner, runId).ConfigureAwait(false);
        if (!IsOwnerCapabilityCurrent(capability))
        {
            Current = null;
            return null;
        }
        if (loaded is null || !loaded.IsInProgress || loaded.MigratedFromV1)
        {
            Current = null;
            return null;
        }

        // The stored generation is rewritten to the session's current generation, so later writes
        // from this host match it.
        var refreshed = await _store.UpdateAsync(
            owner,
            runId,
            loaded.Generation,
            latest =>
            {
                // The owner may have changed while the record was read.
                if (!IsOwnerCapabilityCurrent(capability)) return false;
                // The record's state is checked again on the store's latest copy, because a
                // completion or discard may be applied between the load and this write.
                if (!latest.IsInProgress || latest.MigratedFromV1) return false;
                latest.Generation = generation;
                latest.UpdatedAtUtc = DateTime.UtcNow;
                return true;
            }).ConfigureAwait(false);

        // The owner is checked again after the write, so a changed account
        // never gets this run as its current one.
        if (!IsOwnerCapabilityCurrent(capability))
        {
            Current = null;
            return null;
        }
        // Current is set even when the update was refused, which leaves no run held in that case.
        Current = refreshed;
        if (refreshed is not null)
            NotifyDurableCloudMutation(refreshed.RunId);
        return refreshed;
    }

    /// <summary>
    /// Continues a run through the same path Resume uses. A discarded or
    /// completed record and a migrated run refuse here.
    /// </summary>
    public async Task<FullRunRecord?> ContinueAsync(string runId)
    {
        var owner = CurrentOwnerUid();
        var record = await _store.LoadAsync(owner, runId);
        // A record that is discarded, completed or migrated is refused here before ResumeAsync
        // applies its own checks.
        if (record is null || record.MigratedFromV1 || !record.CanContinue) return null;
        return await ResumeAsync(runId);
    }

    /// <summary>
    /// The mandatory owner/key/revision re-check (O1a). Works under the captured
    /// owner and generation, then defers the session questions to
    /// <see cref="FullRunRemoteHydration.Plan"/>.
    /// This never writes.
    /// </summary>
    public Task<FullRunRemoteContinueResult> RecheckRemoteContinueAsync(
        FullTestSessionSessionDoc? session) =>
        RecheckRemoteContinueAsync(
            session,
            CaptureDeliveryCapability(session));

    public Task<FullRunRemoteContinueResult> RecheckRemoteContinueAsync(
        FullTestSessionSessionDoc? session,
        FullRunOwnerCapability? capability) =>
        RecheckRemoteContinueCoreAsync(session, allowGenerationRefresh: false, capability);

    /// <summary>
    /// The owner capability resume is entered with. A signed-out session captures
    /// an empty uid at the current generation, so it can match nothing.
    /// </summary>
    internal static FullRunOwnerCapability CaptureOwnerCapability() =>
        new()
        {
            Uid = CurrentOwnerUid(),
            Generation = CurrentGeneration()
        };

    /// <summary>
    /// Whether a captured capability still names the session's owner and account
    /// generation.
    /// </summary>
    internal static bool IsOwnerCapabilityCurrent(FullRunOwnerCapability? capability)
    {
        return capability is not null &&
               !string.IsNullOrWhiteSpace(capability.Uid) &&
               string.Equals(CurrentOwnerUid(), capability.Uid, StringComparison.Ordinal) &&
               CurrentGeneration() == capability.Generation;
    }

    static FullRunOwnerCapability? CaptureDeliveryCapability(
        FullTestSessionSessionDoc? session)
    {
        var reader = FullTestSessionReaderService.Current;
        // The delivery must hold this exact session object, not only the same id. Otherwise no
        // capability is captured and the recheck refuses.
        return session is not null &&
               reader is not null &&
               reader.TryGetDelivery(session.SessionId, out var delivery) &&
               ReferenceEquals(session, delivery.Session)
            ? CapabilityForDelivery(delivery)
            : null;
    }

    public static FullRunOwnerCapability? CapabilityForDelivery(
        FullTestSessionDelivery? delivery)
    {
        return delivery is null
            ? null
            : new FullRunOwnerCapability
            {
                Uid = delivery.OwnerUid,
                Generation = delivery.OwnerGeneration,
                Delivery = delivery
            };
    }

    static bool IsRemoteCapabilityCurrent(
        FullRunOwnerCapability? capability,
        FullTestSessionSessionDoc session)
    {
        // A remote capability is current only while the owner and generation still match, its
        // delivery still holds this session object, and that delivery still reports itself
        // current.
        return IsOwnerCapabilityCurrent(capability) &&
               capability!.Delivery is { } delivery &&
               ReferenceEquals(delivery.Session, session) &&
               delivery.IsCurrent;
    }

    public bool TryAttachRemote(
        FullRunOwnerCapability? capability,
        FullRunRecord? record,
        Action? attach = null)
    {
        // One lease owns both capability reads and the navigation attach.
        using var admission = capability?.Delivery?.BeginAdmission();
        if (admission is null ||
            !IsOwnerCapabilityCurrent(capability) ||
            record is null ||
            record.OwnerUid != capability!.Uid ||
            record.Generation != capability.Generation ||
            !FullRunRecord.SameRunId(
                record.RunId,
                capability.Delivery!.RunId))
            return false;
        Current = record;
        // The membership cache is invalidated before the caller's attach runs, so the navigation
        // sees the new run.
        FullRunMembership.Invalidate();
        attach?.Invoke();
        return true;
    }

    static FullRunRemoteContinueResult CapabilityChanged() =>
        new FullRunRemoteContinueResult
        {
            Refusal = "owner_changed",
            Detail = "the account changed before the run could be attached",
            Disposition = FullRunRemoteHydrationDisposition.Refused
        };

    async Task<FullRunRemoteContinueResult> RecheckRemoteContinueCoreAsync(
        FullTestSessionSessionDoc? session,
        bool allowGenerationRefresh,
        FullRunOwnerCapability? capability)
    {
        if (session is null)
            return RemoteRefusal("no_session", "no session document", FullRunRemoteHydrationDisposition.Refused);

        var owner = capability?.Uid ?? string.Empty;
        // A missing capability gives an empty owner, which is refused as sign-in required just
        // below.
        var generation = capability?.Generation ?? 0;
        if (string.IsNullOrWhiteSpace(owner))
            return new FullRunRemoteContinueResult
            {
                Refusal = "sign_in_required",
                Detail = "a cloud run needs a signed-in owner (D5)",
                Entitlement = FullRunEntitlementVerdict.SignInRequired
            };
        if (!IsRemoteCapabilityCurrent(capability, session))
            return CapabilityChanged();

        var entitlement = EntitlementGate();
        if (entitlement != FullRunEntitlementVerdict.Allowed)
            return new FullRunRemoteContinueResult
            {
                Refusal = entitlement == FullRunEntitlementVerdict.SignInRequired
                    ? "sign_in_required" : "full_access_required",
                Detail = "the account is not entitled to continue a run now",
                Entitlement = entitlement
            };

        if (session.IsUnsupported)
            return RemoteRefusal("update_required",
                "the session carries a value this app does not understand",
                FullRunRemoteHydrationDisposition.UpdateRequired);
        if (!session.WriterSupported)
            return RemoteRefusal("foreign_writer",
                "the session was not written by fullTestSessionSync",
                FullRunRemoteHydrationDisposition.Refused);
        if (!string.Equals(session.Status, "inProgress", StringComparison.Ordinal))
            return RemoteRefusal("not_playable",
                "the session is " + session.Status + "; it can be read but not continued",
                FullRunRemoteHydrationDisposition.Refused);

        if (_store.HasPendingOwnerCleanup(owner))
            return RemoteRefusal("owner_deleting",
                "the account is being deleted; no run record is created",
                FullRunRemoteHydrationDisposition.Refused);

        IReadOnlyList<FullRunRecord> candidates;
        // A store read that fails on a quarantined or newer record is reported as a refusal
        // instead of an exception.
        try { candidates = await _store.LoadOwnerAsync(owner, true, false).ConfigureAwait(false); }
        catch (Exception ex) when (ex is IOException or InvalidOperationException)
        {
            return RemoteRefusal("membership_incomplete",
                "a quarantined or newer run record blocks a safe adoption: " + ex.Message,
                FullRunRemoteHydrationDisposition.Refused);
        }
        // The capability is checked again after every await, because the account or delivery may
        // change while a read is in progress.
        if (!IsRemoteCapabilityCurrent(capability, session))
            return CapabilityChanged();

        var local = candidates.FirstOrDefault(r => FullRunRecord.SameRunId(r.RunId, session.SessionId));

        var plan = FullRunRemoteHydration.Plan(session, owner, generation, DateTime.UtcNow, local);
        // The plan can ask for an update in two ways, and both are reported as update required.
        if (plan.IsUpdateRequired || plan.Disposition == FullRunRemoteHydrationDisposition.UpdateRequired)
            return RemoteRefusal(plan.Refusal ?? "update_required", plan.Detail,
                FullRunRemoteHydrationDisposition.UpdateRequired);
        // A plan that neither writes nor leaves the record unchanged is a refusal, and its own
        // disposition is passed through.
        if (!plan.Writes && plan.Disposition != FullRunRemoteHydrationDisposition.Unchanged)
            return RemoteRefusal(plan.Refusal ?? "not_ready", plan.Detail, plan.Disposition);

        var record = plan.Record ?? local;
        if (record is null)
            return RemoteRefusal("no_record", "the session could not be prepared for this PC",
                FullRunRemoteHydrationDisposition.Refused);

        // A record at another generation is refused, unless the caller allows a
        // refresh and the plan left the record unchanged.
        if (record.Generation != generation &&
            (!allowGenerationRefresh || plan.Disposition != FullRunRemoteHydrationDisposition.Unchanged))
            return RemoteRefusal("generation_changed",
                $"the record belongs to account generation {record.Generation}",
                FullRunRemoteHydrationDisposition.Refused);

        // The local record must be at or above the session's revision. A session newer than the
        // applied revision is reported as stale.
        if (record.Remote is not null && record.Remote.Revision < session.Revision)
            return RemoteRefusal("stale_revision",
                $"the record already applied revision {record.Remote.Revision}",
                FullRunRemoteHydrationDisposition.StaleIncoming);

        if (!record.IsInProgress || record.NextComponent is null)
            return RemoteRefusal("not_playable", "the run has no pending component",
                FullRunRemoteHydrationDisposition.Refused);

        var incompatible = IncompatibilityReason(record);
        if (incompatible is not null)
            return RemoteRefusal("update_required", incompatible,
                FullRunRemoteHydrationDisposition.UpdateRequired);

        if (!IsRemoteCapabilityCurrent(capability, session))
            return CapabilityChanged();
        // Entitlement is asked again at the end, because it may be revoked during the awaits
        // above.
        var finalEntitlement = EntitlementGate();
        if (finalEntitlement != FullRunEntitlementVerdict.Allowed)
            return new FullRunRemoteContinueResult
            {
                Refusal = finalEntitlement == FullRunEntitlementVerdict.SignInRequired
                    ? "sign_in_required"
                    : "full_access_required",
                Detail = "the account is not entitled to continue a run now",
                Entitlement = finalEntitlement
            };

        return new FullRunRemoteContinueResult
        {
            Ready = true,
            Wrote = false,
            Record = record,
            Entitlement = entitlement,
            Disposition = plan.Disposition
        };
    }

    /// <summary>
    /// The adopt-then-hydrate flow the resume screen calls. Imports the session
    /// into the store, then re-runs the mandatory recheck and attaches the run.
    /// </summary>
    public Task<FullRunRemoteContinueResult> AdoptFromSessionAsync(
        FullTestSessionSessionDoc? session) =>
        AdoptFromSessionAsync(
            session,
            CaptureDeliveryCapability(session));

    public async Task<FullRunRemoteContinueResult> AdoptFromSessionAsync(
        FullTestSessionSessionDoc? session,
        FullRunOwnerCapability? capability)
    {
        if (capability is null || string.IsNullOrWhiteSpace(capability.Uid))
            return new FullRunRemoteContinueResult
            {
                Refusal = "sign_in_required",
                Detail = "a cloud run needs a signed-in owner (D5)",
                Entitlement = FullRunEntitlementVerdict.SignInRequired
            };
        if (!IsRemoteCapabilityCurrent(capability, session))
            return CapabilityChanged();

        // The first recheck allows a generation refresh, so that a record left at an older
        // generation can reach the import that restamps it.
        var first = await RecheckRemoteContinueCoreAsync(
            session,
            allowGenerationRefresh: true,
            capability).ConfigureAwait(false);
        if (!first.Ready)
            return first;

        var owner = capability.Uid;
        var generation = capability.Generation;
        // SessionId came from the delivery, so it is the validated remote id.
        var imported = await _store.ImportRemoteAsync(
            owner,
            generation,
            session!.SessionId,
            latest =>
            {
                // The capability is checked again inside the import, and a changed account
                // produces a refused plan instead of a write.
                if (!IsRemoteCapabilityCurrent(capability, session))
                {
                    return new FullRunRemoteHydrationPlan
                    {
                        Disposition = FullRunRemoteHydrationDisposition.Refused,
                        Refusal = "owner_changed",
                        Detail = "the account changed before the record could be imported"
                    };
                }
                return FullRunRemoteHydration.Plan(session, owner, generation, DateTime.UtcNow, latest);
            },
            () => capability.Delivery!.BeginAdmission()).ConfigureAwait(false);

        if (!imported.Wrote)
        {
            // An unchanged record is rechecked and attached as it is. Any other
            // disposition that did not write is a refusal.
            if (imported.Disposition == FullRunRemoteHydrationDisposition.Unchanged)
            {
                // An unchanged record is rechecked without the generation refresh and then
                // attached. If the attach fails after a ready recheck, the account is taken to
                // have changed.
                var rechecked = await RecheckRemoteContinueAsync(session, capability)
                    .ConfigureAwait(false);
                if (rechecked.Ready && rechecked.Record is not null &&
                    TryAttachRemote(capability, rechecked.Record, null))
                    return rechecked;
                if (rechecked.Ready)
                    return CapabilityChanged();
                return rechecked;
            }
            return RemoteRefusal(imported.Refusal ?? "import_refused", imported.Detail,
                imported.Disposition);
        }

        // After a write, the recheck runs against the stored record, so what is attached is what
        // the store now holds.
        var hydrated = await RecheckRemoteContinueAsync(session, capability)
            .ConfigureAwait(false);
        if (!hydrated.Ready || hydrated.Record is null)
            return hydrated;
        if (!IsRemoteCapabilityCurrent(capability, session))
            return CapabilityChanged();
        // The attach checks the capability again under its own lease, so a ready recheck can still
        // end as owner_changed.
        if (!TryAttachRemote(capability, hydrated.Record, null))
            return CapabilityChanged();
        return new FullRunRemoteContinueResult
        {
            Ready = true,
            Wrote = true,
            Record = hydrated.Record,
            Entitlement = hydrated.Entitlement,
            Disposition = imported.Disposition
        };
    }

    static FullRunRemoteContinueResult RemoteRefusal(
        string refusal, string detail,
        FullRunRemoteHydrationDisposition disposition) =>
        new FullRunRemoteContinueResult
        {
            Refusal = refusal ?? string.Empty,
            Detail = detail ?? string.Empty,
            Disposition = disposition
        };

    /// <summary>
    /// Leaves the current run. Mid-leg or between legs, always resumable
    /// (decision D13 has no per-leg granularity). No-op without a current run.
    /// </summary>
    public async Task ExitAsync()
    {
        var holding = Current;
        if (holding is null) return;

        // Settles the ACT membership of the run before the exit is saved.
        await ResolveEndedActAsync(holding);

        // A run abandoned a moment after it began holds nothing that would resume, so it is
        // abandoned rather than left in the resume list. This is decided under the write, not
        // before it, so a completion applied in between is not lost.
        var committed = await _store.UpdateAsync(holding.OwnerUid, holding.RunId, holding.Generation,
            latest =>
            {
                // Exit may clear only the leg it captured; a newer leg committed
                // in between is left alone.
                if (latest.ActiveLeg is not null &&
                    (latest.ActiveLeg.AttemptId != holding.ActiveLeg?.AttemptId ||
                     latest.ActiveLeg.StartedAtUtc != holding.ActiveLeg?.StartedAtUtc))
                    return false;
                // An empty run is abandoned. Otherwise only the leg is cleared and the run stays
                // resumable. Both choices are made against the store's latest copy.
                if (!latest.AbandonIfEmpty(DateTime.UtcNow)) latest.ClearActiveLeg(DateTime.UtcNow);
                return true;
            });
        // The delegate refused, so the exit is not saved; the caller sees an IOException rather
        // than a silent no-op.
        if (committed is null)
            throw new IOException("The run changed before its exit could be saved.");
        RefreshCurrent(holding, committed);

        // The ACT leg window and the membership cache are cleared only after the exit is stored.
        FullRunMembership.ClearActLegWindow();
        FullRunMembership.Invalidate();
    }

    /// <summary>
    /// Makes the store's return value the held run only when the host still holds the
    /// record the caller read; a null commit leaves the held run as it was.
    /// </summary>
    void RefreshCurrent(FullRunRecord expected, FullRunRecord? committed)
    {
        // A call that awaited may find that another call has replaced Current meanwhile. Comparing
        // by reference keeps the newer held record from being overwritten with an older commit.
        if (committed is not null && ReferenceEquals(Current, expected))
            Current = committed;
    }

    /// <summary>
    /// Adopts sections already finished outside V2.0, so a run begun in the
    /// legacy engine continues here instead of starting over. The adopted
    /// components are marked completed without a result.
    /// </summary>
    public async Task<FullRunRecord> AdoptAsync(
        FullRunKind kind,
        string presetKey,
        string runId,
        IEnumerable<string> completedCodes)
    {
        // A record that already exists for this id is never overwritten by an adoption.
        var upper = (runId ?? string.Empty).Trim().ToUpperInvariant();
        // The existence check is made without an owner, so a record held by any owner, including
        // an abandoned or completed one, blocks the adoption.
        if (await _store.ExistsAsync(upper))
            throw new InvalidOperationException(
                "Run " + upper + " already has a record on this PC (completed, " +
                "abandoned or another owner's); it is not adopted.");

        // The run is created first and its finished sections are marked in a second write. If that
        // second write is refused, the created run is left in progress with nothing marked.
        var record = await StartAsync(kind, presetKey, upper);
        var done = new HashSet<string>(
            completedCodes ?? Enumerable.Empty<string>(), StringComparer.OrdinalIgnoreCase);

        var committed = await _store.UpdateAsync(
            record.OwnerUid,
            record.RunId,
            record.Generation,
            latest =>
            {
                // The matching components are copied to a list before marking, so the loop does
                // not enumerate while the record changes.
                foreach (var component in latest.Components.Where(c => done.Contains(c.Code)).ToList())
                    latest.MarkCompletedWithoutResult(component.Index, DateTime.UtcNow);
                return true;
            });
        if (committed is null)
            throw new IOException("The adopted run changed before its completed sections were saved.");
        Current = committed;
        return committed;
    }

    // ----- producing the result for a leg -------------------------------------

    /// <summary>TestType label per test code.</summary>
    public static string TestTypeForCode(string code) => (code ?? string.Empty).ToUpperInvariant() switch
    {
        "MST" => "Math Skills Test",
        "RCT" => "Reading Comprehension Test",
        "MCT" => "Mechanical Comprehension Test",
        "ANIT" => "Aviation and Nautical Information Test",
        _ => code ?? string.Empty
    };

    /// <summary>Simulator result folder per sim code.</summary>
    public static string ResultCategoryForCode(string code) => (code ?? string.Empty).ToUpperInvariant() switch
    {
        "UAV" => "simulators/uav/sessions",
        "TI" => "simulators/terrainIdentification/sessions",
        "DLT" => "simulators/dichoticListening/sessions",
        "RC" => "simulators/rearCockpit/sessions",
        "ACT" => "simulators/attentionControl/sessions",
        _ => "academicTests"
    };

    /// <summary>The resultRef: "academicTests/{attempt}_{TestType}" for academic codes, "{category}/{resultId}" for sims.</summary>
    public static string ResultRefFor(string code, string attemptId, string resultId)
    {
        // For a simulator code, a result id is trimmed and upper-cased, and a blank one falls back
        // to the attempt id. For example, code "uav" with result id " x9 " gives
        // "simulators/uav/sessions/X9".
        var upper = (code ?? string.Empty).ToUpperInvariant();
        if (AstbRunPlanLoader.IsAcademicCode(upper))
            return "academicTests/" + attemptId + "_" + TestTypeForCode(upper);

        // Simulator results are named by their result id, falling back to the attempt id.
        return ResultCategoryForCode(upper) + "/" + (string.IsNullOrWhiteSpace(resultId) ? attemptId : resultId.Trim().ToUpperInvariant());
    }

    /// <summary>
    /// Why this app cannot run a record's plan, or null when it can. A migrated V-1
    /// record always passes. One reason (not a bool), so the open path can tell
    /// the cases apart.
    /// </summary>
    public static string? IncompatibilityReason(FullRunRecord? record)
    {
        if (record is null)
        {
            return "no record";
        }
        if (record.MigratedFromV1)
        {
            return null;
        }
        // The snapshot is the replay ledger, so its content hash has to be the hash
        // the record says it is and the components it names have to be the components
        // this app shipped.
        if (string.IsNullOrWhiteSpace(record.Snapshot) || string.IsNullOrWhiteSpace(record.LockHash))
        {
            return "the run has no plan snapshot";
        }
        // The stored hash must equal the SHA-256 of the snapshot text exactly, compared with an
        // ordinal comparison.
        if (!string.Equals(FullRunCanonicalJson.Sha256Hex(record.Snapshot), record.LockHash,
            StringComparison.Ordinal))
        {
            return "the plan snapshot does not match its lockHash";
        }
        try
        {
            using var document = JsonDocument.Parse(record.Snapshot);
            var root = document.RootElement;
            var bundled = AstbRunPlanLoader.Load();

            // A version above what this build understands is refused.
            if (root.TryGetProperty("snapshotVersion", out var sv) && sv.GetInt32() > 1)
                return $"snapshotVersion {sv.GetInt32()} is newer than this app's";
            if (root.TryGetProperty("schemaVersion", out var rv) && rv.GetInt32() > bundled.SchemaVersion)
                return $"run-plan schemaVersion {rv.GetInt32()} is newer than this app's";

            if (!root.TryGetProperty("components", out var rows) || rows.ValueKind != JsonValueKind.Array)
                return "the plan snapshot has no components";

            // The stored rows and the snapshot are two orderings of the same thing.
            var snapshotOrder = rows.EnumerateArray()
                .Select(c => c.GetProperty("code").GetString())
                .ToList();
            var storedOrder = record.Components
                .OrderBy(c => c.Index)
                .Select(c => c.Code)
                .ToList();
            // Codes are compared in index order with an exact, case-sensitive comparison, so a
            // reordered or renamed component fails here.
            if (!snapshotOrder.SequenceEqual(storedOrder, StringComparer.Ordinal))
                return "the stored component order does not match the snapshot";

            // A code this app does not know and a lock profile with other values
            // both mean a different test to replay.
            var known = new HashSet<string>(
                bundled.Components.Select(c => c.Code),
                StringComparer.OrdinalIgnoreCase);
            foreach (var row in rows.EnumerateArray())
            {
                var code = row.TryGetProperty("code", out var c) ? c.GetString() : null;
                if (string.IsNullOrWhiteSpace(code) || !known.Contains(code))
                    return "component " + (code ?? "?") + " is unknown to this app";
                // A row without a lockProfile passes. A row with one must name a bundled profile
                // whose canonical values equal the stored lockValues.
                if (!row.TryGetProperty("lockProfile", out var profileName)) continue;
                var profileKey = profileName.GetString() ?? string.Empty;
                if (bundled.LockProfiles is null ||
                    !bundled.LockProfiles.TryGetValue(profileKey, out var expected))
                    return "lock profile " + profileKey + " is unknown to this app";
                var expectedValues = FullRunCanonicalJson.Canonicalize(
                    JsonSerializer.SerializeToElement(expected));
                var storedValues = row.TryGetProperty("lockValues", out var v)
                    ? FullRunCanonicalJson.Canonicalize(v)
                    : string.Empty;
                if (!string.Equals(expectedValues, storedValues, StringComparison.Ordinal))
                    return "lock profile " + profileKey + " has other values than this app's";
            }
        }
        catch (Exception ex)
        {
            return "the plan snapshot could not be read: " + ex.Message;
        }
        if (record.ActProfileSnapshot is { ClientLevel: > 1 } snapProfile)
            return $"the ACT profile needs client level {snapProfile.ClientLevel}";
        // The ACT check uses an exact comparison, so only the upper-case code "ACT" requires a
        // snapshot.
        if (record.Components.Any(c => c.Code == "ACT") && record.ActProfileSnapshot is null)
            return "the run has no ACT snapshot";
        // The frozen copy can be within the client's level and still carry values this
        // build cannot resolve; that is refused the same way.
        if (record.ActProfileSnapshot is not null && !ActEffectiveValuesCompatible(record.ActProfileSnapshot))
            return "the ACT snapshot is not supported by this app";
        return null;
    }

    /// <summary>
    /// Whether a frozen ACT profile resolves under this build.
    /// </summary>
    internal static bool ActEffectiveValuesCompatible(
        FullRunActProfileSnapshot snapshot)
    {
        return FrozenActRunProfile.TryResolve(
            snapshot, out _, out _);
    }

    /// <summary>
    /// Stops holding the run without releasing it. The record is unchanged, so the run resumes
    /// where it was.
    /// </summary>
    public void Detach()
    {
        FullRunMembership.ClearActLegWindow();
        Current = null;
    }

    /// <summary>
    /// Whether the host is holding THIS run. The host holds one record at a time and the runner
    /// writes results to whatever it holds by that record's run id.
    /// </summary>
    public bool HoldsRun(string? runId) =>
        Current is not null && FullRunRecord.SameRunId(Current.RunId, runId);

    /// <summary>
    /// Releases the held record when it is a different run, so a saving instance never
    /// reads or writes one the user walked away from.
    /// </summary>
    public void DetachIfOtherRun(string? runId)
    {
        if (FullRunRecord.IsOtherRun(Current, runId))
            Detach();
    }

    /// <summary>
    /// The attach for a leg the user launched by tapping the row. When no run is held, the
    /// record is continued from the store. Returns whether this host holds the run afterwards,
    /// so the caller can say so instead of beginning a leg nobody is holding.
    /// </summary>
    public async Task<bool> AttachForLegAsync(string? runId)
    {
        DetachIfOtherRun(runId);
        // Continue is attempted only when nothing is held. The answer comes from what is held
        // afterwards, not from whether the continue returned a record.
        if (Current is null) await ContinueAsync(runId!);
        return HoldsRun(runId);
    }

    /// <summary>
    /// Marks the component running and saves it. Returns the leg to hand its
    /// simulator.
    ///
    /// This is also where resuming a mid-leg run and re-running a failed leg
    /// become concrete: callers point the route here and the store's own rules
    /// (InProgress required, component not completed) decide what is possible.
    /// </summary>
    public async Task<FullRunActiveLeg?> BeginLegAsync(string planCode, string? runId = null)
    {
        var record = RequireCurrent();
        // A leg is begun only on the run the caller names. Without a run id, the held run is used.
        if (runId is not null && !FullRunRecord.SameRunId(record.RunId, runId))
            throw new InvalidOperationException(
                $"Run {record.RunId} is held, not run {runId}; no leg is begun.");

        // D2: the pending component is whatever the route asked for.
        var component = record.Components.FirstOrDefault(c =>
            string.Equals(c.Code, planCode, StringComparison.OrdinalIgnoreCase) && !c.IsCompleted);
        if (component is null)
        {
            throw new InvalidOperationException(
                $"No pending component {planCode} in run {record.RunId}.");
        }

        // A result already stored under this attempt is carried over into the new leg.
        var occupied = await AttemptIsStored(planCode, component.AttemptId);
        FullRunActiveLeg? leg = null;
        var committed = await _store.UpdateAsync(
            record.OwnerUid,
            record.RunId,
            record.Generation,
            latest =>
            {
                var proven = latest.Components.FirstOrDefault(c =>
                    c.Index == component.Index && !c.IsCompleted &&
                    c.AttemptId == component.AttemptId);
                if (!latest.IsInProgress || proven is null)
                    return false;
                // component is the held record's row, not latest's. A stored-result mark that
                // exists only in memory, such as the one RetryLegAsync makes, is carried into the
                // write here.
                if (occupied || component.ResultStoredUnderAttempt)
                    latest.MarkResultStored(proven.Index, DateTime.UtcNow);
                // An ACT attempt that began but never had its membership settled is remembered
                // before the new leg replaces its attempt id. CaptureSavedActAsync still accepts
                // ids on this list, so a late save from that attempt can resolve.
                if (planCode == "ACT" && !string.IsNullOrEmpty(proven.AttemptId) &&
                    (proven.ActMembershipUnresolved ||
                     (!proven.ActMembershipResolved &&
                      string.IsNullOrEmpty(proven.ResultRef))))
                {
                    if (!proven.EarlierUnresolvedActAttemptIds.Contains(proven.AttemptId))
                        proven.EarlierUnresolvedActAttemptIds.Add(proven.AttemptId);
                    latest.MarkResultStored(proven.Index, DateTime.UtcNow);
                }
                // BeginLeg runs after the earlier-attempt bookkeeping so that it can rely on the
                // result-stored mark just set. leg is read from the outer scope only after the
                // update returns.
                leg = latest.BeginLeg(proven.Index, DateTime.UtcNow);
                if (planCode == "ACT")
                {
                    // The unresolved-since time is kept from the first unresolved leg and is only
                    // reset when nothing was unknown before. Repeated retries therefore do not
                    // push it later.
                    if (!proven.HasUnknownActMembership ||
                        !proven.ActUnresolvedSinceUtc.HasValue)
                        proven.ActUnresolvedSinceUtc = leg.StartedAtUtc;
                    // A fresh ACT leg starts with its membership unknown and an empty result, row
                    // and payload, so nothing from an earlier attempt can be taken as this leg's
                    // result.
                    proven.ActMembershipUnresolved = true;
                    proven.ActMembershipResolved = false;
                    proven.ActSaveStarted = false;
                    proven.ResultRef = string.Empty;
                    proven.LocalRowJson = string.Empty;
                    proven.WirePayloadJson = string.Empty;
                }
                return true;
            });
        if (committed is null)
            throw new InvalidOperationException(
                "The run changed before its leg could launch.");
        RefreshCurrent(record, committed);
        FullRunMembership.Invalidate();
        return leg;
    }

    /// <summary>
    /// A section has saved its one result under this leg's id, and that has to survive the
    /// process: a run left here and resumed names this section's result stored.
    /// </summary>
    public async Task NoteResultStoredAsync(string runId, string attemptId)
    {
        var record = Current;
        // A mark for a run other than the held one is ignored, as is a mark for an attempt that is
        // already completed.
        if (record is null || !FullRunRecord.SameRunId(record.RunId, runId)) return;
        var component = record.Components.FirstOrDefault(c =>
            string.Equals(c.AttemptId, attemptId, StringComparison.Ordinal) && !c.IsCompleted);
        if (component is null) return;

        try
        {
            var committed = await _store.UpdateAsync(record.OwnerUid, runId, record.Generation,
                latest =>
                {
                    var proven = latest.Components.FirstOrDefault(c =>
                        c.AttemptId == attemptId && !c.IsCompleted);
                    if (proven is null) return false;
                    latest.MarkResultStored(proven.Index, DateTime.UtcNow);
                    return true;
                });
            RefreshCurrent(record, committed);
        }
        catch (Exception)
        {
            // The held copy still records it.
            record.MarkResultStored(component.Index, DateTime.UtcNow);
        }
    }

    /// <summary>
    /// Captured before an attempt can appear in simulator history. Saving requires
    /// the same owner, run, generation and active ACT component/attempt.
    /// </summary>
    public FullRunLaunchToken CaptureActLaunchToken(string runId, string attemptId)
    {
        // A token is issued only while the held run's active leg is this attempt's ACT leg under
        // the current owner and generation.
        if (!IsCallbackForCurrentLeg(runId, attemptId, out _) ||
            Current!.ActiveLeg!.Code != "ACT")
            throw new InvalidOperationException("No matching locked ACT launch.");
        return new FullRunLaunchToken(
            Current.OwnerUid,
            Current.Generation,
            Current.RunId,
            Current.ActiveLeg.Index,
            attemptId,
            FrozenActRunProfile.DeepCopy(Current.ActProfileSnapshot));
    }

    public bool IsCurrentActLaunch(FullRunLaunchToken? token)
    {
        return token is not null &&
               token.OwnerUid == CurrentOwnerUid() &&
               token.Generation == CurrentGeneration() &&
               IsCallbackForCurrentLeg(token.RunId, token.AttemptId, out _) &&
               Current!.ActiveLeg!.Code == "ACT" &&
               Current.ActiveLeg.Index == token.ComponentIndex;
    }

    /// <summary>
    /// The gate admits one holder at a time. It serializes locked ACT saves with the ACT resolution
    /// that runs on exit, leave and discard.
    /// </summary>
    readonly SemaphoreSlim _actSaveGate = new(1, 1);

    /// <summary>
    /// Marks the ACT save started and runs the save, one at a time under the save
    /// gate. Throws when the launch is no longer current.
    /// </summary>
    public async Task SaveLockedActAsync(
        FullRunLaunchToken? token,
        Func<Task> save)
    {
        await _actSaveGate.WaitAsync();
        try
        {
            // The launch is checked after the gate is taken, because a waiting save may find its
            // leg ended by the call that held the gate.
            if (!IsCurrentActLaunch(token))
                throw new InvalidOperationException(
                    "The locked ACT launch ended before saving.");

            var committed = await _store.UpdateAsync(
                token!.OwnerUid,
                token.RunId,
                token.Generation,
                latest =>
                {
                    // Single throws when the token's component index is not in the record, and
                    // that exception reaches the caller.
                    var current = latest.Components.Single(c => c.Index == token.ComponentIndex);
                    if (latest.ActiveLeg?.AttemptId != token.AttemptId ||
                        current.ActMembershipResolved)
                        return false;
                    current.ActSaveStarted = true;
                    return true;
                });
            // The launch is checked again after the awaited write. The save callback runs only
            // when the started mark is stored and the leg is still current.
            if (committed is null || !IsCurrentActLaunch(token))
                throw new InvalidOperationException(
                    "The locked ACT launch changed before saving.");
            await save();
        }
        finally
        {
            _actSaveGate.Release();
        }
    }

    async Task ResolveEndedActAsync(FullRunRecord owner)
    {
        // Use the save gate so this cannot run concurrently with a locked ACT save.
        await _actSaveGate.WaitAsync();
        try
        {
            // The ACT membership is settled under the save gate before an exit, leave or discard
            // changes the leg.
            await _store.ResolveActMembershipAsync(
                owner.OwnerUid,
                owner.RunId,
                owner.Generation,
                DateTime.UtcNow,
                true);
        }
        finally
        {
            _actSaveGate.Release();
        }
    }

    /// <summary>
    /// After the ACT result is saved locally, resolves it on the run and records
    /// its local row and wire payload.
    /// </summary>
    public async Task CaptureSavedActAsync(
        FullRunLaunchToken? token,
        string? resultId)
    {
        // Without a token, a result id or a matching session, nothing is recorded and no error is
        // raised.
        if (token is null || string.IsNullOrWhiteSpace(resultId) ||
            token.OwnerUid != CurrentOwnerUid() || token.Generation != CurrentGeneration())
            return;

        var expected = Current;
        try
        {
            var committed = await _store.UpdateAsync(
                token.OwnerUid, token.RunId, token.Generation,
                latest =>
                {
                    // The session is checked again inside the write, because it may change while
                    // the write waits.
                    if (token.OwnerUid != CurrentOwnerUid() ||
                        token.Generation != CurrentGeneration())
                        return false;
                    var component = latest.Components.FirstOrDefault(c =>
                        c.Index == token.ComponentIndex && c.Code == "ACT");
                    // The result is accepted for the current attempt or for an earlier attempt
                    // left unresolved by BeginLegAsync, and only if ResolveActResult accepts it.
                    return component is not null &&
                           (component.AttemptId == token.AttemptId ||
                            component.EarlierUnresolvedActAttemptIds.Contains(token.AttemptId)) &&
                           latest.ResolveActResult(token.AttemptId, resultId);
                });
            if (committed is null)
                return;
            if (expected is not null && FullRunRecord.SameRunId(expected.RunId, token.RunId))
                RefreshCurrent(expected, committed);
            FullRunMembership.NoteLegStarted(resultId);
            FullRunMembership.Invalidate();

            // The capture is awaited after the membership commit, so the session is checked again
            // before the row and payload are stored.
            var (localRow, wirePayload) = await CaptureActResult(token.AttemptId, resultId);
            if (token.OwnerUid != CurrentOwnerUid() ||
                token.Generation != CurrentGeneration())
                return;

            expected = Current;
            var prepared = await _store.RecordSavedActAsync(
                token.OwnerUid,
                token.RunId,
                token.AttemptId,
                resultId,
                localRow,
                wirePayload,
                token.Generation,
                token.ComponentIndex);
            if (expected is not null && FullRunRecord.SameRunId(expected.RunId, token.RunId))
                RefreshCurrent(expected, prepared);
        }
        catch (Exception)
        {
            // The saved result stays; recording it on the run is left for a later attempt.
        }
    }

    /// <summary>
    /// A result that arrived while no leg believed it was running: recorded so the
    /// membership refuses it rather than guessing where it belonged.
    /// <para>
    /// The persisted record is updated, not only the in-memory one, because a result left over
    /// from a detached run can reach this while nothing holds the run.
    /// </para>
    /// The owner is the held run's owner when it is this run, otherwise the current owner.
    /// </summary>
    public async Task NoteStrayResultAsync(string runId, string resultId, string? attemptId = null)
    {
        if (string.IsNullOrWhiteSpace(resultId)) return;

        // The result id is noted before the write, so membership knows it even if the write fails.
        FullRunMembership.NoteLegStarted(resultId);

        var record = Current;
        var owner = record is not null && FullRunRecord.SameRunId(record.RunId, runId)
            ? record.OwnerUid
            : CurrentOwnerUid();
        try
        {
            // No expected generation is passed, because a stray result can arrive for a run that
            // nothing holds.
            var committed = await _store.UpdateAsync(owner, runId, null,
                latest =>
                {
                    latest.NoteStrayResult(resultId);
                    if (!string.IsNullOrEmpty(attemptId))
                        latest.ResolveActResult(attemptId!, resultId);
                    return true;
                });
            if (record is not null && FullRunRecord.SameRunId(record.RunId, runId))
                RefreshCurrent(record, committed);
        }
        catch (Exception)
        {
            // The held copy still records it.
            if (record is not null && FullRunRecord.SameRunId(record.RunId, runId))
                record.NoteStrayResult(resultId);
        }

        FullRunMembership.Invalidate();
    }

    // ----- state the page needs across calls ----------------------------------

    /// <summary>The leg the current record had mid-flight when the app closed, or null.</summary>
    public FullRunActiveLeg? RestoredActiveLeg =>
        Current?.ActiveLeg is { } leg
            ? new FullRunActiveLeg
            {
                Index = leg.Index,
                Code = leg.Code,
                AttemptId = leg.AttemptId,
                StartedAtUtc = leg.StartedAtUtc
            }
            : null;

    /// <summary>
    /// Whether a completion callback still applies to the run on screen. A callback is
    /// checked against what the host holds NOW, and a mismatch is discarded rather than
    /// written.
    /// </summary>
    public bool IsCallbackForCurrentLeg(string runId, string attemptId, out string reason)
    {
        var record = Current;
        if (record is null)
        {
            reason = "no run on screen";
            return false;
        }
        if (!FullRunRecord.SameRunId(record.RunId, runId))
        {
            reason = $"run {runId} is not the run on screen ({record.RunId})";
            return false;
        }
        var ownerNow = CurrentOwnerUid();
        if (!string.Equals(ownerNow, record.OwnerUid, StringComparison.Ordinal))
        {
            // An empty current owner is reported as signed out rather than as an empty uid.
            reason = $"owner changed ({record.OwnerUid} -> {(string.IsNullOrEmpty(ownerNow) ? "signed out" : ownerNow)})";
            return false;
        }
        if (CurrentGeneration() != record.Generation)
        {
            reason = $"account generation moved ({record.Generation} -> {CurrentGeneration()})";
            return false;
        }
        if (record.ActiveLeg is null || !string.Equals(record.ActiveLeg.AttemptId, attemptId, StringComparison.Ordinal))
        {
            reason = $"attempt {attemptId} is not the active leg ({record.ActiveLeg?.AttemptId ?? "none"})";
            return false;
        }
        reason = string.Empty;
        return true;
    }

    // ----- completion and the rest of the run ---------------------------------

    /// <summary>Marks the leg complete and saves it. Returns the record's outcome.</summary>
    public async Task<FullRunCompletionOutcome> CompleteAsync(
        string runId,
        string planCode,
        string attemptId,
        string resultRef,
        string localRowJson,
        string wirePayloadJson)
    {
        // Callers may fire this from a callback that outlived the page.
        // The owner is checked inside the store write as well.
        if (!IsCallbackForCurrentLeg(runId, attemptId, out var staleReason))
            return FullRunCompletionOutcome.WrongAttempt;
        // Both payloads must be JSON objects before anything is written. A bad payload throws
        // instead of returning an outcome.
        RequirePayloads(localRowJson, wirePayloadJson);

        var record = RequireCurrent();
        var outcome = FullRunCompletionOutcome.WrongAttempt;
        var committed = await _store.UpdateAsync(
            record.OwnerUid, runId, record.Generation, latest =>
            {
                // The callback's component+attempt fence, checked inside the
                // store's commit lane against the store's own copy.
                if (!IsCallbackForCurrentLeg(runId, attemptId, out _)) return false;
                var component = latest.Components.FirstOrDefault(c =>
                    c.Code == planCode && c.AttemptId == attemptId && !c.IsCompleted);
                if (component is null)
                {
                    return false;
                }
                outcome = latest.CompleteComponent(
                    component.Index, attemptId, resultRef, localRowJson, wirePayloadJson,
                    FullAstbQaOverrides.IsShortened, DateTime.UtcNow);
                // Returning false drops the change, but outcome still carries the record's verdict
                // back to the caller.
                if (outcome != FullRunCompletionOutcome.Applied) return false;
                // An ACT completion resolves the result id named by the last part of its resultRef.
                if (planCode == "ACT")
                {
                    // LastIndexOf returns -1 when resultRef has no slash, so the +1 makes the
                    // substring start at 0 and the whole resultRef is used as the id. For example,
                    // "simulators/attentionControl/sessions/AB12" resolves "AB12", and "AB12"
                    // alone also resolves "AB12".
                    var resultIdOnly = resultRef.Substring(resultRef.LastIndexOf('/') + 1);
                    latest.ResolveActResult(attemptId, resultIdOnly);
                }
                return true;
            });
        RefreshCurrent(record, committed);
        // The membership cache is invalidated only when something was stored, and the notification
        // is sent only for a stored completion.
        if (committed is not null) FullRunMembership.Invalidate();
        // Triggers a resync after a durable completion. It is NOT an acknowledgement
        // that the cloud has the result.
        if (outcome == FullRunCompletionOutcome.Applied && committed is not null)
            NotifyDurableCloudMutation(committed.RunId);
        return outcome;
    }

    /// <summary>
    /// Abandons the leg that was running, putting the component back to pending, so a
    /// resume runs it again (decision D13). No-op without a current run or a leg.
    /// </summary>
    public async Task LeaveLegAsync()
    {
        var record = Current;
        if (record is null || record.ActiveLeg is null)
        {
            return;
        }

        try
        {
            // The leg is cleared only when it is still the leg this call captured.
            await ResolveEndedActAsync(record);
            var committed = await _store.UpdateAsync(
                record.OwnerUid, record.RunId, record.Generation,
                    latest =>
                    {
                        // Only the leg captured at the start is cleared. A leg begun after this
                        // call read Current is left alone.
                        if (latest.ActiveLeg?.AttemptId != record.ActiveLeg.AttemptId)
                        {
                            return false;
                        }
                        latest.ClearActiveLeg(DateTime.UtcNow);
                        return true;
                    });
            RefreshCurrent(record, committed);
        }
        catch (Exception)
        {
            // The component stays mid-flight; the next BeginLegAsync picks it up.
        }
    }

    /// <summary>Re-arms a pending leg for a retry after a recoverable save failure.</summary>
    public async Task<FullRunActiveLeg?> RetryLegAsync(string planCode)
    {
        var record = RequireCurrent();
        // First throws when no pending component has this code, so a retry is only possible for a
        // section that is still open.
        var pending = record.Components.First(c =>
            string.Equals(c.Code, planCode, StringComparison.OrdinalIgnoreCase) && !c.IsCompleted);
        // The pending component's result is marked stored on a copy, which becomes
        // the held run before the leg begins again.
        var copy = Draft(record);
        copy.MarkResultStored(pending.Index, DateTime.UtcNow);
        Current = copy;
        return await BeginLegAsync(planCode);
    }

    /// <summary>
    /// Removes the current record. Whole-record only (decision D13), so there is no
    /// call here that could delete one component and leave the rest.
    /// </summary>
    public async Task<bool> DiscardAsync(string runId)
    {
        var owner = CurrentOwnerUid();
        var local = await _store.LoadAsync(owner, runId);
        // Only a record loaded under the current owner and not migrated can be discarded. A
        // missing record returns false.
        if (local is null || local.MigratedFromV1) return false;
        // Settles the ACT membership before the run is abandoned.
        await ResolveEndedActAsync(local);
        var removed = await _store.UpdateAsync(
            owner, runId, local.Generation, latest => latest.Abandon(DateTime.UtcNow));
        if (removed is null) return false;
        // The held run is released only when it is the run that was discarded.
        if (Current is not null && FullRunRecord.SameRunId(Current.RunId, runId)) Detach();
        FullRunMembership.Invalidate();
        NotifyDurableCloudMutation(removed.RunId);
        return true;
    }

    /// <summary>
    /// Imports the V-1 records before the Resume list is built. Requires a signed-in,
    /// non-anonymous owner; a V-1 progress file stamped with another owner is not imported.
    /// </summary>
    public Task<int> MigrateLegacyRecordsAsync() =>
        MigrateLegacyRecordsAsync(
            () => AuthService.Instance.IsAnonymous,
            () => ProgressSyncManager.Instance.LocalOwnerUid,
            () => FullRunProgressStore.LoadAllAsync());

    internal async Task<int> MigrateLegacyRecordsAsync(
        Func<bool> isAnonymous,
        Func<string?> localOwnerUid,
        Func<Task<IReadOnlyDictionary<string, FullRunProgress>>> loadV1Rows,
        AstbRunPlanDocument? plan = null)
    {
        // No owner, no import.
        var owner = CurrentOwnerUid();
        if (string.IsNullOrWhiteSpace(owner)) return 0;

        if (isAnonymous()) return 0;
        var v1Owner = localOwnerUid();
        // A V-1 file with no stamped owner is imported under the current owner. A file stamped
        // with a different owner is not.
        if (!string.IsNullOrWhiteSpace(v1Owner) &&
            !string.Equals(v1Owner, owner, StringComparison.Ordinal))
            return 0;

        var rows = await loadV1Rows();
        if (rows is null || rows.Count == 0) return 0;

        var migrated = await _store.MigrateV1Async(owner, rows.Values, DateTime.UtcNow,
            plan ?? AstbRunPlanLoader.Load());
        // The membership cache is invalidated only when at least one record was migrated.
        if (migrated > 0) FullRunMembership.Invalidate();
        return migrated;
    }

    FullRunRecord RequireCurrent() =>
        Current ?? throw new InvalidOperationException("No Full Test V2 run is on screen.");

    // ----- frozen ACT profile (decision D1) ------------------------------------

    static string ResultDatabasePath => System.IO.Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "EvveRa.db3");

    internal static FullRunActProfileSnapshot? CaptureActProfileSnapshot()
    {
        ACTEffectiveProfile? effective;
        try
        {
            // A failure to read the live profile is treated as no profile, which freezes the
            // built-in values rather than blocking the start.
            effective = ACTSaving.ProfileSnapshot();
        }
        catch (Exception)
        {
            effective = null;
        }
        return CaptureActProfileSnapshot(
            effective, ACTSaving.IsTestChannel);
    }

    internal static FullRunActProfileSnapshot? CaptureActProfileSnapshot(
        ACTEffectiveProfile? effective,
        bool testChannel,
        string? folder = null)
    {
        // Without an effective profile the built-in values are frozen. A profile that
        // is not bundled also keeps its raw revision read back from the cache.
        var values = effective?.Values ?? ACTProfile.BuiltIn;
        var source = effective?.Source ?? ACTProfileSource.Bundled;
        var revision = effective?.Revision ?? "builtin-3";

        var snapshot = BuildActProfileSnapshot(
            values,
            revision,
            effective?.Generation ?? 0,
            source,
            testChannel ? "test" : "live",
            DateTime.UtcNow);
        // Only a bundled source freezes without raw JSON. Any other source needs its cached file,
        // and a failure to read it propagates from here, because only the ProfileSnapshot call
        // above is caught.
        snapshot.Profile = source switch
        {
            ACTProfileSource.Bundled => null,
            _ => ReadRawRevisionFromCache(
                revision,
                testChannel,
                snapshot.Generation,
                folder)
        };
        return snapshot;
    }

    static string RawProfileFolder =>
        System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "EvveRa", "FullRunProfiles");

    /// <summary>
    /// The file name hashes channel, generation and revision together, so the same revision under
    /// another channel or generation gets its own file. The bool formats as "True" or "False".
    /// </summary>
    static string RawProfilePath(
        string folder, string revision, bool testChannel, long generation) =>
        System.IO.Path.Combine(
            folder,
            FullRunCanonicalJson.Sha256Hex(
                $"{testChannel}:{generation}:{revision}") + ".json");

    /// <summary>
    /// Keeps the profile of the active revision from a pointer/revision payload,
    /// keyed by channel, generation and revision. A payload that does not match
    /// leaves any existing file alone.
    /// </summary>
    internal static void PreserveRawProfile(
        JsonElement payload, bool testChannel, string? folder = null)
    {
        // Only a payload whose revision id equals the pointer's activeRevision, with an integer
        // generation and an object profile, is kept. Anything else returns before the folder is
        // touched.
        if (!payload.TryGetProperty("pointer", out var pointer) ||
            pointer.ValueKind != JsonValueKind.Object ||
            !payload.TryGetProperty("revision", out var revisionEnvelope) ||
            revisionEnvelope.ValueKind != JsonValueKind.Object ||
            !pointer.TryGetProperty("activeRevision", out var active) ||
            !pointer.TryGetProperty("generation", out var generation) ||
            !generation.TryGetInt64(out var generationValue) ||
            !revisionEnvelope.TryGetProperty("id", out var idElement) ||
            idElement.GetString() != active.GetString() ||
            !revisionEnvelope.TryGetProperty("profile", out var profile) ||
            profile.ValueKind != JsonValueKind.Object)
            return;

        folder ??= RawProfileFolder;
        System.IO.Directory.CreateDirectory(folder);
        var path = RawProfilePath(
            folder, idElement.GetString()!, testChannel, generationValue);
        // The profile is written to a uniquely named temporary file and then moved over the
        // target. A reader sees either the old file or the complete new one. CreateNew fails
        // rather than reusing a file that already exists.
        var temporary = path + "." +
                        Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            var payloadBytes = System.Text.Encoding.UTF8
                .GetBytes(profile.GetRawText());
            using (var stream = new FileStream(
                temporary,
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.None))
            {
                stream.Write(payloadBytes, 0, payloadBytes.Length);
                // The data is flushed to disk before the move, so the renamed file does not point
                // at content that is still only buffered.
                stream.Flush(flushToDisk: true);
            }
            // Only the revision's profile is written, so the rest of the payload
            // cannot change the cached file.
            File.Move(temporary, path, overwrite: true);
        }
        finally
        {
            // After a successful move the temporary file no longer exists. This only removes one
            // that was left behind by a failed write or move.
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }

    internal static JsonElement? ReadRawRevisionFromCache(
        string revision,
        bool testChannel,
        long generation,
        string? folder = null)
    {
        var path = RawProfilePath(
            folder ?? RawProfileFolder, revision, testChannel, generation);
        // A missing file throws rather than falling back to other values, so a run never freezes a
        // profile it cannot reproduce.
        if (!System.IO.File.Exists(path))
            throw new InvalidOperationException(
                "The original profile for this run is unavailable. Refresh the ACT menu and retry.");
        using var document = JsonDocument.Parse(
            System.IO.File.ReadAllText(path));
        if (document.RootElement.ValueKind != JsonValueKind.Object)
            throw new InvalidOperationException("The original profile is unreadable.");
        // The element is cloned because the JsonDocument is disposed when this method returns.
        return document.RootElement.Clone();
    }

    internal static FullRunActProfileSnapshot BuildActProfileSnapshot(
        ACTProfile values,
        string revision,
        long generation,
        ACTProfileSource source,
        string channel,
        DateTime nowUtc)
    {
        // Every effective value is stored as a JSON number element so the snapshot can be
        // canonicalized and compared as JSON.
        JsonElement Int(int value) => JsonSerializer.SerializeToElement(value);

        var effective = new Dictionary<string, JsonElement>
        {
            ["fullAttemptSeconds"] = Int(values.FullAttemptSeconds),
            ["fullAttempts"] = Int(values.FullAttempts),
            ["accuracyPct"] = Int(values.Pass.AccuracyPct),
            ["avgReactionCentis"] = Int(values.Pass.AvgReactionCentis),
            ["startLevel"] = Int(values.Adaptive.StartLevel),
            ["promoteStreak"] = Int(values.Adaptive.PromoteStreak),
            ["fastStartStreak"] = Int(values.Adaptive.FastStartStreak),
            ["demoteMisses"] = Int(values.Adaptive.DemoteMisses),
            ["demoteWindow"] = Int(values.Adaptive.DemoteWindow),
            ["speedLimitMs"] = Int(values.Adaptive.SpeedLimitMs),
            ["currentLevelSharePct"] = Int(values.Adaptive.CurrentLevelSharePct),
            ["colors"] = JsonSerializer.SerializeToElement(
                (values.Colors ?? Array.Empty<ACTColorName>())
                .Select(c => c.ToString().ToLowerInvariant())
                .ToList()),
            ["arrowCount"] = Int(values.ArrowCount),
            ["gapMs"] = Int(values.ItemGapMs)
        };

        return new FullRunActProfileSnapshot
        {
            SnapshotVersion = 1,
            Revision = revision ?? string.Empty,
            Generation = generation,
            Source = source.ToString().ToLowerInvariant(),
            Channel = channel,
            ClientLevel = 1,
            CapturedAtUtc = nowUtc,
            // The raw profile is filled in by the caller when it is not bundled.
            Profile = null,
            Effective = effective
        };
    }
}
