using QuadeLia.Models;
using Xunit;

namespace QuadeLia.Tests.Coaching;

/// <summary>
/// The booking form's models as ConsultationBookingView validates and sends them
/// (ContactInfo, ProgramInfo → ConsultationBookingData.FromModels → PrepareForFirebase).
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

        var contactSection = (Dictionary<string, object?>)document["contactInfo"]!;
        var programSection = (Dictionary<string, object?>)document["programInfo"]!;
        var goals = (Dictionary<string, object?>)programSection["careerGoals"]!;
        Assert.Equal(("Sam Lee", "5551234"), (contactSection["name"], contactSection["phoneNumber"]));
        // Turning civilian clears the branch the form had picked.
        Assert.Equal(("Civilian", "None"), (programSection["serviceStatus"], programSection["currentBranch"]));
        Assert.Equal(("Other (Please Specify)", "Meteorology"), (goals["desiredJob"], goals["otherJobSpecification"]));
    }
}
