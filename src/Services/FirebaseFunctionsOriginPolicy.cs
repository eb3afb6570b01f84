/*
 * Decides which Cloud Functions base URL the app calls and whether a Firebase bearer token may be
 * attached for a given origin. Resolve returns the fixed production origin unless development
 * overrides are allowed. In that case a local setting is tried first, then an environment
 * variable, and each must pass TryNormalizeDevelopmentBaseUrl. That helper accepts only the
 * production host over HTTPS on the default port at the root, or a loopback host, and rejects user
 * info, queries, fragments, backslashes, percent signs, dot segments and any text that differs
 * from its normalized form. A separate environment flag lets Functions network calls be switched
 * off for tests.
 */
using System;
using System.Net.Http;

namespace QuadeLia.Services;

/// <summary>
/// Endpoint selection is fail-closed: release builds always resolve to the production origin and
/// ignore local settings and environment overrides.
/// </summary>
internal static class FirebaseFunctionsOriginPolicy
{
    internal const string ProductionOrigin = "https://us-central1-sample-project.cloudfunctions.example";
    internal const string LocalSettingsOverrideKey = "firebaseFunctionsBaseUrl";
    internal const string DevelopmentOverrideEnvironmentVariable = "FIREBASE_FUNCTIONS_BASE_URL";
    internal const string TestNetworkDisableEnvironmentVariable = "ASTB_TEST_DISABLE_FIREBASE_FUNCTIONS_NETWORK";

    private const string ProductionHost = "us-central1-sample-project.cloudfunctions.example";

    /// <summary>
    /// Because this is false, the overloads without a flag always take the production-only
    /// branches. The overloads that take an explicit flag can still exercise the override branches.
    /// </summary>
    internal static bool BuildAllowsDevelopmentOverrides => false;

    internal static string Resolve(string? localSettingsValue, string? environmentValue)
        => Resolve(localSettingsValue, environmentValue, BuildAllowsDevelopmentOverrides);

    internal static string Resolve(string? localSettingsValue, string? environmentValue, bool allowDevelopmentOverrides)
    {
        if (!allowDevelopmentOverrides)
        {
            return ProductionOrigin;
        }

        if (TryNormalizeDevelopmentBaseUrl(localSettingsValue, out var localOverride))
        {
            return localOverride;
        }

        if (TryNormalizeDevelopmentBaseUrl(environmentValue, out var environmentOverride))
        {
            return environmentOverride;
        }

        return ProductionOrigin;
    }

    internal static bool CanAttachFirebaseBearerToken(string? origin)
        => CanAttachFirebaseBearerToken(origin, BuildAllowsDevelopmentOverrides);

    /// <summary>
    /// With overrides allowed, any origin the normalizer accepts may carry the token, including
    /// plain-HTTP loopback. Without them, the origin must be exactly the production HTTPS root: a
    /// trailing slash passes, but a "/v1" path, another port or a loopback host all fail.
    /// </summary>
    internal static bool CanAttachFirebaseBearerToken(string? origin, bool allowDevelopmentOverrides)
    {
        if (allowDevelopmentOverrides)
        {
            return TryNormalizeDevelopmentBaseUrl(origin, out _);
        }

        if (!TryNormalizeDevelopmentBaseUrl(origin, out _) ||
            !Uri.TryCreate(origin?.Trim(), UriKind.Absolute, out var uri))
        {
            return false;
        }

        return string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)
            && string.Equals(uri.Host, ProductionHost, StringComparison.OrdinalIgnoreCase)
            && uri.IsDefaultPort
            && string.Equals(uri.AbsolutePath, "/", StringComparison.Ordinal);
    }

    internal static bool IsFunctionsNetworkDisabledForTesting()
        => IsFunctionsNetworkDisabledForTesting(
            Environment.GetEnvironmentVariable(TestNetworkDisableEnvironmentVariable));

    /// <summary>
    /// Only "1", or "true" in any letter case, after trimming enables the switch. "yes", "0", null
    /// and everything else leave the network on.
    /// </summary>
    internal static bool IsFunctionsNetworkDisabledForTesting(string? value)
    {
        return string.Equals(value?.Trim(), "1", StringComparison.Ordinal)
            || string.Equals(value?.Trim(), "true", StringComparison.OrdinalIgnoreCase);
    }

    private static bool TryNormalizeDevelopmentBaseUrl(string? value, out string normalizedBaseUrl)
    {
        // Cleared first so every false return leaves an empty string behind.
        normalizedBaseUrl = string.Empty;
        var trimmed = value?.Trim();
        if (string.IsNullOrWhiteSpace(trimmed) ||
            !Uri.TryCreate(trimmed, UriKind.Absolute, out var uri) ||
            (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps) ||
            string.IsNullOrWhiteSpace(uri.Host) ||
            !string.IsNullOrEmpty(uri.UserInfo) ||
            !string.IsNullOrEmpty(uri.Query) ||
            !string.IsNullOrEmpty(uri.Fragment) ||
            trimmed.Contains('\\'))
        {
            return false;
        }

        var isProductionHost = string.Equals(uri.Host, ProductionHost, StringComparison.OrdinalIgnoreCase);
        // Loopback follows Uri.IsLoopback (localhost, 127.x and ::1), plus the one literal address
        // accepted here.
        var isLoopbackHost = uri.IsLoopback || string.Equals(uri.Host, "10.0.2.2", StringComparison.Ordinal);
        if (!isProductionHost && !isLoopbackHost)
        {
            return false;
        }

        // The production host gets no development latitude: HTTP, a custom port or any path is
        // rejected.
        if (isProductionHost &&
            (!string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase) ||
             !uri.IsDefaultPort ||
             !string.Equals(uri.AbsolutePath, "/", StringComparison.Ordinal)))
        {
            return false;
        }

        var authority = uri.GetLeftPart(UriPartial.Authority).TrimEnd('/');
        var path = string.Equals(uri.AbsolutePath, "/", StringComparison.Ordinal)
            ? string.Empty
            : uri.AbsolutePath.TrimEnd('/');

        // Reject percent encoding and path traversal segments so that a mistyped development setting
        // cannot redirect bearer tokens to an unrelated endpoint.
        if (path.Contains('%'))
        {
            return false;
        }

        // Blocks "." and ".." segments and empty segments written as "//" in the path.
        var segments = path.Split('/', StringSplitOptions.RemoveEmptyEntries);
        if (segments.Length > 0 &&
            (Array.Exists(segments, segment => segment == "." || segment == "..") ||
             path.Contains("//", StringComparison.Ordinal)))
        {
            return false;
        }

        var normalized = authority + path;
        // Uri quietly rewrites some inputs, for example collapsing "/a/../b" to "/b" or dropping
        // an explicit ":443" on HTTPS. Comparing the rebuilt text with the trimmed input
        // (case-insensitive, one trailing slash allowed) rejects any value that was rewritten.
        if (!string.Equals(trimmed, normalized, StringComparison.OrdinalIgnoreCase) &&
            !string.Equals(trimmed, normalized + "/", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        normalizedBaseUrl = normalized;
        return true;
    }
}
