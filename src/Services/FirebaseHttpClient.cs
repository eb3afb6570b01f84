/*
 * Supplies the HTTP client for backend calls with automatic redirects turned off, plus helpers
 * that classify 3xx status codes. Because the handler never follows a redirect, a 3xx response
 * reaches the caller, which can map it to the redirect error code and skip fallbacks.
 */
using System;
using System.Net.Http;

namespace QuadeLia.Services;

/// <summary>
/// Backend Functions, Auth/token exchange, and admin audit non-success responses must fail closed before
/// an HTTP client automatically follows a cross-origin redirect with an application bearer token.
/// </summary>
internal sealed class FirebaseHttpClient : HttpClient
{
    /// <summary>
    /// The client owns the handler and disposes it with itself; the timeout is set per instance.
    /// </summary>
    internal FirebaseHttpClient(TimeSpan timeout) : base(CreateHandler(), disposeHandler: true)
    {
        Timeout = timeout;
    }

    private static HttpMessageHandler CreateHandler()
    {
        return new HttpClientHandler { AllowAutoRedirect = false };
    }
}

internal static class FirebaseHttpClientFactory
{
    internal const string CloudFunctionRedirectErrorCode = "cloud_function_redirect_not_allowed";

    internal static FirebaseHttpClient Create(TimeSpan timeout)
        => new FirebaseHttpClient(timeout);

    internal static bool ShouldAttemptCallableFallback(int statusCode)
        => !IsRedirectStatus(statusCode);

    /// <summary>
    /// The range is inclusive, so 300 and 399 both count as redirects.
    /// </summary>
    internal static bool IsRedirectStatus(int statusCode)
        => statusCode is >= 300 and <= 399;

    internal static string? GetCloudFunctionRedirectErrorCode(int statusCode)
        => IsRedirectStatus(statusCode) ? CloudFunctionRedirectErrorCode : null;

    /// <summary>
    /// Fallback is allowed for null and any other code. It is refused only for the test network
    /// switch, a blocked bearer token or a redirect.
    /// </summary>
    internal static bool ShouldAttemptVerificationEndpointFallback(string? cloudFunctionErrorCode)
        => cloudFunctionErrorCode is not "functions_network_disabled_for_tests"
            and not "firebase_bearer_token_blocked_for_origin"
            and not CloudFunctionRedirectErrorCode;
}
