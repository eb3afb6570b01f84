/*
 * Turns image source strings into ImageSource objects and substitutes protected copies of assets
 * under "Assets/PBM Assets/". For such a path it prefers an encrypted file known to
 * SecureContentManager: it returns at once a bitmap showing the fallback URI, which is later
 * filled with the decrypted bytes. Otherwise it loads a plaintext file from the install directory,
 * or else the fallback URI. Results are cached per absolute path, with separate keys for encrypted
 * and plaintext sources. ApplyEncryptedSources walks a visual tree and sends the URIs of existing
 * Image sources and ImageBrush backgrounds through the same resolution.
 */
using System.Runtime.InteropServices.WindowsRuntime;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;

namespace QuadeLia.Services
{
    public static class PbmEncryptedImageService
    {
        private const string MsAppxPrefix = "ms-appx:///";
        private const string PbmAssetsPrefix = "Assets/PBM Assets/";
        /// <summary>
        /// Shared across threads and never evicted. Keys ignore case, so differently cased
        /// spellings of one path share an entry.
        /// </summary>
        private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, ImageSource>
            ImageSourceCache = new(StringComparer.OrdinalIgnoreCase);

        public static ImageSource? CreateImageSource(string imageSourceValue)
        {
            if (string.IsNullOrWhiteSpace(imageSourceValue))
            {
                return null;
            }

            // Anything outside the PBM asset folder is loaded directly from the given value.
            if (!TryResolvePbmAssetPaths(imageSourceValue, out var absolutePath, out var fallbackUri))
            {
                return CreateBitmapImageSafe(imageSourceValue);
            }

            try
            {
                if (SecureContentManager.EncryptedFileExists(absolutePath))
                {
                    var encryptedCacheKey = BuildEncryptedCacheKey(absolutePath);
                    // A cached encrypted bitmap is returned even while its decryption may still be
                    // running.
                    if (ImageSourceCache.TryGetValue(encryptedCacheKey, out var cachedImageSource))
                    {
                        return cachedImageSource;
                    }

                    var deferredBitmap = CreateDeferredEncryptedBitmap(absolutePath, fallbackUri ?? imageSourceValue);
                    // If another caller added the key first, the stored bitmap is returned instead
                    // so all callers share one instance; the local one is the last resort.
                    if (ImageSourceCache.TryAdd(encryptedCacheKey, deferredBitmap))
                    {
                        return deferredBitmap;
                    }

                    if (ImageSourceCache.TryGetValue(encryptedCacheKey, out var raceImageSource))
                    {
                        return raceImageSource;
                    }

                    return deferredBitmap;
                }

                if (File.Exists(absolutePath))
                {
                    var plaintextCacheKey = BuildPlaintextCacheKey(absolutePath);
                    if (ImageSourceCache.TryGetValue(plaintextCacheKey, out var cachedPlaintextSource))
                    {
                        return cachedPlaintextSource;
                    }

                    var plaintextBitmap = CreateBitmapImageSafe(absolutePath);
                    // Only successful loads are cached, so a null result is retried on the next
                    // call.
                    if (plaintextBitmap != null)
                    {
                        ImageSourceCache.TryAdd(plaintextCacheKey, plaintextBitmap);
                    }

                    return plaintextBitmap;
                }
            }
            catch (Exception)
            {
                // Fall through to fallback URI behavior on load/decrypt errors.
            }

            // Reached when neither file exists, or when a check or load threw.
            return CreateBitmapImageSafe(fallbackUri ?? imageSourceValue);
        }

        /// <summary>
        /// Depth-first: the element itself is handled before its children, with one recursive call
        /// per child.
        /// </summary>
        public static void ApplyEncryptedSources(DependencyObject? root)
        {
            if (root == null)
            {
                return;
            }

            TryReplaceElementImageSources(root);

            var childCount = Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChildrenCount(root);
            for (var index = 0; index < childCount; index++)
            {
                ApplyEncryptedSources(Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChild(root, index));
            }
        }

        /// <summary>
        /// Only BitmapImage sources with a UriSource are re-resolved, since CreateImageSource needs
        /// the source string. Panel, Border and Control backgrounds go through
        /// TryReplaceImageBrush.
        /// </summary>
        private static void TryReplaceElementImageSources(DependencyObject element)
        {
            if (element is Image image &&
                image.Source is BitmapImage bitmapImage &&
                bitmapImage.UriSource != null)
            {
                var replacement = CreateImageSource(bitmapImage.UriSource.ToString());
                if (replacement != null)
                {
                    image.Source = replacement;
                }
            }

            if (element is Microsoft.UI.Xaml.Controls.Panel panel)
            {
                TryReplaceImageBrush(panel.Background, brush => panel.Background = brush);
            }

            if (element is Border border)
            {
                TryReplaceImageBrush(border.Background, brush => border.Background = brush);
            }

            if (element is Microsoft.UI.Xaml.Controls.Control control)
            {
                TryReplaceImageBrush(control.Background, brush => control.Background = brush);
            }
        }

        /// <summary>
        /// Sets the new ImageSource on the existing brush, then passes that same brush to apply to
        /// assign it to the owner's Background again; a null apply only updates the brush.
        /// </summary>
        private static void TryReplaceImageBrush(
            Microsoft.UI.Xaml.Media.Brush? brush,
            Action<Microsoft.UI.Xaml.Media.Brush>? apply)
        {
            if (brush is not ImageBrush imageBrush)
            {
                return;
            }

            if (imageBrush.ImageSource is not BitmapImage bitmapImage ||
                bitmapImage.UriSource == null)
            {
                return;
            }

            var replacement = CreateImageSource(bitmapImage.UriSource.ToString());
            if (replacement != null)
            {
                imageBrush.ImageSource = replacement;
                apply?.Invoke(imageBrush);
            }
        }

        private static bool TryResolvePbmAssetPaths(
            string sourceValue,
            out string absolutePath,
            out string fallbackUri)
        {
            absolutePath = string.Empty;
            fallbackUri = string.Empty;

            if (string.IsNullOrWhiteSpace(sourceValue))
            {
                return false;
            }

            var normalized = sourceValue.Trim();
            var hasMsAppxPrefix = normalized.StartsWith(MsAppxPrefix, StringComparison.OrdinalIgnoreCase);
            if (hasMsAppxPrefix)
            {
                normalized = normalized[MsAppxPrefix.Length..];
            }

            normalized = normalized.TrimStart('/').Replace('\\', '/');
            if (normalized.StartsWith("PBM Assets/", StringComparison.OrdinalIgnoreCase))
            {
                normalized = "Assets/" + normalized;
            }

            if (!normalized.StartsWith(PbmAssetsPrefix, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            fallbackUri = hasMsAppxPrefix ? sourceValue : MsAppxPrefix + normalized;
            absolutePath = Path.Combine(AppContext.BaseDirectory, normalized.Replace('/', Path.DirectorySeparatorChar));
            return true;
        }

        /// <summary>
        /// Distinct prefixes keep the encrypted and plaintext entries for the same path apart.
        /// </summary>
        private static string BuildEncryptedCacheKey(string absolutePath)
        {
            return "enc::" + absolutePath;
        }

        private static string BuildPlaintextCacheKey(string absolutePath)
        {
            return "plain::" + absolutePath;
        }

        /// <summary>
        /// Returns immediately. The decryption task starts without being awaited and catches its
        /// own exceptions, so the placeholder (the fallback URI image, or an empty bitmap) stays
        /// until it completes.
        /// </summary>
        private static Microsoft.UI.Xaml.Media.Imaging.BitmapImage CreateDeferredEncryptedBitmap(
            string absolutePath,
            string fallbackUri)
        {
            var bitmap = CreateBitmapImageSafe(fallbackUri) ?? new Microsoft.UI.Xaml.Media.Imaging.BitmapImage();
            _ = PopulateBitmapFromEncryptedPayloadAsync(bitmap, absolutePath);
            return bitmap;
        }

        private static async Task PopulateBitmapFromEncryptedPayloadAsync(
            Microsoft.UI.Xaml.Media.Imaging.BitmapImage targetBitmap,
            string absolutePath)
        {
            if (targetBitmap == null || string.IsNullOrWhiteSpace(absolutePath))
            {
                return;
            }

            try
            {
                var decryptedBytes = await SecureContentManager.DecryptBytesAsync(absolutePath);
                // Null or empty results, and bytes that fail the signature check below, leave the
                // placeholder in place.
                if (decryptedBytes == null || decryptedBytes.Length == 0)
                {
                    return;
                }

                if (!LooksLikeSupportedImage(decryptedBytes))
                {
                    return;
                }

                using var stream = new Windows.Storage.Streams.InMemoryRandomAccessStream();
                await stream.WriteAsync(decryptedBytes.AsBuffer());
                // Rewinds so SetSourceAsync reads from the first byte just written.
                stream.Seek(0);

                // Stops waiting on SetSourceAsync after five seconds; the cancellation ends up in
                // the OperationCanceledException handler.
                using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
                await targetBitmap.SetSourceAsync(stream).AsTask(timeout.Token);
            }
            catch (OperationCanceledException)
            {
                // Timed-out decrypt/image setup should not surface as unhandled async failure.
            }
            catch (Exception)
            {
                // Keep placeholder bitmap if decrypt/decode fails.
            }
        }

        /// <summary>
        /// Compares the leading bytes with the signatures the three flags are named for. Each check
        /// tests the length it needs first, so indexing stays in range, and data shorter than three
        /// bytes is rejected outright.
        /// </summary>
        private static bool LooksLikeSupportedImage(byte[] bytes)
        {
            if (bytes == null || bytes.Length < 3)
            {
                return false;
            }

            var isPng = bytes.Length >= 8 &&
                        bytes[0] == 0x89 &&
                        bytes[1] == 0x50 &&
                        bytes[2] == 0x4E &&
                        bytes[3] == 0x47;

            var isJpeg = bytes[0] == 0xFF && bytes[1] == 0xD8;

            var isWebp = bytes.Length >= 12 &&
                         bytes[0] == 0x52 &&
                         bytes[1] == 0x49 &&
                         bytes[2] == 0x46 &&
                         bytes[3] == 0x46 &&
                         bytes[8] == 0x57 &&
                         bytes[9] == 0x45 &&
                         bytes[10] == 0x42 &&
                         bytes[11] == 0x50;

            return isPng || isJpeg || isWebp;
        }

        /// <summary>
        /// First treats the value as a relative or absolute URI. If that throws, it retries the
        /// value as a path relative to AppContext.BaseDirectory, and returns null when that file
        /// doesn't exist or that attempt throws too.
        /// </summary>
        private static Microsoft.UI.Xaml.Media.Imaging.BitmapImage? CreateBitmapImageSafe(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return null;
            }

            try
            {
                return new Microsoft.UI.Xaml.Media.Imaging.BitmapImage(
                    new Uri(value, UriKind.RelativeOrAbsolute));
            }
            catch
            {
                try
                {
                    var relativePath = value.TrimStart('/').Replace('/', Path.DirectorySeparatorChar);
                    var absolutePath = Path.Combine(AppContext.BaseDirectory, relativePath);
                    if (File.Exists(absolutePath))
                    {
                        return new Microsoft.UI.Xaml.Media.Imaging.BitmapImage(new Uri(absolutePath));
                    }
                }
                catch
                {
                    // Keep placeholder/missing image when no asset is available.
                }

                return null;
            }
        }
    }
}
