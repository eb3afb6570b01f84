/*
 * Captures one finished simulator result as two compact JSON strings, and rebuilds a review leg
 * from the stored one. CaptureSimulatorAsync looks up the saved row by result id, falling back to
 * the attempt id. For ACT it reads session records and produces a local form and a gateway wire
 * form. For the other kinds it serializes the loaded test model as the local form and a sync-built
 * map as the wire form. RequirePayloads then requires both strings to be JSON objects.
 * LegFromEmbedded reads the local form back for each simulator kind, using Unbox to turn ACT
 * values into plain objects before ACTSessionRecord.FromFirestore parses them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using QuadeLia.Models;
using QuadeLia.Views.Tests.PBM.ACTSimulator.Engine;
using QuadeLia.Views.Tests.PBM.ACTSimulator.Services;

namespace QuadeLia.Services
{
    /// <summary>
    /// Capture and replay one completed simulator as embedded JSON.
    /// </summary>
    public static class FullRunResultEmbedding
    {
        /// <summary>
        /// Shared by serialization and deserialization with default property naming, so captured
        /// JSON reads back under the same names; output is unindented.
        /// </summary>
        private static readonly JsonSerializerOptions Options = new() { WriteIndented = false };

        public static async Task<(string Local, string Wire)> CaptureSimulatorAsync(
            string code, string attemptId, string resultId,
            string? databasePath = null, bool noteLiveMembership = true)
        {
            // A blank resultId falls back to attemptId, e.g. resultId "  " with attemptId "a1"
            // looks up "a1".
            string id = string.IsNullOrWhiteSpace(resultId) ? attemptId : resultId;
            if (string.IsNullOrWhiteSpace(id)
                || !FullRunSimulators.TryFromCode(code, out FullRunSimulatorKind _))
                throw new InvalidOperationException("The simulator result identity is invalid.");
            // Recorded before any loading, so the leg is noted even when the capture below then
            // fails.
            if (noteLiveMembership)
                FullRunMembership.NoteLegStarted(id);

            string local = string.Empty;
            string wire = string.Empty;
            try
            {
                var kind = FullRunSimulators.TryFromCode(code, out FullRunSimulatorKind value)
                    ? value : FullRunSimulatorKind.ACT;
                if (kind == FullRunSimulatorKind.ACT)
                {
                    List<ACTSessionRecord>? sessions;
                    // Without a database path the default ACT store is read; with one, the load
                    // runs inside ProgressSyncManager's RunACTLocalSaveAsync callback against that
                    // file.
                    if (databasePath == null)
                    {
                        sessions = await ACTSaving.LoadSessionsAsync();
                    }
                    else
                    {
                        sessions = null;
                        await ProgressSyncManager.Instance.RunACTLocalSaveAsync(async () =>
                        {
                            sessions = await new ACTDataService(databasePath).LoadSessionsAsync();
                        });
                        // The callback may leave sessions null, so it becomes an empty list and
                        // the lookup simply finds nothing.
                        sessions ??= new List<ACTSessionRecord>();
                    }
                    var record = (sessions ?? new List<ACTSessionRecord>()).FirstOrDefault(
                        s => SameId(s.Id, id));
                    // When no session matches, local and wire stay empty and RequirePayloads below
                    // throws the not-embedded error, which sits outside the try and is not
                    // wrapped.
                    if (record != null)
                    {
                        // Dates are converted to UTC and written in the round-trip "o" format
                        // before serializing.
                        var localData = record.FirestoreData(
                            d => d.ToUniversalTime().ToString("o"));
                        local = JsonSerializer.Serialize(localData, Options);
                        // A record with no gateway candidate throws here, and the catch below
                        // wraps it like any other failure.
                        var wireRecord = ACTSyncRules.GatewayCandidate(record)
                            ?? throw new InvalidOperationException(
                                "The saved ACT result has no valid wire payload.");
                        var wireData = wireRecord.FirestoreData(
                            d => d.ToUniversalTime().ToString("o"));
                        wire = JsonSerializer.Serialize(wireData, Options);
                    }
                }
                else
                {
                    // UAV, TI and DLT rows match on TestUUID and RC rows on GameUUID, each
                    // compared through SameId.
                    var all = await new UserProgressDataService().LoadAllTestDataAsync();
                    object? model = kind switch
                    {
                        FullRunSimulatorKind.UAV => all.UAVTests.FirstOrDefault(
                            r => SameId(r.TestUUID.ToString(), id)),
                        FullRunSimulatorKind.TI => all.TITests.FirstOrDefault(
                            r => SameId(r.TestUUID.ToString(), id)),
                        FullRunSimulatorKind.DLT => all.DLTTests.FirstOrDefault(
                            r => SameId(r.TestUUID.ToString(), id)),
                        FullRunSimulatorKind.RC => all.RCTests.FirstOrDefault(
                            r => SameId(r.GameUUID.ToString(), id)),
                        _ => null
                    };
                    if (model != null)
                        local = JsonSerializer.Serialize(
                            model, model.GetType(), Options);
                    // Local and wire come from separate sources, so either can be missing on its
                    // own; RequirePayloads rejects a half-filled pair.
                    var map = await ProgressSyncManager.Instance
                        .BuildSimulatorWireMapForRunRecordAsync(code, id);
                    if (map != null)
                        wire = JsonSerializer.Serialize(map, Options);
                }
            }
            catch (Exception ex)
            {
                // Every failure inside the try, including the gateway check above, surfaces as one
                // InvalidOperationException naming the code, with the cause as the inner
                // exception.
                throw new InvalidOperationException(
                    $"The saved {code} result could not be captured.", ex);
            }
            RequirePayloads(local, wire);
            return (local, wire);
        }

        /// <summary>
        /// Each payload must be non-blank and parse as a JSON object, e.g. "{}" passes, "[]" fails
        /// the kind check, and malformed text makes JsonDocument.Parse throw JsonException.
        /// </summary>
        internal static void RequirePayloads(string local, string wire)
        {
            foreach (string value in new[] { local, wire })
            {
                if (string.IsNullOrWhiteSpace(value))
                    throw new InvalidOperationException(
                        "The saved result is not fully embedded yet.");
                using JsonDocument document = JsonDocument.Parse(value);
                if (document.RootElement.ValueKind != JsonValueKind.Object)
                    throw new InvalidOperationException(
                        "The saved result payload must be an object.");
            }
        }

        /// <summary>
        /// Rebuild one exact review leg from embedded data, without network.
        /// </summary>
        public static FullAstbSimulatorReviewLeg? LegFromEmbedded(FullRunRecordComponent component)
        {
            // Returns null for a missing component, blank local JSON or an unknown code; any
            // deserialization error is also caught below and ends in null.
            if (component == null || string.IsNullOrWhiteSpace(component.LocalRowJson)
                || !FullRunSimulators.TryFromCode(component.Code, out var kind))
                return null;
            try
            {
                switch (kind)
                {
                    case FullRunSimulatorKind.UAV:
                        UAVTestData? u = JsonSerializer.Deserialize<UAVTestData>(component.LocalRowJson, Options);
                        return u == null ? null : new FullAstbSimulatorReviewLeg
                        {
                            PlanCode = "UAV", DateTaken = u.DateTaken, Uav = u
                        };
                    case FullRunSimulatorKind.TI:
                        TerrainIdentificationTestData? t = JsonSerializer.Deserialize<TerrainIdentificationTestData>(component.LocalRowJson, Options);
                        return t == null ? null : new FullAstbSimulatorReviewLeg
                        {
                            PlanCode = "TI", DateTaken = t.DateTaken, Ti = t
                        };
                    case FullRunSimulatorKind.DLT:
                        DichoticListeningTestData? d = JsonSerializer.Deserialize<DichoticListeningTestData>(component.LocalRowJson, Options);
                        // DLT and ACT dates are nullable and fall back to DateTime.MinValue.
                        return d == null ? null : new FullAstbSimulatorReviewLeg
                        {
                            PlanCode = "DLT", DateTaken = d.DateTaken ?? DateTime.MinValue, Dlt = d
                        };
                    case FullRunSimulatorKind.RC:
                        RearCockpitGameData? r = JsonSerializer.Deserialize<RearCockpitGameData>(component.LocalRowJson, Options);
                        return r == null ? null : new FullAstbSimulatorReviewLeg
                        {
                            PlanCode = "RC", DateTaken = r.DateTaken, Rc = r
                        };
                    case FullRunSimulatorKind.ACT:
                        // ACT rows are read as a string-keyed map whose values arrive as
                        // JsonElement; Unbox turns them into strings, numbers, lists and maps
                        // before FromFirestore parses them, with the record id taken from
                        // ResultIdOf.
                        var wire = JsonSerializer.Deserialize<Dictionary<string, object?>>(
                            component.LocalRowJson, Options);
                        if (wire == null) return null;
                        var act = ACTSessionRecord.FromFirestore(
                            wire.ToDictionary(p => p.Key, p => Unbox(p.Value),
                                StringComparer.Ordinal),
                            ResultIdOf(component), null);
                        return act == null ? null : new FullAstbSimulatorReviewLeg
                        {
                            PlanCode = "ACT", DateTaken = act.DateTaken ?? DateTime.MinValue, Act = act
                        };
                }
            }
            catch (Exception ex) { _ = ex; }
            return null;
        }

        /// <summary>
        /// Takes the text after the last slash of ResultRef, e.g. "x/y/r9" gives "r9"; a null
        /// ResultRef or one without a slash gives AttemptId, and a trailing slash gives an empty
        /// string.
        /// </summary>
        private static string ResultIdOf(FullRunRecordComponent c)
        {
            int slash = (c.ResultRef ?? string.Empty).LastIndexOf('/');
            return slash < 0 ? c.AttemptId : c.ResultRef![(slash + 1)..];
        }

        /// <summary>
        /// Converts a JsonElement tree into plain values recursively; anything that is not a
        /// JsonElement is returned unchanged, and an undefined kind becomes null.
        /// </summary>
        private static object? Unbox(object? value)
        {
            if (value is not JsonElement el) return value;
            switch (el.ValueKind)
            {
                case JsonValueKind.String: return el.GetString();
                case JsonValueKind.True: return true;
                case JsonValueKind.False: return false;
                case JsonValueKind.Null: return null;
                // Integers that fit in a long stay long and all other numbers become double: 42
                // gives 42L, while 42.0 fails TryGetInt64 and gives a double.
                case JsonValueKind.Number:
                    return el.TryGetInt64(out long l) ? (object)l : el.GetDouble();
                case JsonValueKind.Array:
                    return el.EnumerateArray().Select(e => Unbox(e)).ToList();
                case JsonValueKind.Object:
                    return el.EnumerateObject().ToDictionary(
                        p => p.Name, p => Unbox(p.Value), StringComparer.Ordinal);
                default: return null;
            }
        }

        /// <summary>
        /// Ids match after trimming and ignoring case, e.g. " AbC " equals "abc"; a blank id never
        /// matches, not even another blank.
        /// </summary>
        private static bool SameId(string a, string b) =>
            !string.IsNullOrWhiteSpace(a) && !string.IsNullOrWhiteSpace(b)
            && string.Equals(a.Trim(), b.Trim(), StringComparison.OrdinalIgnoreCase);
    }
}
