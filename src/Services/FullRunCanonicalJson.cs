/*
 * Turns a run plan's chosen preset into one canonical JSON string and a lowercase SHA-256 hex
 * digest of it, so equal plans give byte-identical text and the same lock hash. BuildSnapshot
 * walks the preset's component order and looks each code up among the plan's component
 * definitions. It assembles object text by hand from ordinally sorted dictionaries, passing every
 * value through CanonicalString, EcmaNumber or Canonicalize before joining. Canonicalize handles
 * arbitrary parsed JSON, such as lock values, with sorted keys and no null. The two small classes
 * at the end carry the outcome of a remote hydration and the owner epoch it ran under.
 */
using System;
using System.Linq;
using System.Text.Json;
using QuadeLia.Models;
using QuadeLia.Services;
using QuadeLia.Services.FullTestSession;

namespace QuadeLia.Services
{
    /// <summary>Canonical JSON serialization and SHA-256 hashing of a run-plan lock snapshot.
    /// Pure formatting; keys are compared ordinally.</summary>
    public static class FullRunCanonicalJson
    {
        /// <summary>canonical_json: 1, UTF-8 SHA-256.</summary>
        public const int SnapshotVersion = 1;

        /// <summary>
        /// Hashes the UTF-8 bytes of the text and renders each byte as two lowercase hex digits,
        /// giving 64 characters; a null input hashes the same as an empty string.
        /// </summary>
        public static string Sha256Hex(string text)
        {
            using var sha = System.Security.Cryptography.SHA256.Create();
            return string.Concat(sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(text ?? string.Empty)).Select(b => b.ToString("x2")));
        }

        // JCS: deterministic objects (UTF-16 code-unit sorted keys), arrays keep their order,
        // numbers EcmaScript ToString, strings = JSON escapes (\" \\ \n \r \t \b \f and
        // \u00XX lowercase hex ONLY for other controls). No null.
        public static string CanonicalString(string value)
        {
            var sb = new System.Text.StringBuilder("\"");
            // A null value is written as the empty string "" rather than rejected.
            foreach (char c in value ?? string.Empty)
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\b': sb.Append("\\b"); break;
                    case '\f': sb.Append("\\f"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        if (c < 0x20) sb.Append($"\\u{(int)c:x4}");
                        else sb.Append(c);
                        break;
                }
            return sb.Append('"').ToString();
        }

        // ES ToString(Number) — shortest round-trip with JS exponential/0.000001 rules.
        public static string EcmaNumber(double value)
        {
            // JSON has no form for these, so they throw instead of producing text.
            if (double.IsNaN(value) || double.IsInfinity(value)) throw new InvalidOperationException("NaN and Infinity are not canonical");
            // Zero of either sign returns "0", so negative zero loses its sign.
            if (value == 0) return "0";
            // The round-trip text is split into sign, mantissa digits and decimal exponent, then
            // laid out again by the ECMAScript rules below.
            string r = value.ToString("R", System.Globalization.CultureInfo.InvariantCulture);
            bool neg = r.StartsWith("-", StringComparison.Ordinal);
            if (neg) r = r[1..];
            string mant = r, expPart = "0";
            int e = r.IndexOfAny(new[] { 'E', 'e' });
            if (e >= 0) { mant = r[..e]; expPart = r[(e + 1)..]; }
            int exp = int.Parse(expPart, System.Globalization.CultureInfo.InvariantCulture);
            int dot = mant.IndexOf('.');
            int f = dot < 0 ? mant.Length : dot;
            string x = (dot < 0 ? mant : mant.Remove(dot, 1)); // significant digits excluding the decimal point
            // x holds the digits and n is where the decimal point falls after the first n of them;
            // leading zeros are stripped, each moving n left, e.g. "0.001" gives x "0001", n 1,
            // then x "1", n -2.
            int n = f + exp;
            int lead = 0; while (lead < (x.Length - 1) && x[lead] == '0') { lead++; n--; }
            // Trailing zeros are dropped because n already implies them; "100" becomes x "1" with
            // n 3.
            x = x[lead..].TrimEnd('0');
            if (x.Length == 0) return "0";
            int kLen = x.Length;
            string s;
            // Four layouts: an integer padded with zeros when n is at most 21 (1e20 gives 1 and
            // twenty zeros); a point inside the digits (x "12345", n 3 gives 123.45); "0." plus
            // zeros for n from -5 to 0 ("0.001"); otherwise exponent form with a sign, e.g.
            // "1.5E-07" gives x "15", n -6 and prints 1.5e-7, and 1E+21 prints 1e+21.
            if (kLen <= n && n <= 21) s = x + new string('0', n - kLen);
            else if (0 < n && n <= 21) s = x[..n] + "." + x[n..];
            else if (-6 < n && n <= 0) s = "0." + new string('0', -n) + x;
            else { int ex = n - 1; s = (kLen == 1 ? x : x[..1] + "." + x[1..]) + "e" + (ex < 0 ? "-" : "+") + Math.Abs(ex).ToString(System.Globalization.CultureInfo.InvariantCulture); }
            return (neg ? "-" : string.Empty) + s;
        }

        /// <summary>
        /// Integer literals with no point or exponent that fit in a long are printed exactly, so
        /// 12345678901234567 keeps all its digits; anything else, such as 1.0 or 1e2, is read as a
        /// double and goes through EcmaNumber, giving 1 and 100.
        /// </summary>
        private static string CanonicalNumber(JsonElement element)
        {
            string raw = element.GetRawText();
            if (element.TryGetInt64(out long i) && raw.IndexOfAny(new[] { '.', 'e', 'E' }) < 0)
                return i.ToString(System.Globalization.CultureInfo.InvariantCulture);
            return EcmaNumber(element.GetDouble());
        }

        /// <summary>
        /// Recurses over a parsed element: arrays keep their order, object members are sorted by
        /// ordinal name and written as name:value with no whitespace, and JSON null or any other
        /// kind throws. Duplicate member names are not merged; the stable sort keeps both in source
        /// order.
        /// </summary>
        public static string Canonicalize(JsonElement element) => element.ValueKind switch
        {
            JsonValueKind.True => "true",
            JsonValueKind.False => "false",
            JsonValueKind.Number => CanonicalNumber(element),
            JsonValueKind.String => CanonicalString(element.GetString()),
            JsonValueKind.Array => "[" + string.Join(",", element.EnumerateArray().Select(Canonicalize)) + "]",
            JsonValueKind.Object => "{" + string.Join(",",
                element.EnumerateObject().ToList()
                    .OrderBy(p => p.Name, StringComparer.Ordinal)
                    .Select(p => CanonicalString(p.Name) + ":" + Canonicalize(p.Value))) + "}",
            _ => throw new InvalidOperationException("null is not canonical"),
        };

        /// <summary>
        /// Parsing comes first, so malformed JSON fails in JsonDocument.Parse before any output;
        /// the document is disposed once the string is built.
        /// </summary>
        public static string Canonicalize(string json)
        {
            using var doc = JsonDocument.Parse(json);
            return Canonicalize(doc.RootElement);
        }

        /// <summary>ASTB family vs OAR family.</summary>
        public static string ExamForPreset(string presetKey)
            => string.Equals(presetKey, "oar", StringComparison.OrdinalIgnoreCase) ? "OAR" : "ASTB";

        /// <summary>Canonical snapshot string for the selected preset, composed from the given
        /// plan (preset order, components and lock profiles).
        /// <para>Top-level keys, ordinal sorted: snapshotVersion, exam, schemaVersion,
        /// planVersion, preset, components[]. Each component entry: index, code, kind,
        /// required, and optionally lockProfile + lockValues.</para></summary>
        public static string BuildSnapshot(AstbRunPlanDocument plan, string presetKey)
        {
            if (plan == null) throw new ArgumentNullException(nameof(plan));
            // An unknown preset key throws rather than yielding an empty snapshot.
            if (!plan.Presets.TryGetValue(presetKey, out var preset))
                throw new ArgumentException("Unknown preset: " + presetKey, nameof(presetKey));
            // Codes are matched case-insensitively and the emitted code is the definition's
            // spelling, not the preset's; two definitions whose codes differ only by case make
            // ToDictionary throw.
            var defByCode = plan.Components.ToDictionary(c => c.Code, StringComparer.OrdinalIgnoreCase);
            var entries = new System.Collections.Generic.List<string>();
            for (int i = 0; i < preset.Order.Count; i++)
            {
                string code = preset.Order[i];
                if (!defByCode.TryGetValue(code, out var def))
                    throw new InvalidOperationException("Preset " + presetKey + " references unknown code " + code);
                // The sorted dictionary emits keys as code, index, kind, lockProfile, lockValues,
                // required; values are already canonical text, and index is the zero-based
                // position in the preset order.
                var fields = new System.Collections.Generic.SortedDictionary<string, string>(StringComparer.Ordinal)
                {
                    ["index"] = i.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    ["code"] = CanonicalString(def.Code),
                    ["kind"] = CanonicalString(def.Kind),
                    ["required"] = "true",
                };
                // A blank or whitespace-only profile name omits both lock keys; a named profile
                // missing from the plan throws.
                if (!string.IsNullOrWhiteSpace(def.LockProfile))
                {
                    if (plan.LockProfiles == null || !plan.LockProfiles.TryGetValue(def.LockProfile, out var lockVals))
                        throw new InvalidOperationException("Component " + code + " names unknown lock profile " + def.LockProfile);
                    fields["lockProfile"] = CanonicalString(def.LockProfile);
                    fields["lockValues"] = CanonicalizeLockValues(lockVals);
                }
                entries.Add("{" + string.Join(",", fields.Select(f => CanonicalString(f.Key) + ":" + f.Value)) + "}");
            }
            // Top-level keys come out as components, exam, planVersion, preset, schemaVersion,
            // snapshotVersion, because the dictionary sorts them ordinally.
            var root = new System.Collections.Generic.SortedDictionary<string, string>(StringComparer.Ordinal)
            {
                ["snapshotVersion"] = SnapshotVersion.ToString(System.Globalization.CultureInfo.InvariantCulture),
                ["exam"] = CanonicalString(ExamForPreset(presetKey)),
                ["schemaVersion"] = plan.SchemaVersion.ToString(System.Globalization.CultureInfo.InvariantCulture),
                ["planVersion"] = plan.PlanVersion.ToString(System.Globalization.CultureInfo.InvariantCulture),
                ["preset"] = CanonicalString(presetKey),
                ["components"] = "[" + string.Join(",", entries) + "]",
            };
            return "{" + string.Join(",", root.Select(f => CanonicalString(f.Key) + ":" + f.Value)) + "}";
        }

        /// <summary>`sha256(utf8(canonicalString))` over the snapshot.</summary>
        public static string LockHash(AstbRunPlanDocument plan, string presetKey) => Sha256Hex(BuildSnapshot(plan, presetKey));

        /// <summary>
        /// Loads the bundled plan on each call and hashes the exact string it returns, so the pair
        /// always matches, the same as BuildSnapshot and LockHash on that plan.
        /// </summary>
        public static (string Snapshot, string LockHash) BundledSnapshot(string presetKey)
        {
            string snapshot = BuildSnapshot(AstbRunPlanLoader.Load(), presetKey);
            return (snapshot, Sha256Hex(snapshot));
        }

        /// <summary>
        /// Profile keys are sorted ordinally and each boxed value canonicalized; types outside the
        /// listed primitives, such as float or decimal, are serialized with JsonSerializer defaults
        /// and then canonicalized as JSON.
        /// </summary>
        private static string CanonicalizeLockValues(System.Collections.Generic.Dictionary<string, object> values)
        {
            var fields = new System.Collections.Generic.SortedDictionary<string, string>(StringComparer.Ordinal);
            foreach (var kv in values) fields[kv.Key] = CanonicalizeBoxed(kv.Value);
            return "{" + string.Join(",", fields.Select(f => CanonicalString(f.Key) + ":" + f.Value)) + "}";
        }

        // Lock values map from a parsed JsonElement or a boxed primitive
        // (bool/string/int/long/double); null is rejected.
        private static string CanonicalizeBoxed(object value) => value switch
        {
            JsonElement element => Canonicalize(element),
            bool b => b ? "true" : "false",
            string s => CanonicalString(s),
            int i => i.ToString(System.Globalization.CultureInfo.InvariantCulture),
            long l => l.ToString(System.Globalization.CultureInfo.InvariantCulture),
            double d => EcmaNumber(d),
            null => throw new InvalidOperationException("null is not canonical"),
            _ => Canonicalize(JsonSerializer.SerializeToElement(value)),
        };
    }

    /// <summary>Outcome of owner hydration into authenticated recovery (unit-testable).</summary>
    public sealed class FullRunRemoteContinueResult
    {
        public bool Ready { get; init; }
        public bool Wrote { get; init; }
        public FullRunRecord Record { get; init; }
        public string Refusal { get; init; } = string.Empty;
        public string Detail { get; init; } = string.Empty;
        /// <summary>
        /// Defaults to Refused, so a result built without setting Disposition reads as a refusal
        /// and UpdateRequired is false.
        /// </summary>
        public FullRunRemoteHydrationDisposition Disposition { get; init; } = FullRunRemoteHydrationDisposition.Refused;
        public bool UpdateRequired => Disposition == FullRunRemoteHydrationDisposition.UpdateRequired;
        public FullRunEntitlementVerdict Entitlement { get; init; }
    }

    /// <summary>The owner epoch (uid, generation) and the delivery sink a hydration ran under.</summary>
    public sealed class FullRunOwnerCapability
    {
        /// <summary>
        /// Uid defaults to empty and Delivery to null when the initializer leaves them unset.
        /// </summary>
        public long Generation { get; init; }
        public string Uid { get; init; } = string.Empty;
        public FullTestSessionDelivery Delivery { get; init; }
    }
}
