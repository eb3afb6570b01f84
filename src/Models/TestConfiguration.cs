/*
 * Maps each TestSubject to its display strings and packaged icon paths: long and short navigation
 * titles, instruction text, question bank names and icons. Every lookup is a switch expression
 * with a discard arm, so none of them returns null. Subjects without their own arm, such as PBM,
 * fall back to math text, to a generic word, or to a default illustration. Some constants, such as
 * Instructions.FullASTBOverview, are not returned by any lookup here.
 */
namespace QuadeLia.Models;

public static class TestConfiguration
{
    /// <summary>
    /// Headers come in a long and a short set; the short set has no Full ASTB entry of its own.
    /// </summary>
    public static class NavigationTitles
    {
        public const string MathKnowledgeSkills = "Math Skills Test (MST)";
        public const string ReadingComprehension = "Reading Comprehension Test (RCT)";
        public const string MechanicalComprehension = "Mechanical Comprehension Test (MCT)";
        public const string AviationNauticalInformation = "Aviation & Nautical Information Test (ANIT)";
        public const string FullASTB = "Full ASTB";
        public const string FullOAR = "Full OAR Test";
        
        // Short titles for smaller displays
        public const string ShortMathKnowledgeSkills = "MST";
        public const string ShortReadingComprehension = "RCT";
        public const string ShortMechanicalComprehension = "MCT";
        public const string ShortAviationNauticalInformation = "ANIT";
        public const string ShortFullOAR = "Full OAR";

        /// <summary>
        /// Resolves the long title. PBM and out-of-range casts such as (TestSubject)99 reach the
        /// discard arm and get "Math Skills Test (MST)".
        /// </summary>
        public static string GetTitle(TestSubject subject) => subject switch
        {
            TestSubject.MathKnowledgeSkills => MathKnowledgeSkills,
            TestSubject.ReadingComprehension => ReadingComprehension,
            TestSubject.MechanicalComprehension => MechanicalComprehension,
            TestSubject.AviationNauticalInformation => AviationNauticalInformation,
            TestSubject.FullASTB => FullASTB,
            TestSubject.FullOAR => FullOAR,
            _ => MathKnowledgeSkills
        };

        /// <summary>
        /// Uses the same mapping with short forms. FullASTB returns the long "Full ASTB" constant
        /// because no short one exists, and PBM falls back to "MST".
        /// </summary>
        public static string GetShortTitle(TestSubject subject) => subject switch
        {
            TestSubject.MathKnowledgeSkills => ShortMathKnowledgeSkills,
            TestSubject.ReadingComprehension => ShortReadingComprehension,
            TestSubject.MechanicalComprehension => ShortMechanicalComprehension,
            TestSubject.AviationNauticalInformation => ShortAviationNauticalInformation,
            TestSubject.FullASTB => FullASTB,
            TestSubject.FullOAR => ShortFullOAR,
            _ => ShortMathKnowledgeSkills
        };
    }

    public static class Instructions
    {
        public const string MathKnowledgeSkills = "Measures your knowledge of arithmetic, algebra, and geometry, including word problems, fractions, exponents, angles, and areas. Calculators are not authorized. You will be given pencils and scratch paper.";

        public const string ReadingComprehension = "Measures your ability to draw meaning out of a written passage. Choose the answer that can be supported by the text alone. Only one answer is correct.";

        public const string MechanicalComprehension = "Measures your understanding of physics concepts, presented mostly through images. Topics include liquids, gases, pressure, engines, gears, and simple machines.";

        public const string AviationNauticalInformation = "Measures your familiarity with aviation history, nautical terminology, aircraft components, flight rules, and general carrier operations.";

        /// <summary>
        /// This is the text GetInstructions returns for FullASTB; the longer FullASTBOverview below
        /// is never returned by that method.
        /// </summary>
        public const string FullASTB = "The practice full ASTB incorporates the MST, RCT, MCT, and ANIT subtests. You will be able to pause the test once complete with each subtest.";

        public const string FullASTBOverview = "Runs the MST, RCT, MCT, and ANIT back to back. You can stop between sections. Finished sections are saved on this device. If you leave during a section, that section starts again. Your score report covers all four subtests.";

        /// <summary>
        /// Overview shown before starting a Full OAR run.
        /// </summary>
        public const string FullOAROverview = "The Officer Aptitude Rating is the shortened ASTB, taken by people applying to Navy, Marine Corps and Coast Guard programs that are not aviation.\n\nIt is the same Math Skills, Reading Comprehension and Mechanical Comprehension subtests you have already been practicing, run back to back and without the aviation section.\n\nYou can stop between sections. Finished sections are saved on this device. If you leave during a section, that section starts again. Continue your test under Full Tests in User Progress. Your score report covers all three subtests.";

        /// <summary>
        /// FullOAR maps to its overview text, so the returned string can contain \n paragraph
        /// breaks. PBM gets the math instructions through the discard arm.
        /// </summary>
        public static string GetInstructions(TestSubject subject) => subject switch
        {
            TestSubject.MathKnowledgeSkills => MathKnowledgeSkills,
            TestSubject.ReadingComprehension => ReadingComprehension,
            TestSubject.MechanicalComprehension => MechanicalComprehension,
            TestSubject.AviationNauticalInformation => AviationNauticalInformation,
            TestSubject.FullASTB => FullASTB,
            TestSubject.FullOAR => FullOAROverview,
            _ => MathKnowledgeSkills
        };
    }

    /// <summary>
    /// Names exist only for the four single-subject question banks.
    /// </summary>
    public static class QuestionBankDisplayNames
    {
        public const string MathKnowledgeSkills = "Math Skills";
        public const string ReadingComprehension = "Reading Comprehension";
        public const string MechanicalComprehension = "Mechanical Comprehension";
        public const string AviationNauticalInformation = "Aviation & Nautical Information";

        /// <summary>
        /// FullASTB, PBM and FullOAR all get the lowercase fallback "test" instead of a bank name.
        /// </summary>
        public static string GetDisplayName(TestSubject subject) => subject switch
        {
            TestSubject.MathKnowledgeSkills => MathKnowledgeSkills,
            TestSubject.ReadingComprehension => ReadingComprehension,
            TestSubject.MechanicalComprehension => MechanicalComprehension,
            TestSubject.AviationNauticalInformation => AviationNauticalInformation,
            _ => "test"
        };
    }

    public static class Icons
    {
        public const string MathKnowledgeSkills = "ms-appx:///Assets/Cell Icons/MathSkillsIcon.png";
        public const string ReadingComprehension = "ms-appx:///Assets/Cell Icons/BookIconWithRectangle.png";
        public const string MechanicalComprehension = "ms-appx:///Assets/Cell Icons/MechanicalIcon.png";
        public const string AviationNauticalInformation = "ms-appx:///Assets/Cell Icons/AviationAndNauticalInformationIcon.png";
        public const string FullASTB = "ms-appx:///Assets/Cell Icons/FullASTBIcon.png";
        public const string FullOAR = "ms-appx:///Assets/Cell Icons/FullOARIcon.png";
        /// <summary>
        /// Fallback image for GetIconPath, returned for PBM and any unmapped value.
        /// </summary>
        public const string DefaultIllustration = "ms-appx:///Assets/default_illustration.png";

        public static string GetIconPath(TestSubject subject) => subject switch
        {
            TestSubject.MathKnowledgeSkills => MathKnowledgeSkills,
            TestSubject.ReadingComprehension => ReadingComprehension,
            TestSubject.MechanicalComprehension => MechanicalComprehension,
            TestSubject.AviationNauticalInformation => AviationNauticalInformation,
            TestSubject.FullASTB => FullASTB,
            TestSubject.FullOAR => FullOAR,
            _ => DefaultIllustration
        };
    }

    // Full ASTB Overview Page Constants
    public static class FullASTBOverview
    {
        /// <summary>
        /// Lists the four subtests in the same order as the first four TestSubject values and the
        /// FullASTB instruction text.
        /// </summary>
        public const string ComponentsSequence = "MST → RCT → MCT → ANIT";
    }
}
