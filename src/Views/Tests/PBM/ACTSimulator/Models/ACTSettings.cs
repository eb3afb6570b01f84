namespace QuadeLia.Views.Tests.PBM.ACTSimulator.Models;

using System.Text.Json;
using QuadeLia.Views.Tests.PBM.ACTSimulator.Engine;

/// <summary>
/// The player's own ACT choices, remembered between launches: the run mode, item mix,
/// on-screen extras, and the practice-run time.
/// </summary>
public sealed class ACTSettings
{
    public const string FileName = "act_settings.json";

    private static readonly Lazy<ACTSettings> SharedSettings = new(
        () => new ACTSettings(DefaultPath));

    private const string ModeKey = "mode";
    private const string ItemTypesKey = "itemTypes";
    private const string ShowHintsKey = "showHints";
    private const string ExplainAnswersKey = "explainAnswers";
    private const string TimeSecondsKey = "timeSeconds";

    private readonly string _path;

    public static ACTSettings Shared => SharedSettings.Value;

    public static string DefaultPath =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "QuadeLia",
            FileName);

    /// <summary>The mode the next run will use.</summary>
    public ACTMode Mode { get; private set; }
    public ACTItemTypesSetting ItemTypes { get; private set; } = ACTItemTypesSetting.Mixed;
    public bool ShowHints { get; private set; } = true;
    public bool ExplainAnswers { get; private set; } = true;

    /// <summary>The saved practice-run time, or the profile's default when none is saved,
    /// clamped to the profile's practice range.</summary>
    public int PracticeTimeSeconds(ACTProfile? profile) => PracticeTimeSeconds(profile, false);

    public int PracticeTimeSeconds(ACTProfile? profile, bool testChannel)
    {
        var effective = profile ?? ACTProfile.BuiltIn;
        return effective.ClampedPracticeSeconds(
            SavedTimeSeconds ?? effective.PracticeDefaultSeconds);
    }

    public bool SuppressSave { get; set; }
    public bool FullRunLocked { get; private set; }

    public int? SavedTimeSeconds { get; private set; }

    public ACTSettings(string path)
    {
        _path = path;
        Load();
    }

    public void SetMode(ACTMode mode) { Mode = mode; Save(); }
    public void SetItemTypes(ACTItemTypesSetting itemTypes) { ItemTypes = itemTypes; Save(); }
    public void SetShowHints(bool on) { ShowHints = on; Save(); }
    public void SetExplainAnswers(bool on) { ExplainAnswers = on; Save(); }

    public void SetPracticeTimeSeconds(int seconds, ACTProfile? profile) =>
        SetPracticeTimeSeconds(seconds, profile, false);

    public void SetPracticeTimeSeconds(int seconds, ACTProfile? profile, bool testChannel)
    {
        var effective = profile ?? ACTProfile.BuiltIn;
        SavedTimeSeconds = effective.ClampedPracticeSeconds(seconds);
        Save();
    }

    private void Load()
    {
        try
        {
            // With no file, the values set before Load stand: the field defaults, or the reset in
            // ReloadFromDisk.
            if (!File.Exists(_path)) return;
            using var document = JsonDocument.Parse(File.ReadAllText(_path));
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return;

            // An unknown mode or item-type string keeps the current value instead of failing the
            // whole load.
            if (ReadString(root, ModeKey) is { } rawMode && ACTRawValues.ToMode(rawMode) is { } mode)
                Mode = mode;

            if (ReadString(root, ItemTypesKey) is { } rawItemTypes &&
                ACTRawValues.ToItemTypesSetting(rawItemTypes) is { } itemTypes)
                ItemTypes = itemTypes;

            ShowHints = ReadBool(root, ShowHintsKey) ?? ShowHints;
            ExplainAnswers = ReadBool(root, ExplainAnswersKey) ?? ExplainAnswers;

            // A time that is not an integer that fits in Int32, such as 90.5 or a string, is
            // ignored; the stored value is clamped only when read.
            if (root.TryGetProperty(TimeSecondsKey, out var timeElement) &&
                timeElement.ValueKind == JsonValueKind.Number &&
                timeElement.TryGetInt32(out var seconds))
                SavedTimeSeconds = seconds;
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            // No usable settings file yet — keep the current values.
        }
    }

    private void Save()
    {
        // While the full-run lock holds, every setter changes memory only and writes nothing.
        if (SuppressSave) return;
        try
        {
            var directory = Path.GetDirectoryName(_path);
            if (!string.IsNullOrEmpty(directory))
                Directory.CreateDirectory(directory);

            // The JSON is built in memory first, so a failure while writing it leaves the old file
            // alone.
            using var stream = new MemoryStream();
            using (var writer = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = true }))
            {
                writer.WriteStartObject();
                writer.WriteString(ModeKey, Mode.RawValue());
                writer.WriteString(ItemTypesKey, ItemTypes.RawValue());
                writer.WriteBoolean(ShowHintsKey, ShowHints);
                writer.WriteBoolean(ExplainAnswersKey, ExplainAnswers);
                // timeSeconds is left out when nothing is saved, so the next load falls back to
                // the profile default.
                if (SavedTimeSeconds is { } seconds)
                    writer.WriteNumber(TimeSecondsKey, seconds);
                writer.WriteEndObject();
            }
            File.WriteAllBytes(_path, stream.ToArray());
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Couldn't write the settings file — keep going with
            // in-memory values; the player loses only this launch's memory.
        }
    }

    /// <summary>
    /// Pins the mode to Full without persisting it (unlike <see cref="SetMode"/>) and suppresses
    /// every save until the lock is released, so nothing during the run changes the remembered
    /// settings.
    /// </summary>
    public void ApplyFullRunLock()
    {
        SuppressSave = true;
        FullRunLocked = true;
        // Mode is set directly, not via SetMode, so Full is never written as the remembered mode.
        Mode = ACTMode.Full;
    }

    /// <summary>
    /// Releases the lock taken by <see cref="ApplyFullRunLock"/> and reloads the saved settings
    /// from disk, starting from Practice and the other defaults when nothing is saved.
    /// </summary>
    public void ClearFullRunLock()
    {
        FullRunLocked = false;
        SuppressSave = false;
        // The reload throws away everything changed in memory while the lock held.
        ReloadFromDisk();
    }

    public void ReloadFromDisk()
    {
        // These resets must match the field defaults, because Load keeps whatever the file leaves
        // out.
        Mode = ACTMode.Practice;
        ItemTypes = ACTItemTypesSetting.Mixed;
        ShowHints = true;
        ExplainAnswers = true;
        SavedTimeSeconds = null;
        Load();
    }

    private static string? ReadString(JsonElement root, string key) =>
        root.TryGetProperty(key, out var element) && element.ValueKind == JsonValueKind.String
            ? element.GetString()
            : null;

    private static bool? ReadBool(JsonElement root, string key) =>
        root.TryGetProperty(key, out var element) &&
        element.ValueKind is JsonValueKind.True or JsonValueKind.False
            ? element.GetBoolean()
            : null;
}
