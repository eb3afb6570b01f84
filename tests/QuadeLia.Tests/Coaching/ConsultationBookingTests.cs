/*
 * Builds the booking form's models by hand and checks what they turn into. It covers the e-mail
 * check on ContactInfo, the dictionary PrepareForFirebase produces from
 * ConsultationBookingData.FromModels, the consultant e-mail body made from BuildSubmission, and
 * the Santiago time-zone option. The last test submits through CoachingViewModel with no host
 * reachable and checks that the form stays on screen.
 */
using QuadeLia.Models;
using QuadeLia.Services;
using QuadeLia.ViewModels;
using QuadeLia.Views;
using CommunityToolkit.Mvvm.Input;
using Xunit;

namespace QuadeLia.Tests.Coaching;

/// <summary>
/// The booking form's models as ConsultationBookingView validates and sends them
/// (ContactInfo, ProgramInfo → ConsultationBookingData.FromModels → PrepareForFirebase), and the
/// consultant's e-mail built from the submission (BuildSubmission → EmailService); nothing is sent.
/// </summary>
public class ConsultationBookingTests
{
    [Theory]
    [InlineData("pilot@example.com", true)]
    [InlineData("Pilot <pilot@example.com>", false)]
    [InlineData("pilot@", false)]
    [InlineData("  ", false)]
    public void OnlyABareAddressPassesTheEmailCheck(string email, bool valid)
    {
        // Only a bare address passes; a display name with angle brackets, a missing domain and
        // blank text all fail.
        Assert.Equal(valid, new ContactInfo { Email = email }.IsEmailValid);
    }

    [Fact]
    public void BookingDocumentCarriesTheFormInDisplayWords()
    {
        var contact = new ContactInfo { Name = "Sam Lee", Email = "sam@example.com" };
        contact.Phone.Number = "5551234";
        var program = new ProgramInfo
        {
            ServiceStatus = ServiceStatus.ActiveDuty,
            CurrentBranch = MilitaryBranch.Navy,
            DesiredJob = MilitaryJob.Other,
            OtherJobSpecification = "Meteorology"
        };
        program.ServiceStatus = ServiceStatus.Civilian;

        var document = new ConsultationBookingDataService().PrepareForFirebase(
            ConsultationBookingData.FromModels(contact, new StudyInfo(), program));

        // The document nests each section as a Dictionary<string, object?>, so the casts must
        // match that type. Enum values come out as display words, such as MilitaryJob.Other as
        // "Other (Please Specify)".
        var contactSection = (Dictionary<string, object?>)document["contactInfo"]!;
        var programSection = (Dictionary<string, object?>)document["programInfo"]!;
        var goals = (Dictionary<string, object?>)programSection["careerGoals"]!;
        Assert.Equal(("Sam Lee", "5551234"), (contactSection["name"], contactSection["phoneNumber"]));
        // Turning civilian clears the branch the form had picked.
        Assert.Equal(("Civilian", "None"), (programSection["serviceStatus"], programSection["currentBranch"]));
        Assert.Equal(("Other (Please Specify)", "Meteorology"), (goals["desiredJob"], goals["otherJobSpecification"]));
    }

    [Fact]
    public void ConsultantEmailShowsEachFormAnswerOnItsLineAndTheLockedSalePrice()
    {
        var contact = new ContactInfo { Name = "Sam Lee", Email = "sam@example.com" };
        contact.Availability.TimePreferences = new List<string> { "Mornings", "Evenings" };
        contact.Availability.AdditionalInfo = "After 6 pm";
        var study = new StudyInfo { CurrentMaterials = "Flash cards", PreviousAttempts = 2 };
        var program = new ProgramInfo { ServiceStatus = ServiceStatus.Civilian, AdditionalNotes = "Prefers calls" };
        var submission = ConsultationBookingView.BuildSubmission(ConsultationBookingData.FromModels(contact, study, program),
            contact, study, program, new AccountSessionTracker().Capture());
        // The sale ends a day from now, so it is live: EffectivePrice is 99, and the body shows it
        // next to the regular 150.
        var pricing = new ConsultationPricing(150, 99, DateTime.UtcNow.AddDays(1), true);

        var body = EmailService.Instance.GenerateConsultantNotificationBody("C-1", submission.ClientName, submission.ClientEmail,
            submission.ClientPhone, submission.TimeZone, submission.AvailabilityInfo, submission.StudyInfo, submission.ProgramInfo,
            pricing.EffectivePrice, pricing.HasActiveSale, pricing.BasePrice);

        // Splitting on '\n' and trimming '\r' lets the asserts match whole lines whichever line
        // ending the body uses.
        var lines = body.Split('\n').Select(line => line.TrimEnd('\r')).ToList();
        Assert.Contains("Session Price: $99 (Regular price: $150)", lines);
        Assert.Contains("Time Preferences: Mornings, Evenings", lines);
        Assert.Contains("Scheduling Notes: After 6 pm", lines);
        Assert.Contains("Current Materials: Flash cards", lines);
        Assert.Contains("Previous Attempts: 2", lines);
        Assert.Contains("Service Status: Civilian", lines);
        Assert.Contains("Additional Notes: Prefers calls", lines);
    }

    [Fact]
    public void SantiagoOptionKeepsChileanSummerTime()
    {
        // Single fails unless exactly one option's label starts with "Santiago", and
        // FindSystemTimeZoneById throws if its identifier is unknown to the system.
        var santiago = TimeZoneDatabase.AllTimeZones.Single(tz => tz.Label.StartsWith("Santiago"));
        var zone = TimeZoneInfo.FindSystemTimeZoneById(santiago.Identifier);

        // Mid-January is summer in Chile: clocks run at GMT-3, not the standard GMT-4.
        Assert.Equal(TimeSpan.FromHours(-3), zone.GetUtcOffset(new DateTime(2025, 1, 15, 12, 0, 0, DateTimeKind.Utc)));
    }

    [Fact]
    public async Task FailedStoreKeepsTheFormInsteadOfShowingTheSuccessScreen()
    {
        var coaching = new CoachingViewModel();
        var booking = (ConsultationBookingViewModel)coaching.CurrentView;
        booking.CurrentStep = 3;

        // No host is reachable here, so the booking is never stored.
        await ((IAsyncRelayCommand)booking.SubmitCommand).ExecuteAsync(null);

        // The check is by reference: a success screen would have replaced this booking view model
        // as CurrentView.
        Assert.Same(booking, coaching.CurrentView);
    }
}
