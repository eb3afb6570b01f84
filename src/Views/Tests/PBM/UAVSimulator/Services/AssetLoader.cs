using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using QuadeLia.Services;
using QuadeLia.Views.Tests.PBM.UAVSimulator.Models;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;

namespace QuadeLia.Views.Tests.PBM.UAVSimulator.Services;

/// <summary>
/// Centralized asset loading service for the UAV Simulator.
/// Handles loading and caching of textures from the game assets folder.
/// </summary>
public static class AssetLoader
{
    private static GraphicsDevice? graphicsDevice;
    private static Dictionary<string, Texture2D?> textureCache = new Dictionary<string, Texture2D?>();
    private static readonly object cacheLock = new object();

    /// <summary>
    /// Initializes the AssetLoader with the graphics device.
    /// </summary>
    /// <param name="device">The GraphicsDevice instance.</param>
    public static void Initialize(GraphicsDevice device)
    {
        // The cache is emptied without disposing its textures. Textures from the previous device
        // stay alive only through any references callers still hold.
        graphicsDevice = device;
        // Clear cache on initialization to avoid stale references
        lock (cacheLock)
        {
            textureCache.Clear();
        }
    }

    /// <summary>
    /// Loads a texture from the given relative file path.
    /// </summary>
    /// <param name="relativePath">Relative path from the Assets folder.</param>
    /// <returns>The loaded Texture2D instance on the main thread, or null if loading fails.</returns>
    public static async Task<Texture2D?> LoadTextureAsync(string relativePath)
    {
        // Before Initialize, every load returns null and nothing is cached, so a later call after
        // Initialize loads normally.
        if (graphicsDevice == null)
        {
            return null;
        }

        // Check cache first
        lock (cacheLock)
        {
            if (textureCache.TryGetValue(relativePath, out var cachedEntry))
            {
                // A cached entry is returned without touching the disk. Calling ClearCache or
                // Initialize is the only way to reload a changed file.
                return cachedEntry;
            }
        }

        // Run data loading on background thread
        return await Task.Run(() =>
        {
            return LoadTexture(relativePath);
        });
    }

    /// <summary>
    /// Loads a texture synchronously from the given relative file path.
    /// This method is safe to call from the game thread.
    /// </summary>
    /// <param name="relativePath">Relative path from the Assets folder (e.g., "PBM Assets/UAV Simulator/...").</param>
    /// <returns>The loaded Texture2D instance, or null if loading fails.</returns>
    public static Texture2D? LoadTexture(string relativePath)
    {
        if (graphicsDevice == null)
        {
            return null;
        }

        // Check cache first
        lock (cacheLock)
        {
            if (textureCache.TryGetValue(relativePath, out var cachedTexture))
            {
                return cachedTexture;
            }
        }

        // Declared outside try so the outer catch can tell a decode failure
        // from a missing file.
        string? successfulPath = null;

        try
        {
            // Rooted paths are loaded directly when a (possibly encrypted) payload exists.
            if (Path.IsPathRooted(relativePath) && HasTexturePayload(relativePath))
            {
                var externalBytes = TryReadTextureBytes(relativePath);
                if (externalBytes != null && externalBytes.Length != 0)
                {
                    using var stream = new MemoryStream(externalBytes);
                    var externalTexture = Texture2D.FromStream(graphicsDevice, stream);
                    return AddToCache(relativePath, externalTexture);
                }
            }

            var searchPaths = new List<string>();

            // 1) Packaged app install location (MSIX / AppX runtime)
            try
            {
                // Package.Current throws when the app runs unpackaged. That case is only logged,
                // and the remaining candidates still apply.
                var installedLocation = Windows.ApplicationModel.Package.Current.InstalledLocation.Path;
                searchPaths.Add(Path.Combine(installedLocation, "Assets", relativePath));
            }
            catch (Exception packEx)
            {
                Debug.WriteLine($"[AssetLoader] Package.Current.InstalledLocation not available: {packEx.Message}");
            }

            // 2) Unpackaged / app base folder (development / headless run); handles test:pbm and other direct runs
            searchPaths.Add(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Assets", relativePath));

            // 3) Current working directory (useful when running from project folder)
            searchPaths.Add(Path.Combine(Directory.GetCurrentDirectory(), "Assets", relativePath));

            // 4) Walk up directory tree to find Assets folder (resilient to build-output variations)
            var searchVector = new[]
            {
                AppDomain.CurrentDomain.BaseDirectory,
                "..", "..", "..", "Assets", relativePath
            };
            // The three ".." segments climb from the build output folder toward the project
            // folder. They are only resolved by GetFullPath in the loop below.
            searchPaths.Add(Path.Combine(searchVector));

            foreach (var p in searchPaths)
            {
                // The list order is the priority: installed package, then base directory, then
                // working directory, then the project folder. The first candidate with either an
                // encrypted or a plain payload wins.
                var full = Path.GetFullPath(p);
                if (HasTexturePayload(full))
                {
                    successfulPath = full;
                    break;
                }
            }

            if (successfulPath == null)
            {
                foreach (var p in searchPaths)
                {
                    // Every candidate that was tried is logged, so a missing asset shows exactly
                    // where it was expected.
                    Debug.WriteLine($"[AssetLoader]    {Path.GetFullPath(p)}");
                }
                return null;
            }

            // Submit file data directly to MonoGame — it decodes using stb_image internally,
            // handling any colour depth, indexed PNG, interlacing, or 64-bit depth.
            var textureBytes = TryReadTextureBytes(successfulPath);
            // An empty read is treated like a missing file and is not cached.
            if (textureBytes == null || textureBytes.Length == 0)
            {
                return null;
            }

            using var ms = new MemoryStream(textureBytes);
            var texture = Texture2D.FromStream(graphicsDevice, ms);

            // Only successful loads are cached, under the caller's path string. A failed path is
            // probed and read again on every call, and the same file reached through a different
            // path string gets its own cache entry.
            return AddToCache(relativePath, texture);
        }
        catch (Exception ex)
        {
            // If we loaded bytes from a successful path, our FromStream failed.
            // Otherwise, we just failed to find the file on the disk.
            if (successfulPath != null)
            {
                Debug.WriteLine($"[AssetLoader] FromStream decode failed for '{relativePath}': {ex.Message} — {ex.GetType().Name}");
            }
            else
            {
                Debug.WriteLine($"[AssetLoader] File not found for: '{relativePath}'");
                Debug.WriteLine($"[AssetLoader]    Exception: {ex.Message}");
            }
            return null;
        }
    }

    private static Texture2D AddToCache(string key, Texture2D texture)
    {
        lock (cacheLock)
        {
            if (textureCache.TryGetValue(key, out var existing) && existing != null)
            {
                texture.Dispose();
                return existing;
            }

            textureCache[key] = texture;
            return texture;
        }
    }

    private static bool HasTexturePayload(string filePath)
    {
        if (string.IsNullOrWhiteSpace(filePath))
        {
            return false;
        }

        // A path counts as present if either its encrypted form or the plain file exists, so
        // assets can ship in either form.
        return SecureContentManager.EncryptedFileExists(filePath) || File.Exists(filePath);
    }

    private static byte[]? TryReadTextureBytes(string filePath)
    {
        if (string.IsNullOrWhiteSpace(filePath))
        {
            return null;
        }

        try
        {
            // This waits synchronously on the async decrypt so the loader stays synchronous. Any
            // read or decrypt failure becomes null, which callers treat as "not found".
            return SecureContentManager.DecryptBytesWithMigrationAsync(filePath).GetAwaiter().GetResult();
        }
        catch (Exception ex)
        {
            Debug.WriteLine($"[AssetLoader] Failed to read texture bytes from {filePath}: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Loads all building textures from the Buildings folder.
    /// </summary>
    /// <returns>Dictionary mapping building index to Texture2D.</returns>
    public static Dictionary<int, Texture2D?> LoadBuildingTextures()
    {
        var buildingTextures = new Dictionary<int, Texture2D?>();

        // Only files that load get a key. Callers must check for a key, since a missing building
        // leaves no null entry.
        for (int i = 1; i <= 9; i++)
        {
            var texture = LoadTexture($"PBM Assets/UAV Simulator/Buildings/Building{i}.png");
            if (texture != null)
            {
                buildingTextures[i] = texture;
            }
        }

        // Load the main 'Building5Side' texture under index 105 for real-time modifier rendering
        var building5Side = LoadTexture("PBM Assets/UAV Simulator/Buildings/Building5Side.png");
        if (building5Side != null)
        {
            // Key 105 sits outside both the 1-9 base range and the 10-18 rotation range, so it
            // cannot collide with them.
            buildingTextures[105] = building5Side;
        }

        // Load new rotation textures (10-18)
        string[] rotationNames = new[]
        {
            "building_bottom_left_30.png",
            "building_bottom_left_60.png",
            "building_bottom_right_30.png",
            "building_bottom_right_60.png",
            "building_top_left_30.png",
            "building_top_left_60.png",
            "building_top_right_30.png",
            "building_top_right_60.png",
            "building5_30.png"
        };

        int startIndex = 10;
        foreach (var name in rotationNames)
        {
            var texture = LoadTexture($"PBM Assets/UAV Simulator/Buildings/{name}");
            if (texture != null)
            {
                // Keys are handed out in order of successful loads, not by position in the list.
                // If one rotation file fails, every later name moves down one key, so key 18
                // exists only when all nine load.
                buildingTextures[startIndex++] = texture;
            }
        }

        return buildingTextures;
    }

    /// <summary>
    /// Loads destruction animation frames for a specific building based on offset.
    /// </summary>
    /// <param name="buildingIndex">Building index (1-9).</param>
    /// <param name="offset">Orientation offset (Cardinal, FourtyFive, Thirty, Sixty).</param>
    /// <returns>Array of Texture2D frames for the destruction animation.</returns>
    public static Texture2D?[] LoadBuildingDestructionFrames(int buildingIndex, Offset offset)
    {
        var frames = new List<Texture2D>();

        // Build candidate base directories to probe. We check both the packaged
        // install folder AND the AppContext.BaseDirectory so the loader works
        // correctly whether the app is launched via packaged activation OR a
        // non-MSIX debug/CI build.
        var baseSearchPaths = new List<string>();
        try
        {
            // Both the newer "Buildings/Destruction" layout and the older "Building Destruction"
            // layout are probed under each base, in this order.
            var installedPath = Windows.ApplicationModel.Package.Current.InstalledLocation.Path;
            baseSearchPaths.Add(Path.Combine(installedPath, "Assets", "PBM Assets", "UAV Simulator", "Buildings", "Destruction"));
            baseSearchPaths.Add(Path.Combine(installedPath, "Assets", "PBM Assets", "UAV Simulator", "Building Destruction"));
        }
        catch (Exception packEx)
        {
            Debug.WriteLine($"[AssetLoader] Package.Current.InstalledLocation not available: {packEx.Message}");
        }

        baseSearchPaths.Add(Path.Combine(AppContext.BaseDirectory, "Assets", "PBM Assets", "UAV Simulator", "Buildings", "Destruction"));
        baseSearchPaths.Add(Path.Combine(AppContext.BaseDirectory, "Assets", "PBM Assets", "UAV Simulator", "Building Destruction"));

        // Final fallback: search upward for standalone destruction folders (legacy layout).
        var searchHere = FindFolderUpwards("BuildingTGTDestructionImages");
        // The upward search adds one more root only if a folder with this exact name exists. It
        // goes last, so packaged and base-directory assets take precedence.
        if (!string.IsNullOrEmpty(searchHere))
        {
            baseSearchPaths.Add(searchHere);
        }

        // Cardinal and FourtyFive share one folder and one file name, so both offsets get the same
        // frames.
        string folderPath = offset switch
        {
            Offset.Cardinal => $"TGTDestructionSprites_{buildingIndex}",
            Offset.FourtyFive => $"TGTDestructionSprites_{buildingIndex}",
            Offset.Thirty => $"TGTDestructionSprites_30_{buildingIndex}",
            Offset.Sixty => $"TGTDestructionSprites_60_{buildingIndex}",
            _ => $"TGTDestructionSprites_{buildingIndex}"
        };

        var legacyDestructionFileName = $"Building{buildingIndex}";

        var destructionOffsetFolderName = offset switch
        {
            Offset.Cardinal or Offset.FourtyFive => "Cardinal",
            Offset.Thirty => "Thirty",
            Offset.Sixty => "Sixty",
            _ => "Cardinal"
        };

        // Support multiple possible filename conventions we've seen in the assets folder:
        //  - Building{index}Destruction_{i}.png  (file-per-frame)
        //  - building{index}_{30|60}_Destruction_{i}.png (offset-specific naming)
        for (int i = 0; i <= 14; i++)
        {
            var primaryFile = offset switch
            {
                Offset.Cardinal or Offset.FourtyFive => $"Building{buildingIndex}Destruction_{i}.png",
                Offset.Thirty => $"building{buildingIndex}_30_Destruction_{i}.png",
                Offset.Sixty => $"building{buildingIndex}_60_Destruction_{i}.png",
                _ => $"Building{buildingIndex}Destruction_{i}.png"
            };
            Texture2D? texture = null;

            // Probe each candidate root for every known frame layout. Renamed destruction
            // packs must remain accessible without depending on legacy BuildingTGT folder.
            foreach (var root in baseSearchPaths)
            {
                try
                {
                    // Roots that do not exist on this install are skipped quietly. Only exceptions
                    // thrown while probing are logged.
                    if (string.IsNullOrWhiteSpace(root) || !Directory.Exists(root))
                    {
                        continue;
                    }

                    // The per-building nested layout,
                    // root/Building{n}/{Cardinal|Thirty|Sixty}/file, is tried only for roots whose
                    // path contains both "Buildings" and "Destruction". The fallback folder found
                    // upward never matches, so it skips this step.
                    if (root.Contains("Buildings") && root.Contains("Destruction"))
                    {
                        var offsetNested = Path.Combine(root, legacyDestructionFileName, destructionOffsetFolderName, primaryFile);
                        if (HasTexturePayload(offsetNested))
                        {
                            texture = LoadTexture(offsetNested);
                            if (texture != null)
                            {
                                break;
                            }
                        }
                    }

                    var directPath = Path.Combine(root, folderPath, primaryFile);
                    if (HasTexturePayload(directPath))
                    {
                        texture = LoadTexture(directPath);
                        if (texture != null)
                        {
                            break;
                        }
                    }

                    var nested = Path.Combine(root, folderPath);
                    if (!Directory.Exists(nested))
                    {
                        continue;
                    }

                    // This searches all subfolders. The first file in enumeration order that loads
                    // is used, so duplicate names in different subfolders give no fixed winner.
                    foreach (var file in Directory.GetFiles(nested, primaryFile, SearchOption.AllDirectories))
                    {
                        if (!HasTexturePayload(file))
                        {
                            continue;
                        }

                        texture = LoadTexture(file);
                        if (texture != null)
                        {
                            break;
                        }
                    }

                    if (texture != null)
                    {
                        break;
                    }
                }
                catch (Exception ex)
                {
                    Debug.WriteLine($"[AssetLoader] Error probing root {root} for {primaryFile}: {ex.Message}");
                }
            }

            if (texture == null)
            {
                // Fallback: match "Building{index}_frame{i}.png" anywhere in the sprite folder tree
                var fallbackSuffix = $"Building{buildingIndex}_frame{i}.png";
                foreach (var root in baseSearchPaths)
                {
                    try
                    {
                        if (string.IsNullOrWhiteSpace(root) || !Directory.Exists(root))
                        {
                            continue;
                        }

                        var nested = Path.Combine(root, folderPath);
                        if (!Directory.Exists(nested))
                        {
                            continue;
                        }

                        // This uses the same recursive search as the main probe, but with the
                        // alternate "_frame{i}" name, and only under the offset-specific sprite
                        // folder.
                        foreach (var file in Directory.GetFiles(nested, fallbackSuffix, SearchOption.AllDirectories))
                        {
                            if (!HasTexturePayload(file))
                            {
                                continue;
                            }

                            texture = LoadTexture(file);
                            if (texture != null)
                            {
                                break;
                            }
                        }

                        if (texture != null)
                        {
                            break;
                        }
                    }
                    catch
                    {
                        // ignore and continue
                    }
                }
            }

            if (texture != null)
            {
                frames.Add(texture);
            }
            else
            {
                // If frame 0 is missing, no more frames can be loaded sequentially
                if (i == 0) break;
            }
        }

        // Fallback: if no frames found, create placeholder orange/red sequences
        if (frames.Count == 0)
        {
            // Placeholder frames are only made when not even frame 0 was found anywhere. They are
            // 128x128 orange squares.
            for (int i = 0; i < 8; i++)
            {
                // Alpha fades linearly across the 8 frames. For example, i=0 gives 255, i=3 gives
                // (int)(255 * 0.571) = 145, and i=7 gives 0.
                float alpha = 1.0f - (i / 7.0f);
                var color = new Color(255, 100, 0, (int)(255 * alpha));
                frames.Add(CreateSolidColorTexture(color, 128, 128));
            }
        }

        return frames.ToArray();
    }

    /// <summary>
    /// Walks up the directory tree from the app base directory 
    /// to locate a specific folder by name.
    /// </summary>
    /// <param name="folderName">Exact folder name to look for.</param>
    /// <returns>Full path to the found directory, or null if not found.</returns>
    private static string? FindFolderUpwards(string folderName)
    {
        try
        {
            var baseDir = AppContext.BaseDirectory;
            // Traverse up to 6 parent directories
            for (int i = 0; i < 6; i++)
            {
                // The base directory itself is checked first, then up to five parents, six checks
                // in all. Reaching the drive root ends the walk early.
                var candidate = Path.Combine(baseDir, folderName);
                if (Directory.Exists(candidate))
                {
                    return candidate;
                }
                var parentInfo = Directory.GetParent(baseDir);
                if (parentInfo == null) break;
                baseDir = parentInfo.FullName;
            }
        }
        catch { }
        return null;
    }

    /// <summary>
    /// Loads pointer textures for degree-based ring accuracy rendering.
    /// </summary>
    /// <returns>Dictionary mapping degree (0, 30, 45, 60, 90, 120, 135, 150, 180, 210, 225, 240, 270, 300, 315, 330, 360) to Texture2D.
    /// Key -1 is used for Image.png (short-range circles).</returns>
    public static Dictionary<int, Texture2D?> LoadPointerTextures()
    {
        var pointerTextures = new Dictionary<int, Texture2D?>();

        // Load degree-based pointers (0, 30, 45, 60, 90, etc.)
        int[] degrees = { 0, 30, 45, 60, 90, 120, 135, 150, 180, 210, 225, 240, 270, 300, 315, 330, 360 };

        foreach (var deg in degrees)
        {
            // 360 maps to the unsuffixed file and 0 to "_000". Every other angle is zero-padded to
            // three digits, so 45 gives "_045".
            var filename = deg switch
            {
                360 => "tracker_long_tgt_pointer.png", // 360 uses the base file
                0 => "tracker_long_tgt_pointer_000.png",
                _ => $"tracker_long_tgt_pointer_{deg:D3}.png" // All others use 3-digit padding
            };
            var texture = LoadTexture($"PBM Assets/UAV Simulator/Pointers/Tracker/{filename}");

            if (texture != null)
            {
                pointerTextures[deg] = texture;
            }
        }

        // Load Image.png pointer (used for Short Range / Proximity ring exclusively)
        var imagePointer = LoadTexture("PBM Assets/UAV Simulator/Pointers/Image.png");
        if (imagePointer != null)
        {
            // Key -1 cannot collide with any degree key.
            pointerTextures[-1] = imagePointer; // -1 key for Image.png
        }

        return pointerTextures;
    }

    /// <summary>
    /// Clears the texture cache.
    /// </summary>
    public static void ClearCache()
    {
        lock (cacheLock)
        {
            foreach (var texture in textureCache.Values)
            {
                // This disposes every cached texture, including ones callers still hold, such as
                // building, pointer and destruction-frame textures. Drop those references before
                // calling this.
                texture?.Dispose();
            }

            textureCache.Clear();
        }
    }

    /// <summary>
    /// Creates a simple solid color texture for testing purposes.
    /// </summary>
    /// <param name="color">The color to fill the texture with.</param>
    /// <param name="width">Texture width (default 1).</param>
    /// <param name="height">Texture height (default 1).</param>
    /// <returns>A solid color Texture2D.</returns>
    public static Texture2D? CreateSolidColorTexture(Color color, int width = 1, int height = 1)
    {
        // Returns null before Initialize, so callers must expect no texture.
        if (graphicsDevice == null)
        {
            return null;
        }

        var texture = new Texture2D(graphicsDevice, width, height);
        // Each pixel takes one Color entry. The 1x1 default needs 1 entry, and a 128x128
        // placeholder needs 16384.
        var pixels = new Color[width * height];
        for (int i = 0; i < pixels.Length; i++)
        {
            pixels[i] = color;
        }
        texture.SetData(pixels);
        return texture;
    }
}
