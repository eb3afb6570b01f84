/*
 * Identifies, compares and formats database version strings made of a prefix (v, testing, draft or
 * archived) followed by four underscore-separated numbers. IsNewer compares the numeric parts in
 * order and uses prefix rank only to break ties. It falls back to ordinal string comparison when
 * either side does not split into four integers. AreEqual and ToReadableVersion rewrite any known
 * prefix to "v" first, so prefix differences are ignored there. BundleSupersedesDownloaded
 * compares the bundled constant against a downloaded version only if that version matches the
 * strict pattern.
 */
using System.Text.RegularExpressions;

namespace QuadeLia.Services;

public static class DatabaseVersionConfig
{
    public const string BundledBaseVersion = "v2026_07_17_001";
    public const string BundledBaseVersionReadable = "2026.07.17.001";
    public const string BundledBaseDescription = "July 2026 Base Database";

    /// <summary>
    /// Case-sensitive match of a lowercase prefix immediately followed by four digits, two, two and
    /// three, joined by underscores.
    /// </summary>
    private static readonly Regex StrictVersionIdRegex = new(
        @"^(v|testing|draft|archived)\d{4}_\d{2}_\d{2}_\d{3}$",
        RegexOptions.Compiled);

    public static bool IsStrictVersionId(string? version)
    {
        if (string.IsNullOrWhiteSpace(version))
        {
            return false;
        }

        return StrictVersionIdRegex.IsMatch(version.Trim());
    }

    /// <summary>
    /// Returns false for a missing or non-strict downloaded version, so the bundle only ever
    /// replaces versions it can recognize.
    /// </summary>
    public static bool BundleSupersedesDownloaded(string? downloadedVersion)
    {
        if (!IsStrictVersionId(downloadedVersion))
        {
            return false;
        }

        return IsNewer(BundledBaseVersion, downloadedVersion!.Trim());
    }

    /// <summary>
    /// Numeric parts decide first. For example, "v1_2_3_10" is newer than "v1_2_3_4" because
    /// release 10 beats 4, though an ordinal string compare would say the opposite. When all four
    /// numbers are equal, prefix rank decides, so v beats testing, draft and archived.
    /// </summary>
    public static bool IsNewer(string version1, string version2)
    {
        var v1Prefix = ExtractPrefix(version1);
        var v2Prefix = ExtractPrefix(version2);

        var normalizedV1 = NormalizeVersionForParsing(version1);
        var normalizedV2 = NormalizeVersionForParsing(version2);

        var v1Parts = ExtractVersionComponents(normalizedV1);
        var v2Parts = ExtractVersionComponents(normalizedV2);

        if (!v1Parts.HasValue || !v2Parts.HasValue)
        {
            // Reached when either side fails to parse, for instance when it has only three parts.
            // The normalized strings are then compared ordinally.
            return string.CompareOrdinal(normalizedV1, normalizedV2) > 0;
        }

        if (v1Parts.Value.Year != v2Parts.Value.Year)
            return v1Parts.Value.Year > v2Parts.Value.Year;

        if (v1Parts.Value.Month != v2Parts.Value.Month)
            return v1Parts.Value.Month > v2Parts.Value.Month;

        if (v1Parts.Value.Day != v2Parts.Value.Day)
            return v1Parts.Value.Day > v2Parts.Value.Day;

        if (v1Parts.Value.Release != v2Parts.Value.Release)
            return v1Parts.Value.Release > v2Parts.Value.Release;

        var v1Rank = PrefixRank(v1Prefix);
        var v2Rank = PrefixRank(v2Prefix);
        return v1Rank > v2Rank;
    }

    /// <summary>
    /// Prefixes are normalized away, so "testing1_2_3_4" equals "v1_2_3_4", even though IsNewer
    /// ranks the v form above it.
    /// </summary>
    public static bool AreEqual(string version1, string version2)
    {
        var normalizedV1 = NormalizeVersionForParsing(version1);
        var normalizedV2 = NormalizeVersionForParsing(version2);
        return string.Equals(normalizedV1, normalizedV2, StringComparison.OrdinalIgnoreCase);
    }

    public static string ToReadableVersion(string? version)
    {
        if (string.IsNullOrWhiteSpace(version))
        {
            return BundledBaseVersionReadable;
        }

        var normalized = NormalizeVersionForParsing(version);
        return normalized
            .TrimStart('v', 'V')
            .Replace('_', '.');
    }

    private static (int Year, int Month, int Day, int Release)? ExtractVersionComponents(string version)
    {
        if (string.IsNullOrWhiteSpace(version))
        {
            return null;
        }

        // TrimStart removes every leading v or V, not just one. Empty parts are discarded by the
        // split, so doubled underscores do not change the part count.
        var cleanVersion = version.Trim().TrimStart('v', 'V');

        var parts = cleanVersion.Split('_', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length != 4)
        {
            return null;
        }

        if (!int.TryParse(parts[0], out var year)) return null;
        if (!int.TryParse(parts[1], out var month)) return null;
        if (!int.TryParse(parts[2], out var day)) return null;
        if (!int.TryParse(parts[3], out var release)) return null;

        return (year, month, day, release);
    }

    private static string NormalizeVersionForParsing(string version)
    {
        if (string.IsNullOrWhiteSpace(version))
        {
            return string.Empty;
        }

        var trimmed = version.Trim();
        var lower = trimmed.ToLowerInvariant();

        // Only the prefix is matched case-insensitively and replaced by a lowercase "v". The rest
        // keeps its original casing and characters.
        if (lower.StartsWith("testing", StringComparison.Ordinal))
        {
            return "v" + trimmed["testing".Length..];
        }

        if (lower.StartsWith("draft", StringComparison.Ordinal))
        {
            return "v" + trimmed["draft".Length..];
        }

        if (lower.StartsWith("archived", StringComparison.Ordinal))
        {
            return "v" + trimmed["archived".Length..];
        }

        if (lower.StartsWith("v", StringComparison.Ordinal))
        {
            return "v" + trimmed[1..];
        }

        return trimmed;
    }

    private static string ExtractPrefix(string version)
    {
        if (string.IsNullOrWhiteSpace(version))
        {
            return "unknown";
        }

        var trimmed = version.Trim().ToLowerInvariant();

        if (trimmed.StartsWith("testing", StringComparison.Ordinal)) return "testing";
        if (trimmed.StartsWith("draft", StringComparison.Ordinal)) return "draft";
        if (trimmed.StartsWith("archived", StringComparison.Ordinal)) return "archived";
        if (trimmed.StartsWith("v", StringComparison.Ordinal)) return "v";

        return "unknown";
    }

    /// <summary>
    /// Unknown prefixes share the lowest rank with archived.
    /// </summary>
    private static int PrefixRank(string prefix) => prefix switch
    {
        "v" => 3,
        "testing" => 2,
        "draft" => 1,
        "archived" => 0,
        _ => 0
    };
}
