/*
 * Turns image URLs into asset names and extensions, and checks downloaded image bytes before they
 * are accepted. ExtractAssetNameFromUrl decodes a URL and cuts out the file name that comes before
 * a supported extension. ExtractMappedNameFromUrl then passes that name through MapImageName,
 * which renames one family of fraction images. ValidateDownloadedImageBytes runs its checks in a
 * fixed order: first empty payloads, then bytes with no PNG, JPEG or WebP signature, then a
 * SHA-256 mismatch when the URL carries a hash segment. Every member is static, and the only
 * shared state is read-only tables and a compiled regex.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace QuadeLia.Services
{
    internal static class AcademicAssetNaming
    {
        /// <summary>
        /// Order matters here: ExtractAssetNameFromUrl and ExtractImageExtension take the first
        /// entry that matches, and both compare ignoring case.
        /// </summary>
        internal static readonly string[] SupportedImageExtensions = { ".png", ".jpg", ".jpeg", ".webp" };
        internal static readonly string[] CategoryCandidates =
        {
            // Test manifests (prefixed with "Tests/" to distinguish from syllabus paths)
            Path.Combine("Tests", "Custom Test Questions (Math)"),
            Path.Combine("Tests", "Aviation (ANIT)"),
            Path.Combine("Tests", "Math (MST)"),
            Path.Combine("Tests", "Mechanical (MCT)"),
            Path.Combine("Tests", "Reading (RCT)"),

            // Syllabus/study-guide manifests
            Path.Combine("Syllabus", "Aviation"),
            Path.Combine("Syllabus", "Math"),
            Path.Combine("Syllabus", "Mechanical"),
            Path.Combine("Syllabus", "Reading"),
            Path.Combine("Syllabus", "PBM"),
            Path.Combine("Syllabus", "Overview"),
            Path.Combine("Syllabus", "BIVR"),
            Path.Combine("Syllabus", "NAFTI")
        };

        /// <summary>
        /// Matches exactly 64 hex digits, the length of a hex SHA-256 digest, between /hash/ and a
        /// closing slash. A digest at the very end of the path with no trailing slash is not
        /// matched.
        /// </summary>
        private static readonly Regex ContentHashPathRegex = new(
            "/hash/([0-9a-fA-F]{64})/",
            RegexOptions.Compiled);

        private static readonly byte[] PngSignature =
        {
            0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A
        };

        internal static string MapImageName(string imageName)
        {
            if (string.IsNullOrWhiteSpace(imageName))
            {
                return imageName;
            }

            // Fractions Addition image mappings
            if (imageName.StartsWith("fractionsQuestion", StringComparison.OrdinalIgnoreCase))
            {
                // Replace strips every case-insensitive occurrence, not only the prefix, so
                // fractionsQuestion3 becomes fractionAdditionExample3.
                var suffix = imageName.Replace("fractionsQuestion", string.Empty, StringComparison.OrdinalIgnoreCase);
                return $"fractionAdditionExample{suffix}";
            }

            // A name such as fractionsReviewQuestion2 does not start with fractionsQuestion, so it
            // reaches this branch and is returned unchanged, the same result as the final return.
            if (imageName.StartsWith("fractionsReviewQuestion", StringComparison.OrdinalIgnoreCase))
            {
                return imageName;
            }

            return imageName;
        }

        internal static string ExtractAssetNameFromUrl(string url)
        {
            if (string.IsNullOrWhiteSpace(url))
            {
                return string.Empty;
            }

            // The URL is percent-decoded before the search, so %20 in a file name becomes a space
            // in the returned name.
            var rawPath = Uri.UnescapeDataString(url.Trim());
            var lower = rawPath.ToLowerInvariant();
            foreach (var extension in SupportedImageExtensions)
            {
                var index = lower.LastIndexOf(extension, StringComparison.OrdinalIgnoreCase);
                if (index >= 0)
                {
                    var withoutExtension = rawPath.Substring(0, index);
                    var lastSeparator = withoutExtension.LastIndexOf('/');
                    return lastSeparator < 0 ? withoutExtension : withoutExtension.Substring(lastSeparator + 1);
                }
            }

            // No supported extension was found. A path keeps only its last segment with any
            // extension removed, and a string with no slash is returned as decoded.
            if (rawPath.Contains("/", StringComparison.Ordinal))
            {
                return Path.GetFileNameWithoutExtension(rawPath);
            }

            return rawPath;
        }

        internal static string ExtractMappedNameFromUrl(string url)
        {
            var assetName = ExtractAssetNameFromUrl(url);
            return MapImageName(assetName);
        }

        internal static string? ExtractImageExtension(string url)
        {
            if (string.IsNullOrWhiteSpace(url))
            {
                return null;
            }

            var decoded = Uri.UnescapeDataString(url.Trim());
            foreach (var extension in SupportedImageExtensions)
            {
                // Only an extension at the very end of the decoded URL counts, so a trailing query
                // string gives null. The list's lower-case spelling is returned, not the URL's.
                if (decoded.EndsWith(extension, StringComparison.OrdinalIgnoreCase))
                {
                    return extension;
                }
            }

            return null;
        }

        internal static string? TryExtractExpectedContentHash(string url)
        {
            if (string.IsNullOrWhiteSpace(url))
            {
                return null;
            }

            var decoded = Uri.UnescapeDataString(url.Trim());
            var match = ContentHashPathRegex.Match(decoded);
            if (!match.Success)
            {
                return null;
            }

            return match.Groups[1].Value.ToLowerInvariant();
        }

        internal static string ComputeSha256Lower(byte[] bytes)
        {
            // Empty input gives an empty string rather than the digest of zero bytes.
            if (bytes == null || bytes.Length == 0)
            {
                return string.Empty;
            }

            using var sha = SHA256.Create();
            var hashBytes = sha.ComputeHash(bytes);
            return Convert.ToHexString(hashBytes).ToLowerInvariant();
        }

        internal static bool HasSupportedImageSignature(byte[] bytes)
        {
            if (bytes == null)
            {
                return false;
            }

            // Each signature check first makes sure the array is long enough, so short payloads
            // fall through to false instead of indexing past the end.
            if (bytes.Length >= PngSignature.Length)
            {
                var isPng = true;
                for (var i = 0; i < PngSignature.Length; i++)
                {
                    if (bytes[i] != PngSignature[i])
                    {
                        isPng = false;
                        break;
                    }
                }
                if (isPng)
                {
                    return true;
                }
            }

            // JPEG: FF D8 FF
            if (bytes.Length >= 3 &&
                bytes[0] == 0xFF &&
                bytes[1] == 0xD8 &&
                bytes[2] == 0xFF)
            {
                return true;
            }

            // WebP: RIFF....WEBP
            if (bytes.Length >= 12 &&
                bytes[0] == (byte)'R' &&
                bytes[1] == (byte)'I' &&
                bytes[2] == (byte)'F' &&
                bytes[3] == (byte)'F' &&
                bytes[8] == (byte)'W' &&
                bytes[9] == (byte)'E' &&
                bytes[10] == (byte)'B' &&
                bytes[11] == (byte)'P')
            {
                return true;
            }

            return false;
        }

        internal static void ValidateDownloadedImageBytes(string url, byte[] bytes)
        {
            var assetName = ExtractAssetNameFromUrl(url);
            if (bytes == null || bytes.Length == 0)
            {
                throw new InvalidOperationException($"Downloaded image is empty: {assetName}");
            }

            if (!HasSupportedImageSignature(bytes))
            {
                throw new InvalidOperationException(
                    $"Downloaded payload is not a supported image (PNG/JPEG/WebP signature missing): {assetName}");
            }

            // Content is hash-checked only when the URL carries a /hash/ segment; otherwise any
            // payload with a valid signature passes. Empty payloads were already rejected above,
            // so actualHash here is always a full 64-digit digest.
            var expectedHash = TryExtractExpectedContentHash(url);
            if (expectedHash != null)
            {
                var actualHash = ComputeSha256Lower(bytes);
                if (!string.Equals(expectedHash, actualHash, StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidOperationException(
                        $"Downloaded image hash mismatch for {assetName}: expected {expectedHash}, got {actualHash}");
                }
            }
        }
    }
}
