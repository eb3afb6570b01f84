/*
 * Fills the help page's image sections when it is built, finding each image by base name in the
 * cloud-synced academic assets folder first and then in the app's bundled assets. For each
 * candidate extension, an encrypted copy is preferred over a plaintext file. An encrypted image
 * comes back as an empty bitmap that a background task decrypts, checks and fills later, while a
 * plaintext file becomes a bitmap loaded from a URI. A failure at any step gives null or leaves
 * the section unchanged rather than throwing. CycleImages can step a section through one of the
 * image lists and wraps at the end.
 */
using QuadeLia.Services;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media.Imaging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading;
using System.Threading.Tasks;
using Windows.Storage;

namespace QuadeLia.Views
{
    public sealed partial class UAVHelpView : UserControl
    {
        /// <summary>
        /// Image lists used as input for CycleImages; only their base names matter, because
        /// LoadImageSafely drops the extension.
        /// </summary>
        private readonly List<string> trackerViewImages = new List<string>
        {
            "TrackerViewNorthImage.png",
            "TrackerViewEastImage.png",
            "TrackerViewNorthWestImage.png"
        };

        private readonly List<string> cameraViewImages = new List<string>
        {
            "CameraViewExampleImage1.png",
            "CameraViewExampleImage2.png"
        };

        private readonly List<string> exampleQuestionImages = new List<string>
        {
            "ExampleQuestion1.png",
            "Example Question 2.png"
        };

        public UAVHelpView()
        {
            // Must run before LoadHelpImages, because the named sections it assigns are created
            // here.
            this.InitializeComponent();
            LoadHelpImages();
        }

        private void LoadHelpImages()
        {
            // Each section has its own try, so a failure on one image does not stop the others
            // from loading.
            try
            {
                var trackerImage = LoadImageSafely("TrackerViewNorthImage.png");
                if (trackerImage != null)
                {
                    TrackerViewSection.ImageSource = trackerImage;
                }
            }
            catch (Exception) { }

            try
            {
                var cameraImage = LoadImageSafely("CameraViewExampleImage1.png");
                if (cameraImage != null)
                {
                    CameraViewSection.ImageSource = cameraImage;
                }
            }
            catch (Exception) { }

            try
            {
                var directionImage = LoadImageSafely("pbm_uav_new_offsets_image.png");
                if (directionImage != null)
                {
                    DirectionTypesSection.ImageSource = directionImage;
                }
            }
            catch (Exception) { }

            try
            {
                var strategyImage = LoadImageSafely("ExampleQuestion1.png");
                if (strategyImage != null)
                {
                    PracticeStrategySection.ImageSource = strategyImage;
                }
            }
            catch (Exception) { }

            try
            {
                var exampleImage = LoadImageSafely("Example Question 2.png");
                if (exampleImage != null && ExampleQuestionsSection != null)
                {
                    ExampleQuestionsSection.ImageSource = exampleImage;
                }
            }
            catch (Exception) { }

            try
            {
                var advancedImage = LoadImageSafely("pbm_uav_nnw_example_image.png");
                if (advancedImage != null && AdvancedDirectionsSection != null)
                {
                    AdvancedDirectionsSection.ImageSource = advancedImage;
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Returns null when no folder holds a match, so callers keep the section's current image.
        /// </summary>
        private BitmapImage LoadImageSafely(string imagePath)
        {
            try
            {
                // For example, "Example Question 2.png" becomes "Example Question 2"; the caller's
                // extension is ignored and each supported extension is tried in order.
                var imageFileBaseName = Path.GetFileNameWithoutExtension(imagePath);

                // The order sets priority: the synced folder is searched completely before the
                // bundled one.
                var imageFolders = new[]
                {
                    Path.Combine(CloudSyncPaths.GetBaseAcademicAssetsPath(), "Syllabus", "PBM"),
                    Path.Combine(AppContext.BaseDirectory, "Assets", "Base Academic Assets", "Syllabus", "PBM")
                };

                var supportedExtensions = new[] { ".png", ".jpg", ".jpeg", ".webp" };

                foreach (var folder in imageFolders)
                {
                    if (!Directory.Exists(folder))
                    {
                        continue;
                    }

                    foreach (var extension in supportedExtensions)
                    {
                        var logicalPath = Path.Combine(folder, imageFileBaseName + extension);

                        // Checked before the plaintext file at the same path, so an encrypted copy
                        // wins.
                        if (SecureContentManager.EncryptedFileExists(logicalPath))
                        {
                            var encryptedBitmap = new BitmapImage();
                            // Not awaited: the bitmap is returned empty and shows the image only
                            // once decryption finishes. The search stops here even if that later
                            // fails, which leaves the bitmap blank.
                            _ = PopulateBitmapFromEncryptedPayloadAsync(encryptedBitmap, logicalPath);
                            return encryptedBitmap;
                        }

                        if (File.Exists(logicalPath))
                        {
                            var plaintextBitmap = CreateBitmapFromResolvedPath(logicalPath);
                            if (plaintextBitmap != null)
                            {
                                return plaintextBitmap;
                            }
                        }
                    }

                    // Fallback for when the exact-name probes miss, matching names and extensions
                    // case-insensitively; for example, a file "trackerviewnorthimage.PNG" matches
                    // "TrackerViewNorthImage". An error while listing the folder moves on to the
                    // next folder.
                    try
                    {
                        var allFiles = Directory.GetFiles(folder, "*.*", SearchOption.TopDirectoryOnly);
                        var baseNameLower = imageFileBaseName.ToLowerInvariant();

                        foreach (var file in allFiles)
                        {
                            var fileName = Path.GetFileNameWithoutExtension(file).ToLowerInvariant();
                            var fileExt = Path.GetExtension(file).ToLowerInvariant();

                            if (fileName == baseNameLower && Array.Exists(supportedExtensions, ext => ext == fileExt))
                            {
                                var plaintextBitmap = CreateBitmapFromResolvedPath(file);
                                if (plaintextBitmap != null)
                                {
                                    return plaintextBitmap;
                                }
                            }
                        }
                    }
                    catch (Exception) { }
                }

                return null;
            }
            catch (Exception) { return null; }
        }

        private static BitmapImage CreateBitmapFromResolvedPath(string fullPath)
        {
            if (string.IsNullOrWhiteSpace(fullPath)) return null;
            try
            {
                if (fullPath.StartsWith(AppContext.BaseDirectory, StringComparison.OrdinalIgnoreCase))
                {
                    var relativePath = fullPath.Substring(AppContext.BaseDirectory.Length).TrimStart(Path.DirectorySeparatorChar).Replace('\\', '/');
                    return new BitmapImage(new Uri("ms-appx:///" + relativePath));
                }
                return new BitmapImage(new Uri(fullPath, UriKind.Absolute));
            }
            catch
            {
                try
                {
                    var normalizedPath = fullPath.Replace("\\", "/");
                    return new BitmapImage(new Uri("file:///" + normalizedPath));
                }
                catch { return null; }
            }
        }

        private static async Task PopulateBitmapFromEncryptedPayloadAsync(BitmapImage targetBitmap, string logicalPath)
        {
            // The caller discards this task, so nothing observes its result; every exit leaves the
            // bitmap empty except a successful SetSourceAsync.
            if (targetBitmap == null || string.IsNullOrWhiteSpace(logicalPath)) return;
            try
            {
                var bytes = await SecureContentManager.DecryptBytesAsync(logicalPath);
                if (bytes == null || bytes.Length == 0) return;
                // Rejects payloads whose header matches none of the supported formats before they
                // reach the decoder.
                if (!LooksLikeSupportedImage(bytes)) return;

                using var stream = new Windows.Storage.Streams.InMemoryRandomAccessStream();
                await stream.WriteAsync(bytes.AsBuffer()).AsTask();
                // Writing leaves the position at the end; rewinding lets SetSourceAsync read from
                // the start.
                stream.Seek(0);

                // Caps decoding at five seconds; a cancellation or any other error is swallowed
                // and the bitmap stays empty.
                using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
                await targetBitmap.SetSourceAsync(stream).AsTask(timeout.Token);
            }
            catch (OperationCanceledException) { }
            catch (Exception) { }
        }

        private static bool LooksLikeSupportedImage(byte[] bytes)
        {
            // Anything under three bytes is rejected; the PNG check also needs 8 bytes and the
            // WebP check 12, while the JPEG check reads only the first two.
            if (bytes == null || bytes.Length < 3) return false;
            // Each flag compares leading signature bytes against the format in its name.
            var isPng = bytes.Length >= 8 && bytes[0] == 0x89 && bytes[1] == 0x50 && bytes[2] == 0x4E && bytes[3] == 0x47;
            var isJpeg = bytes[0] == 0xFF && bytes[1] == 0xD8;
            var isWebP = bytes.Length >= 12 && bytes[0] == 0x52 && bytes[1] == 0x49 && bytes[2] == 0x46 && bytes[3] == 0x46 && bytes[8] == 0x57 && bytes[9] == 0x45 && bytes[10] == 0x42 && bytes[11] == 0x50;
            return isPng || isJpeg || isWebP;
        }

        /// <summary>
        /// Loads the entry after currentIndex and returns its index even when the load fails, so
        /// the caller's position still advances; the section changes only when a bitmap is found.
        /// </summary>
        private int CycleImages(UAVHelpSection section, List<string> imageList, int currentIndex)
        {
            if (imageList == null || imageList.Count == 0) return 0;
            
            // Wraps around: with three images and currentIndex 2, nextIndex is 0.
            var nextIndex = (currentIndex + 1) % imageList.Count;
            var nextImage = LoadImageSafely(imageList[nextIndex]);
            if (nextImage != null && section != null)
            {
                section.ImageSource = nextImage;
            }
            
            return nextIndex;
        }
    }
}
