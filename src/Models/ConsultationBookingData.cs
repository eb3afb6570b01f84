using System;
using System.Collections.Generic;
using System.Linq;

namespace QuadeLia.Models;

/// <summary>
/// Data structure for saving consultation booking preparation data locally
/// Contains all form data needed to restore the booking process
/// </summary>
public class ConsultationBookingData
{
    /// <summary>
    /// Unique identifier for this booking session
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();
    
    /// <summary>
    /// Timestamp when the data was created
    /// </summary>
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    
    /// <summary>
    /// Timestamp when the data was last updated
    /// </summary>
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
    
    // Contact Information
    public string Name { get; set; } = "";
    public string PhoneNumber { get; set; } = "";
    public string CountryCode { get; set; } = "";
    public string Email { get; set; } = "";
    public string TimeZone { get; set; } = "";
    public string WeeklyAvailability { get; set; } = "";
    public List<string> TimePreferences { get; set; } = new();
    public string AdditionalSchedulingNotes { get; set; } = "";
    
    // Study Information  
    public List<string> ProductsOrServicesCurrentlyUsing { get; set; } = new();
    public string OtherStudyMaterials { get; set; } = "";
    public DateTime? TestPlanningDate { get; set; }
    public List<TestHistoryEntry> TestHistoryDates { get; set; } = new();
    
    // Program Information
    public string ServiceStatus { get; set; } = "";
    public string CurrentBranch { get; set; } = "";
    public string DesiredService { get; set; } = "";
    public string OfficerProgram { get; set; } = "";
    public string DesiredJob { get; set; } = "";
    public string OtherJobSpecification { get; set; } = "";
    public string AdditionalInformation { get; set; } = "";
    
    /// <summary>
    /// Creates a new ConsultationBookingData instance from current models
    /// </summary>
    public static ConsultationBookingData FromModels(
        ContactInfo? contactInfo,
        StudyInfo? studyInfo,
        ProgramInfo? programInfo)
    {
        var data = new ConsultationBookingData();
        
        // Contact Info
        data.Name = contactInfo?.Name ?? "";
        // Only the bare number and the country code are stored, so FullNumber's formatting is
        // rebuilt on restore.
        data.PhoneNumber = contactInfo?.Phone?.Number ?? "";
        data.CountryCode = contactInfo?.Phone?.Country?.Code ?? "";
        data.Email = contactInfo?.Email ?? "";
        
        // Time zone: store the identifier of the saved selection
        if (contactInfo?.SelectedTimeZone != null)
        {
            // Save the identifier (e.g., "Eastern Standard Time") for reliable restoration
            // The display label can always be recreated from the identifier
            data.TimeZone = contactInfo.SelectedTimeZone.Identifier;
        }
        else
        {
            data.TimeZone = "";
        }
        
        // The list is shared with the live Availability, not copied, so later edits to the form
        // also change this snapshot.
        data.TimePreferences = contactInfo?.Availability?.TimePreferences ?? new List<string>();
        data.AdditionalSchedulingNotes = contactInfo?.Availability?.AdditionalInfo ?? "";
        
        // Determine weekly availability from time preferences
        data.WeeklyAvailability = DetermineWeeklyAvailability(data.TimePreferences);
        
        // Study Info
        data.ProductsOrServicesCurrentlyUsing = studyInfo?.CurrentProducts?.ToList() ?? new List<string>();
        data.OtherStudyMaterials = studyInfo?.CurrentMaterials ?? "";
        data.TestPlanningDate = studyInfo?.AnticipatedTestDate;
        
        // Convert test scores to a simpler format for local storage
        if (studyInfo?.TestScores != null)
        {
            // Each score is flattened, with 0 standing in for a missing OAR or ASTB part; when
            // TestScores is null the history stays an empty list.
            data.TestHistoryDates = studyInfo.TestScores.Select(score => new TestHistoryEntry
            {
                AttemptNumber = score.AttemptNumber,
                TestDate = score.TestDate,
                OARScore = score.OAR?.Score ?? 0,
                AQRScore = score.ASTB?.AQR ?? 0,
                PFARScore = score.ASTB?.PFAR ?? 0,
                FOFARScore = score.ASTB?.FOFAR ?? 0
            }).ToList();
        }
        
        // Program Info
        data.ServiceStatus = programInfo?.ServiceStatus.GetDisplayName() ?? "";
        data.CurrentBranch = programInfo?.CurrentBranch.GetDisplayName() ?? "";
        data.DesiredService = programInfo?.DesiredBranch.GetDisplayName() ?? "";
        data.OfficerProgram = programInfo?.EntranceProgram.GetDisplayName() ?? "";
        data.DesiredJob = programInfo?.DesiredJob.GetDisplayName() ?? "";
        data.OtherJobSpecification = programInfo?.OtherJobSpecification ?? "";
        data.AdditionalInformation = programInfo?.AdditionalNotes ?? "";
        
        return data;
    }
    
    /// <summary>
    /// Determines weekly availability category
    /// </summary>
    private static string DetermineWeeklyAvailability(List<string> timePreferences)
    {
        // Default to "Weekdays Only"
        return "Weekdays Only";
    }
    
    /// <summary>
    /// Updates the timestamp for when this data was last modified
    /// </summary>
    public void UpdateTimestamp()
    {
        // CreatedAt is left as is; only UpdatedAt moves, and both are in UTC.
        UpdatedAt = DateTime.UtcNow;
    }
}

/// <summary>
/// Simplified test history entry for local storage
/// </summary>
public class TestHistoryEntry
{
    public int AttemptNumber { get; set; }
    public DateTime TestDate { get; set; }
    public int OARScore { get; set; }
    public int AQRScore { get; set; }
    public int PFARScore { get; set; }
    public int FOFARScore { get; set; }
}
