using System;
using System.IO;

namespace QuadeLia.Services
{
    /// <summary>
    /// Centralized path construction for all cloud sync paths.
    /// Ensures consistency between main data directory and temp directory for atomic swap.
    /// 
    /// DATA INTEGRITY: All paths use the application folder
    /// (%LOCALAPPDATA%\EvveRa) for cloud-downloaded data.
    /// 
    /// ATOMIC SWAP: Main and temp paths must be on the SAME volume for
    /// Directory.Move to work atomically. Both are under the same AppRoot
    /// directory, so this is guaranteed.
    /// </summary>
    public static class CloudSyncPaths
    {
        private const string AppFolderName = "EvveRa";
        private const string CloudSchemaDataFolderName = "CloudSchemaData";
        private const string BaseAcademicAssetsFolderName = "Base Academic Assets";

        /// <summary>
        /// Gets the application data root, creating it and keeping it hidden.
        /// </summary>
        public static string GetDocumentsRoot()
        {
            // Every public getter below routes through here, so each call creates the root and
            // re-applies Hidden; a user who unhides the folder sees it hidden again on the next
            // path lookup.
            string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), AppFolderName);
            EnsureDirectoryExists(root);
            SetHiddenAttribute(root);
            return root;
        }

        /// <summary>
        /// Primary path for cloud-synchronized schema data.
        /// Directory structure: CloudSchemaData\{category}\... for JSON files.
        /// This folder is hidden.
        /// </summary>
        public static string GetCloudSchemaDataPath()
        {
            string path = Path.Combine(GetDocumentsRoot(), CloudSchemaDataFolderName);
            EnsureDirectoryExists(path);
            return path;
        }

        /// <summary>
        /// Temporary path used during sync to stage downloads before atomic swap.
        /// Must be on SAME volume as CloudSchemaData for Directory.Move atomicity.
        /// </summary>
        public static string GetCloudSchemaTempPath(string suffix)
        {
            // A blank suffix falls back to UTC ticks, so two syncs started without a suffix get
            // distinct folders unless they land on the same tick.
            string tempSuffix = string.IsNullOrWhiteSpace(suffix) ? DateTime.UtcNow.Ticks.ToString() : suffix;
            // The temp folder sits beside CloudSchemaData under the same root rather than under
            // the system temp path, which keeps both on one volume for Directory.Move.
            string path = Path.Combine(GetDocumentsRoot(), $"CloudSchemaData_temp_{tempSuffix}");
            EnsureDirectoryExists(path);
            return path;
        }

        /// <summary>
        /// Base Academic Assets path for persistent academic data (notes, etc.)
        /// </summary>
        public static string GetBaseAcademicAssetsPath()
        {
            string path = Path.Combine(GetDocumentsRoot(), BaseAcademicAssetsFolderName);
            EnsureDirectoryExists(path);
            return path;
        }

        /// <summary>
        /// File that tracks which cloud manifest was used for the current download.
        /// </summary>
        public static string GetDownloadManifestPath()
        {
            // Only the CloudSchemaData folder is created here; the file itself is not.
            return Path.Combine(GetCloudSchemaDataPath(), "download_manifest.json");
        }

        /// <summary>
        /// File that tracks image sync state for skip-if-unchanged behavior.
        /// Prevents re-downloading unchanged blobs on every sync.
        /// </summary>
        public static string GetImageSyncStatePath()
        {
            return Path.Combine(GetCloudSchemaDataPath(), "image_sync_state.json");
        }

        /// <summary>
        /// Questions file for one subject folder.
        /// </summary>
        public static string GetDownloadedQuestionsPath(string subjectFolder)
        {
            // Only CloudSchemaData exists after this call; the testQuestions and subject folders
            // are left for the writer to create.
            return Path.Combine(GetCloudSchemaDataPath(), "testQuestions", subjectFolder, "questions.json");
        }

        /// <summary>
        /// Lessons file path.
        /// </summary>
        public static string GetDownloadedLessonsPath()
        {
            return Path.Combine(GetCloudSchemaDataPath(), "lessons", "all_lessons.json");
        }

        private static readonly object DirectoryLock = new object();

        private static void EnsureDirectoryExists(string path)
        {
            // A blank path is skipped rather than passed to Directory.CreateDirectory, which would
            // throw.
            if (string.IsNullOrWhiteSpace(path))
            {
                return;
            }

            // The exists check and the create run under one lock so concurrent callers don't race
            // on the same folder.
            lock (DirectoryLock)
            {
                if (!Directory.Exists(path))
                {
                    Directory.CreateDirectory(path);
                }

                // Always ensure the hidden attribute on the folder,
                // every time we ensure it exists.
                SetHiddenAttribute(path);
            }
        }

        private static void SetHiddenAttribute(string path)
        {
            try
            {
                // Nothing is created here, so a path that does not exist yet is skipped silently.
                if (Directory.Exists(path))
                {
                    var dirInfo = new DirectoryInfo(path);
                    // The Attributes setter is a disk write, so it runs only when the flag is
                    // actually missing.
                    if ((dirInfo.Attributes & FileAttributes.Hidden) != FileAttributes.Hidden)
                    {
                        dirInfo.Attributes |= FileAttributes.Hidden;
                    }
                }
            }
            catch
            {
                /* Ignore attribute setting errors */
            }
        }
    }
}
