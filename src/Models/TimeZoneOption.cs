using TimeZoneInfo = System.TimeZoneInfo;
using System;

namespace QuadeLia.Models;

/// <summary>
/// Used in ComboBox to support header rows (eg. "United States")
/// </summary>
public class TimeZoneDisplayItem
{
    public bool IsHeader { get; set; }
    public string? HeaderText { get; set; }
    public TimeZoneOption? TimeZone { get; set; }

    public bool IsEnabled => !IsHeader;
    /// <summary>
    /// Headers render as a centred divider line with the region name; non-header rows fall back to
    /// empty text when no TimeZone is set.
    /// </summary>
    public string DisplayText => IsHeader ? $"────────── {HeaderText} ──────────" : (TimeZone?.Label ?? "");
    public string CurrentTime => IsHeader ? "" : (TimeZone?.CurrentTime ?? "");
    public string ForegroundColor => IsHeader ? "#9CA3AF" : "#374151";
    public string FontWeight => IsHeader ? "SemiBold" : "Normal";
    public double FontSize => IsHeader ? 12 : 14;
    public string TextAlignment => IsHeader ? "Center" : "Left";
}

/// <summary>
/// Represents a selectable time zone option with region grouping
/// </summary>
public class TimeZoneOption
{
    public string Identifier { get; set; } = null!;   // "Eastern Standard Time"
    public string Label { get; set; } = null!;        // "Eastern Time (ET, GMT-5)"
    public string Region { get; set; } = null!;       // "United States", "International"

    public string DisplayName => Label ?? "";
    /// <summary>
    /// Gets the current time in this time zone
    /// </summary>
    public string CurrentTime
    {
        get
        {
            try
            {
                // Identifier must be a Windows time zone id; an unknown id throws and the catch
                // below turns it into an empty string.
                var timeZone = TimeZoneInfo.FindSystemTimeZoneById(Identifier);
                var utcNow = DateTime.UtcNow;
                var localTime = TimeZoneInfo.ConvertTimeFromUtc(utcNow, timeZone);
                // Formatted with the current culture, for example "3:05 PM"; recomputed on every
                // read, so the value only moves when a binding re-reads it.
                return localTime.ToString("h:mm tt");
            }
            catch
            {
                return "";
            }
        }
    }
}
