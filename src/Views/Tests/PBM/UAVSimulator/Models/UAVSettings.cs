/*
 * Holds one lazily created settings instance whose constructor reads the five menu choices from a
 * JSON file. Each setter stores its value and rewrites all five choices to that file unless
 * SuppressSave is set. ReloadFromDisk overwrites the in-memory choices with whatever the file
 * holds, or with the defaults if it cannot be read. The scene layout values are get-only, with
 * fixed initial values, and are never read from or written to the file.
 */
using System.Text.Json;

namespace QuadeLia.Views.Tests.PBM.UAVSimulator.Models
{
    /// <summary>
    /// The UAV simulator's settings. The menu's choices are saved to a JSON file like the other
    /// simulators' file storage; the scene's layout values are fixed.
    /// </summary>
    public class UAVSettings
    {
        /// <summary>
        /// Created on first access to Instance, not at type load.
        /// </summary>
        private static UAVSettings? _instance;
        /// <summary>
        /// Guards creation so concurrent first callers share one instance and the file is read
        /// once.
        /// </summary>
        private static readonly object _lock = new object();

        public static UAVSettings Instance
        {
            get
            {
                lock (_lock)
                {
                    // The first caller constructs the instance, and so pays for the file read,
                    // while holding the lock.
                    return _instance ??= new UAVSettings();
                }
            }
        }

        /// <summary>Settings file; tests point it at a folder they own.</summary>
        internal static string? FilePathOverride { get; set; }

        /// <summary>
        /// The override is read on each access, so setting it after the instance exists changes
        /// later saves and reloads but not the choices already loaded.
        /// </summary>
        private static string FilePath => FilePathOverride ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "QuadeLia",
            "uav_settings.json");

        /// <summary>While set (a full-run leg), changes stay in memory and are not saved.</summary>
        public bool SuppressSave { get; set; }

        /// <summary>
        /// These initial values are overwritten by LoadFromFile in the constructor; the effective
        /// defaults are those of SavedSettings.
        /// </summary>
        private bool _difficultyIsHard;
        private int _totalTestQuestions = 20;
        private bool _isRapidFireMode;
        private bool _isDesiredAudioCalloutOn = true;
        private bool _isShowCorrectAnswerIfIncorrect = true;

        private UAVSettings()
        {
            LoadFromFile();
        }

        /// <summary>
        /// Each set saves, even when the value is unchanged, and each save writes all five choices.
        /// </summary>
        public bool DifficultyIsHard { get => _difficultyIsHard; set { _difficultyIsHard = value; Save(); } }
        public int TotalTestQuestions { get => _totalTestQuestions; set { _totalTestQuestions = value; Save(); } }
        public bool IsRapidFireMode { get => _isRapidFireMode; set { _isRapidFireMode = value; Save(); } }
        public bool IsDesiredAudioCalloutOn { get => _isDesiredAudioCalloutOn; set { _isDesiredAudioCalloutOn = value; Save(); } }
        public bool IsShowCorrectAnswerIfIncorrect { get => _isShowCorrectAnswerIfIncorrect; set { _isShowCorrectAnswerIfIncorrect = value; Save(); } }

        // Scene layout (scene units are 1600x1000; scales are multipliers).
        public double ReactionDisplayDurationSeconds { get; } = 1.5;
        /// <summary>
        /// The layout values below are fixed at construction and never reach the JSON file.
        /// </summary>
        public bool EnableTrees { get; } = true;
        public double TreeDensity { get; } = 0.5;
        public double TreeBaseScale { get; } = 1.0;
        public double TreeScaleVariety { get; } = 0.2;
        public double TrackerPointerScale { get; } = 1.0;
        public double ShowCorrectPointerScale { get; } = 1.0;
        public int BaseBuildingSize { get; } = 100;
        public double CameraViewUtilization { get; } = 0.8;
        public double CentralBuildingScale { get; } = 1.0;
        public double AdjacentBuildingScale { get; } = 1.0;
        public double OuterBuildingScale { get; } = 1.0;
        public double Building1WidthScale { get; } = 1.0;
        public double Building3WidthScale { get; } = 1.0;
        public double Building7WidthScale { get; } = 1.0;
        public double Building9WidthScale { get; } = 1.0;
        public double Building5SideHeightScale { get; } = 1.0;
        public bool EnableCardinalDirectionEnhancement { get; } = true;
        public double CardinalCentralBuildingScaleMultiplier { get; } = 1.0;
        public double CardinalLateralBuildingDistanceMultiplier { get; } = 1.0;
        public double CardinalVerticalBuildingDistanceMultiplier { get; } = 1.0;
        public double DiamondRadius { get; } = 0.3;
        public double DiamondBuildingBaseScale { get; } = 1.0;
        public double DiamondCentralScale { get; } = 1.0;
        public double Diamond30BuildingScale { get; } = 1.0;
        public double Diamond60BuildingScale { get; } = 1.0;
        public double Diamond30RotationOffset { get; } = 0.0;
        public double Diamond60RotationOffset { get; } = 0.0;

        /// <summary>Drops in-memory changes (a finished full-run leg) and reads the saved choices again.</summary>
        public void ReloadFromDisk()
        {
            // SuppressSave is left as it is; the caller clears it separately.
            LoadFromFile();
        }

        /// <summary>
        /// Its initialisers are the defaults: they apply when the file is missing or unreadable,
        /// and for any property the JSON lacks.
        /// </summary>
        private sealed class SavedSettings
        {
            public bool DifficultyIsHard { get; set; }
            public int TotalTestQuestions { get; set; } = 20;
            public bool IsRapidFireMode { get; set; }
            public bool IsDesiredAudioCalloutOn { get; set; } = true;
            public bool IsShowCorrectAnswerIfIncorrect { get; set; } = true;
        }

        private void LoadFromFile()
        {
            var saved = new SavedSettings();
            try
            {
                if (File.Exists(FilePath))
                {
                    // A file holding the JSON literal null deserialises to null, which keeps the
                    // defaults.
                    saved = JsonSerializer.Deserialize<SavedSettings>(File.ReadAllText(FilePath)) ?? saved;
                }
            }
            catch (Exception ex)
            {
                // Because saved was never reassigned, a failed load resets every choice to its
                // default rather than keeping the current values.
                System.Diagnostics.Debug.WriteLine($"[UAVSettings] Load failed, using defaults: {ex.Message}");
            }

            // Assigns the backing fields directly, so loading does not trigger Save and rewrite
            // the file.
            _difficultyIsHard = saved.DifficultyIsHard;
            _totalTestQuestions = saved.TotalTestQuestions;
            _isRapidFireMode = saved.IsRapidFireMode;
            _isDesiredAudioCalloutOn = saved.IsDesiredAudioCalloutOn;
            _isShowCorrectAnswerIfIncorrect = saved.IsShowCorrectAnswerIfIncorrect;
        }

        private void Save()
        {
            // While suppressed, changes live only in memory until ReloadFromDisk replaces them.
            if (SuppressSave)
            {
                return;
            }

            try
            {
                // Creates the folder on first save; CreateDirectory does nothing if it already
                // exists.
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
                File.WriteAllText(FilePath, JsonSerializer.Serialize(new SavedSettings
                {
                    DifficultyIsHard = _difficultyIsHard,
                    TotalTestQuestions = _totalTestQuestions,
                    IsRapidFireMode = _isRapidFireMode,
                    IsDesiredAudioCalloutOn = _isDesiredAudioCalloutOn,
                    IsShowCorrectAnswerIfIncorrect = _isShowCorrectAnswerIfIncorrect
                }));
            }
            catch (Exception ex)
            {
                // A failed save is only logged; the in-memory value keeps the change.
                System.Diagnostics.Debug.WriteLine($"[UAVSettings] Save failed: {ex.Message}");
            }
        }
    }
}
