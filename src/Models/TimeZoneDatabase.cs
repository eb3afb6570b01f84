using System.Collections.Generic;
using System.Linq;

namespace QuadeLia.Models;

/// <summary>
/// Centralized database of supported time zones
/// </summary>
public static class TimeZoneDatabase
{
    /// <summary>
    /// All available time zone options grouped by region
    /// </summary>
    public static List<TimeZoneOption> AllTimeZones { get; } = new()
    {
        // United States
        new TimeZoneOption { Identifier = "Eastern Standard Time", Label = "Eastern Time (ET, GMT-5)", Region = "United States" },
        new TimeZoneOption { Identifier = "Central Standard Time", Label = "Central Time (CT, GMT-6)", Region = "United States" },
        new TimeZoneOption { Identifier = "Mountain Standard Time", Label = "Mountain Time (MT, GMT-7)", Region = "United States" },
        new TimeZoneOption { Identifier = "Pacific Standard Time", Label = "Pacific Time (PT, GMT-8)", Region = "United States" },
        new TimeZoneOption { Identifier = "Alaskan Standard Time", Label = "Alaska Time (AKT, GMT-9)", Region = "United States" },
        new TimeZoneOption { Identifier = "Hawaiian Standard Time", Label = "Hawaii Time (HT, GMT-10)", Region = "United States" },

        // Europe
        new TimeZoneOption { Identifier = "GMT Standard Time", Label = "London (GMT+0)", Region = "International" },
        new TimeZoneOption { Identifier = "W. Europe Standard Time", Label = "Paris (GMT+1)", Region = "International" },
        new TimeZoneOption { Identifier = "FLE Standard Time", Label = "Helsinki (GMT+2)", Region = "International" },
        new TimeZoneOption { Identifier = "Russian Standard Time", Label = "Moscow (GMT+3)", Region = "International" },

        // Africa & Middle East
        new TimeZoneOption { Identifier = "Egypt Standard Time", Label = "Cairo (GMT+2)", Region = "International" },
        new TimeZoneOption { Identifier = "South Africa Standard Time", Label = "Johannesburg (GMT+2)", Region = "International" },
        new TimeZoneOption { Identifier = "Arab Standard Time", Label = "Bahrain (GMT+3)", Region = "International" },
        new TimeZoneOption { Identifier = "Arabian Standard Time", Label = "Dubai (GMT+4)", Region = "International" },

        // Asia
        new TimeZoneOption { Identifier = "West Asia Standard Time", Label = "Karachi (GMT+5)", Region = "International" },
        new TimeZoneOption { Identifier = "India Standard Time", Label = "New Delhi (GMT+5:30)", Region = "International" },
        new TimeZoneOption { Identifier = "Bangladesh Standard Time", Label = "Dhaka (GMT+6)", Region = "International" },
        new TimeZoneOption { Identifier = "SE Asia Standard Time", Label = "Bangkok (GMT+7)", Region = "International" },
        new TimeZoneOption { Identifier = "Singapore Standard Time", Label = "Singapore (GMT+8)", Region = "International" },
        new TimeZoneOption { Identifier = "China Standard Time", Label = "Beijing/Shanghai (GMT+8)", Region = "International" },
        new TimeZoneOption { Identifier = "Tokyo Standard Time", Label = "Tokyo (GMT+9)", Region = "International" },
        new TimeZoneOption { Identifier = "Korea Standard Time", Label = "Seoul (GMT+9)", Region = "International" },

        // Australia & Pacific
        new TimeZoneOption { Identifier = "West Pacific Standard Time", Label = "Guam (GMT+10)", Region = "International" },
        new TimeZoneOption { Identifier = "W. Australia Standard Time", Label = "Perth (GMT+8)", Region = "International" },
        new TimeZoneOption { Identifier = "AUS Eastern Standard Time", Label = "Sydney (GMT+10)", Region = "International" },
        new TimeZoneOption { Identifier = "New Zealand Standard Time", Label = "Auckland (GMT+12)", Region = "International" },

        // Latin America
        new TimeZoneOption { Identifier = "Central America Standard Time", Label = "Mexico City (GMT-6)", Region = "International" },
        new TimeZoneOption { Identifier = "SA Pacific Standard Time", Label = "Bogota (GMT-5)", Region = "International" },
        new TimeZoneOption { Identifier = "Pacific SA Standard Time", Label = "Santiago (GMT-4)", Region = "International" },
        new TimeZoneOption { Identifier = "E. South America Standard Time", Label = "São Paulo (GMT-3)", Region = "International" }
    };

    /// <summary>
    /// Gets time zones grouped by region
    /// </summary>
    public static IEnumerable<IGrouping<string, TimeZoneOption>> GroupedTimeZones => 
        AllTimeZones.GroupBy(tz => tz.Region);
}
