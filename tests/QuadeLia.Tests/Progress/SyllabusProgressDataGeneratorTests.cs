using QuadeLia.Models;
using Xunit;

namespace QuadeLia.Tests.Progress;

/// <summary>
/// The default syllabus rows that a user with no saved history is shown.
/// </summary>
public class SyllabusProgressDataGeneratorTests
{
    [Fact]
    public void ANewUserStartsEverySectionWithNoProgress()
    {
        var sections = SyllabusProgressDataGenerator.GenerateDefaultSyllabusData();

        Assert.NotEmpty(sections);
        Assert.All(sections, section =>
        {
            Assert.Equal(0, section.NumberOfLessonsComplete);
            Assert.Null(section.DateStarted);
            Assert.Null(section.LastActivityDate);
        });
    }
}
