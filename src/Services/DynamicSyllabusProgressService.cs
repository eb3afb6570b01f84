using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using QuadeLia.Models;

namespace QuadeLia.Services;

/// <summary>
/// Syllabus progress for the dashboard from the user's real lesson counts: one row per syllabus
/// subject, titled and coloured as SyllabusProgressDataGenerator's sections (same order as
/// Subject), with the lesson totals and completions from LessonCounterService.
/// </summary>
public class DynamicSyllabusProgressService
{
    private readonly LessonCounterService _lessonCounterService = new();

    /// <summary>
    /// A row of existingData with the same title keeps its id and dates; counts always come from
    /// the lesson data.
    /// </summary>
    public async Task<List<SyllabusProgressData>> GenerateDynamicSyllabusDataAsync(List<SyllabusProgressData>? existingData)
    {
        var completionData = await _lessonCounterService.LoadAllCompletionDataAsync();
        var sections = SyllabusProgressDataGenerator.GenerateDefaultSyllabusData();
        var subjects = Enum.GetValues<Subject>();
        var result = new List<SyllabusProgressData>();

        for (int i = 0; i < sections.Count && i < subjects.Length; i++)
        {
            var section = sections[i];
            var (completed, total) = completionData.TryGetValue(subjects[i], out var counts) ? counts : (0, 0);
            var existing = existingData?.FirstOrDefault(s => s.Title == section.Title);

            section.SectionUUID = existing?.SectionUUID ?? section.SectionUUID;
            section.NumberOfTotalLessons = total;
            section.NumberOfLessonsComplete = completed;
            section.DateStarted = existing?.DateStarted;
            section.LastActivityDate = existing?.LastActivityDate;
            section.DateCompleted = existing?.DateCompleted;
            result.Add(section);
        }

        return result;
    }
}
