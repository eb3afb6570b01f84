/*
 * Builds randomized sample records for each progress area (academic subtests, dichotic listening,
 * UAV, terrain identification and rear cockpit) so screens can show data without stored results.
 * Every generator follows one pattern. It creates count records, each dated a random number of
 * days before DateTime.Now, and fills their fields from one shared Random. It then derives
 * dependent totals from the drawn values and returns the list sorted newest first.
 * AllUserProgressData picks a count per area and delegates to these generators, and to a separate
 * syllabus generator for syllabus rows. All bounds use Random.Next, whose upper limit is
 * exclusive, so the ranges given below are the values actually reachable.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace QuadeLia.Models
{
    public static class DummyDataGenerator
    {
        /// <summary>
        /// One unseeded Random instance shared by all generators, so output differs from run to
        /// run.
        /// </summary>
        private static readonly Random _random = new Random();
        private static readonly List<string> _firstNames = new List<string>
        {
            "Alex", "Jordan", "Taylor", "Morgan", "Casey", "Riley", "Avery", "Cameron"
        };

        private static readonly List<string> _mathSubjects = new List<string>
        {
            "Algebra", "Geometry", "Trigonometry", "Calculus", "Statistics"
        };

        private static readonly List<string> _mechanicalConcepts = new List<string>
        {
            "Pulleys", "Gears", "Levers", "Hydraulics", "Thermodynamics"
        };

        /// <summary>
        /// Each property is expression-bodied, so every read runs its generator again and returns a
        /// fresh random list; a caller that needs a stable set must read once and keep the result.
        /// Counts here replace the generators' defaults, e.g. AviationTests yields 5 tests though
        /// GenerateAviationTests defaults to 4.
        /// </summary>
        public static class AllUserProgressData
        {
            public static List<CompletedTestData> MathTests => GenerateMathTests(6);
            public static List<CompletedTestData> ReadingTests => GenerateReadingTests(4);
            public static List<CompletedTestData> MechanicalTests => GenerateMechanicalTests(3);
            public static List<CompletedTestData> AviationTests => GenerateAviationTests(5);
            public static List<DichoticListeningTestData> DLTTests => GenerateDLTData(4);
            public static List<UAVTestData> UAVTests => GenerateUAVData(3);
            public static List<TerrainIdentificationTestData> TITests => GenerateTIData(3);
            public static List<RearCockpitGameData> RCTests => GenerateRCData(2);
            public static List<SyllabusProgressData> SyllabusProgress => SyllabusProgressDataGenerator.GenerateDefaultSyllabusData();
        }

        /// <summary>
        /// Math tests use four difficulty tiers with fixed totals of 8, 7, 8 and 7 questions; each
        /// tier's incorrect count is that total minus a random correct count.
        /// </summary>
        public static List<CompletedTestData> GenerateMathTests(int count = 5)
        {
            var tests = new List<CompletedTestData>();
            for (int i = 0; i < count; i++)
            {
                // DateTaken falls 1 to 29 days before now; TimeUsed is 1200 to 2399 seconds.
                var test = new CompletedTestData
                {
                    TestUUID = Guid.NewGuid(),
                    Subject = TestSubject.MathKnowledgeSkills,
                    DateTaken = DateTime.Now.AddDays(-_random.Next(1, 30)),
                    IsMathTest = true,
                    IsReadingTest = false,
                    IsMechanicalComp = false,
                    IsAviationNautical = false,
                    IsFullASTB = false,
                    TimeUsed = _random.Next(1200, 2400), // 20-40 minutes
                };

                // Generate difficulty breakdown
                test.EasyQuestionsCorrect = _random.Next(5, 8);
                // Next(5, 8) yields 5 to 7, which leaves 1 to 3 incorrect easy questions.
                test.EasyQuestionsIncorrect = 8 - test.EasyQuestionsCorrect;
                test.ModerateQuestionsCorrect = _random.Next(4, 7);
                test.ModerateQuestionsIncorrect = 7 - test.ModerateQuestionsCorrect;
                test.HardQuestionsCorrect = _random.Next(3, 6);
                test.HardQuestionsIncorrect = 8 - test.HardQuestionsCorrect;
                test.VeryHardQuestionsCorrect = _random.Next(2, 5);
                test.VeryHardQuestionsIncorrect = 7 - test.VeryHardQuestionsCorrect;

                // Correct tier counts range 5 to 7, 4 to 6, 3 to 5 and 2 to 4, so the total is 14
                // to 22.
                test.QuestionsCorrect = test.EasyQuestionsCorrect + test.ModerateQuestionsCorrect +
                                       test.HardQuestionsCorrect + test.VeryHardQuestionsCorrect;
                // QuestionsAnswered is drawn on its own as 25 to 29, not summed from the tiers; it
                // is never zero, so the division below is defined, e.g. 1800 seconds over 25
                // answers gives 72.
                test.QuestionsAnswered = _random.Next(25, 30);
                test.AverageTimeToAnswerQuestions = test.TimeUsed / test.QuestionsAnswered;

                // Generate some question hashes
                for (int j = 0; j < test.QuestionsCorrect; j++)
                {
                    // One hash per correct answer: a fixed prefix plus the first 8 hex characters
                    // of a new GUID, so hashes are random and tied to no real question.
                    test.CorrectlyAnsweredQuestionHashes.Add($"MATH_Q_{Guid.NewGuid().ToString().Substring(0, 8)}");
                }

                // Incorrect hashes cover the rest of QuestionsAnswered; answered (at least 25)
                // always exceeds correct (at most 22), so this adds 3 to 15 entries.
                for (int j = 0; j < (test.QuestionsAnswered - test.QuestionsCorrect); j++)
                {
                    test.IncorrectlyAnsweredQuestionHashes.Add($"MATH_Q_{Guid.NewGuid().ToString().Substring(0, 8)}");
                }

                tests.Add(test);
            }

            // Dates are random, so sorting by DateTaken descending is what puts the most recent
            // test first.
            return tests.OrderByDescending(t => t.DateTaken).ToList();
        }

        /// <summary>
        /// Reading tests fill only the easy tier: 12 to 17 correct and 2 to 7 incorrect.
        /// </summary>
        public static List<CompletedTestData> GenerateReadingTests(int count = 4)
        {
            var tests = new List<CompletedTestData>();
            for (int i = 0; i < count; i++)
            {
                var test = new CompletedTestData
                {
                    TestUUID = Guid.NewGuid(),
                    Subject = TestSubject.ReadingComprehension,
                    DateTaken = DateTime.Now.AddDays(-_random.Next(1, 25)),
                    IsMathTest = false,
                    IsReadingTest = true,
                    IsMechanicalComp = false,
                    IsAviationNautical = false,
                    IsFullASTB = false,
                    TimeUsed = _random.Next(1200, 1800), // 20-30 minutes

                    EasyQuestionsCorrect = _random.Next(12, 18),
                    EasyQuestionsIncorrect = _random.Next(2, 8),
                };

                // Answered is the sum of the two counts, 14 to 24, so it is never zero and always
                // equals correct plus incorrect.
                test.QuestionsAnswered = test.EasyQuestionsCorrect + test.EasyQuestionsIncorrect;
                test.QuestionsCorrect = test.EasyQuestionsCorrect;
                test.AverageTimeToAnswerQuestions = test.TimeUsed / test.QuestionsAnswered;

                tests.Add(test);
            }

            return tests.OrderByDescending(t => t.DateTaken).ToList();
        }

        /// <summary>
        /// Mechanical tests use four tiers of 5 questions each; correct counts are 3 to 5, 3 to 5,
        /// 2 to 4 and 1 to 3, so total correct is 9 to 17.
        /// </summary>
        public static List<CompletedTestData> GenerateMechanicalTests(int count = 3)
        {
            var tests = new List<CompletedTestData>();
            for (int i = 0; i < count; i++)
            {
                var test = new CompletedTestData
                {
                    TestUUID = Guid.NewGuid(),
                    Subject = TestSubject.MechanicalComprehension,
                    DateTaken = DateTime.Now.AddDays(-_random.Next(1, 20)),
                    IsMathTest = false,
                    IsReadingTest = false,
                    IsMechanicalComp = true,
                    IsAviationNautical = false,
                    IsFullASTB = false,
                    TimeUsed = _random.Next(600, 900), // 10-15 minutes
                };

                test.EasyQuestionsCorrect = _random.Next(3, 6);
                test.EasyQuestionsIncorrect = 5 - test.EasyQuestionsCorrect;
                test.ModerateQuestionsCorrect = _random.Next(3, 6);
                test.ModerateQuestionsIncorrect = 5 - test.ModerateQuestionsCorrect;
                test.HardQuestionsCorrect = _random.Next(2, 5);
                test.HardQuestionsIncorrect = 5 - test.HardQuestionsCorrect;
                test.VeryHardQuestionsCorrect = _random.Next(1, 4);
                test.VeryHardQuestionsIncorrect = 5 - test.VeryHardQuestionsCorrect;

                test.QuestionsCorrect = test.EasyQuestionsCorrect + test.ModerateQuestionsCorrect +
                                       test.HardQuestionsCorrect + test.VeryHardQuestionsCorrect;
                // Answered is drawn separately as 15 to 19, and no question hashes are generated
                // for these tests.
                test.QuestionsAnswered = _random.Next(15, 20);
                test.AverageTimeToAnswerQuestions = test.TimeUsed / test.QuestionsAnswered;

                tests.Add(test);
            }

            return tests.OrderByDescending(t => t.DateTaken).ToList();
        }

        public static List<CompletedTestData> GenerateAviationTests(int count = 4)
        {
            var tests = new List<CompletedTestData>();
            for (int i = 0; i < count; i++)
            {
                var test = new CompletedTestData
                {
                    TestUUID = Guid.NewGuid(),
                    Subject = TestSubject.AviationNauticalInformation,
                    DateTaken = DateTime.Now.AddDays(-_random.Next(1, 28)),
                    IsMathTest = false,
                    IsReadingTest = false,
                    IsMechanicalComp = false,
                    IsAviationNautical = true,
                    IsFullASTB = false,
                    TimeUsed = _random.Next(600, 900), // 10-15 minutes
                };

                test.EasyQuestionsCorrect = _random.Next(4, 6);
                // Math.Max keeps the incorrect count non-negative; with easy correct at 4 or 5
                // this gives 1 or 0.
                test.EasyQuestionsIncorrect = Math.Max(0, 5 - test.EasyQuestionsCorrect);
                test.ModerateQuestionsCorrect = _random.Next(3, 6);
                test.ModerateQuestionsIncorrect = Math.Max(0, 5 - test.ModerateQuestionsCorrect);
                test.HardQuestionsCorrect = _random.Next(2, 5);
                test.HardQuestionsIncorrect = Math.Max(0, 5 - test.HardQuestionsCorrect);
                // Next(2, 4) yields only 2 or 3, so very hard questions have 3 or 2 incorrect.
                test.VeryHardQuestionsCorrect = _random.Next(2, 4);
                test.VeryHardQuestionsIncorrect = Math.Max(0, 5 - test.VeryHardQuestionsCorrect);

                // Tier correct counts sum to 11 to 17; answered is drawn on its own as 16 to 19.
                test.QuestionsCorrect = test.EasyQuestionsCorrect + test.ModerateQuestionsCorrect +
                                       test.HardQuestionsCorrect + test.VeryHardQuestionsCorrect;
                test.QuestionsAnswered = _random.Next(16, 20);
                test.AverageTimeToAnswerQuestions = test.TimeUsed / test.QuestionsAnswered;

                tests.Add(test);
            }

            return tests.OrderByDescending(t => t.DateTaken).ToList();
        }

        /// <summary>
        /// Returns count randomized records plus one fixed full-training-mode record, so the list
        /// holds count + 1 entries.
        /// </summary>
        public static List<DichoticListeningTestData> GenerateDLTData(int count = 3)
        {
            var tests = new List<DichoticListeningTestData>();
            var times = new double[] { 0.1, 0.25, 0.5, 1.0, 2.0 };
            for (int i = 0; i < count; i++)
            {
                // Score is uniform in [60, 100); TimeUsed is 300 to 599 seconds; the voice-speed
                // flag is true about half the time; the interval is one of the five values above,
                // picked uniformly.
                var test = new DichoticListeningTestData
                {
                    TestUUID = Guid.NewGuid(),
                    DateTaken = DateTime.Now.AddDays(-_random.Next(1, 30)),
                    ScorePercentage = _random.NextDouble() * 40 + 60, // 60-100%
                    TimeUsed = _random.Next(300, 600),
                    IsVoiceSpeedEasy = _random.NextDouble() > 0.5,
                    SoundInterval = times[_random.Next(times.Length)],
                };
                // An interval of 1.0 or 2.0 counts as easy, while 0.1, 0.25 and 0.5 do not; a
                // missing interval falls back to 0 and so is not easy.
                test.SoundIntervalEasy = (test.SoundInterval ?? 0) >= 1;
                tests.Add(test);
            }

            // The full-mode record has a fixed date two days back and takes its results from the
            // JSON payload below instead of from Random.
            var fullModeTest = new DichoticListeningTestData
            {
                TestUUID = Guid.NewGuid(),
                DateTaken = DateTime.Now.AddDays(-2),
                IsFullTrainingMode = true,
            };
            // Fixed JSON with two 90-second sessions, per-ear totals and an overall result; e.g.
            // the left ear's 21 of 25 targets correct matches its score of 84.
            // ApplyFullModePayload decides how these values land on the record.
            fullModeTest.ApplyFullModePayload("{\r\n  \"schemaVersion\": 1, \"sessionSeconds\": 90, \"sessionCount\": 2, \"passThreshold\": 80,\r\n  \"session1\": { \"firstEar\": \"left\", \"switchCount\": 4, \"switchesToLeft\": 2, \"switchesToRight\": 2,\r\n                \"switchIntervalMinSeconds\": 15, \"switchIntervalMaxSeconds\": 25,\r\n                \"leftTargetsPlayed\": 12, \"leftTargetsCorrect\": 10, \"rightTargetsPlayed\": 10, \"rightTargetsCorrect\": 7,\r\n                \"score\": 77.27, \"timeUsed\": 90 },\r\n  \"session2\": { \"firstEar\": \"right\", \"switchCount\": 4, \"switchesToLeft\": 2, \"switchesToRight\": 2,\r\n                \"switchIntervalMinSeconds\": 15, \"switchIntervalMaxSeconds\": 25,\r\n                \"leftTargetsPlayed\": 13, \"leftTargetsCorrect\": 11, \"rightTargetsPlayed\": 11, \"rightTargetsCorrect\": 8,\r\n                \"score\": 79.17, \"timeUsed\": 90 },\r\n  \"leftEar\": { \"score\": 84, \"targetsPlayed\": 25, \"targetsCorrect\": 21, \"passed\": true },\r\n  \"rightEar\": { \"score\": 71, \"targetsPlayed\": 21, \"targetsCorrect\": 15, \"passed\": false },\r\n  \"breakDurations\": [12.4], \"totalTimeUsed\": 180, \"sessionTotalScore\": 78.26, \"overallPassed\": false\r\n}");
            tests.Add(fullModeTest);

            return tests.OrderByDescending(t => t.DateTaken).ToList();
        }

        /// <summary>
        /// Each UAV test gets 15 to 24 targets numbered from 1, each carrying the parent's TestUUID
        /// so a target can be linked back to its test.
        /// </summary>
        public static List<UAVTestData> GenerateUAVData(int count = 4)
        {
            var tests = new List<UAVTestData>();
            for (int i = 0; i < count; i++)
            {
                var test = new UAVTestData
                {
                    TestUUID = Guid.NewGuid(),
                    DateTaken = DateTime.Now.AddDays(-_random.Next(1, 25)),
                };

                int targetCount = _random.Next(15, 25);
                for (int j = 0; j < targetCount; j++)
                {
                    // About 70% of targets are correct and time per target is in [2, 10) seconds.
                    // Clicks range 20 pixels beyond the target area on each side (80 to 819
                    // against 100 to 799 horizontally, 80 to 619 against 100 to 599 vertically).
                    var target = new UAVTargetData
                    {
                        TestUUID = test.TestUUID,
                        TargetNumber = j + 1,
                        IsCorrect = _random.NextDouble() > 0.3,
                        TimeUsed = (_random.NextDouble() * 8) + 2,
                        TargetX = _random.Next(100, 800),
                        TargetY = _random.Next(100, 600),
                        UserClickX = _random.Next(80, 820),
                        UserClickY = _random.Next(80, 620),
                    };
                    test.Targets.Add(target);
                }

                tests.Add(test);
            }

            return tests.OrderByDescending(t => t.DateTaken).ToList();
        }

        /// <summary>
        /// Terrain tests have 15 to 24 questions and 300 to 899 seconds of time used.
        /// </summary>
        public static List<TerrainIdentificationTestData> GenerateTIData(int count = 3)
        {
            var tests = new List<TerrainIdentificationTestData>();
            for (int i = 0; i < count; i++)
            {
                var test = new TerrainIdentificationTestData
                {
                    TestUUID = Guid.NewGuid(),
                    DateTaken = DateTime.Now.AddDays(-_random.Next(1, 20)),
                    TotalQuestions = _random.Next(15, 25),
                    TimeUsed = _random.Next(300, 900), // 5-15 minutes
                };

                // Bounds are 50% and 90% of the question count, each truncated; with 20 questions
                // this is Next(10, 18), so 10 to 17. The value is drawn apart from the
                // per-question answers below, so the two need not agree.
                test.CorrectIdentifications = _random.Next((int)(test.TotalQuestions * 0.5), (int)(test.TotalQuestions * 0.9));

                // Generate questions
                for (int j = 0; j < test.TotalQuestions; j++)
                {
                    // The correct terrain type is drawn uniformly from the shared list; answer
                    // time is in [5, 35) seconds.
                    var question = new TerrainIdentificationQuestion
                    {
                        QuestionOrder = j + 1,
                        CorrectTerrainType = TerrainIdentificationQuestion.AvailableTerrainTypes[
                            _random.Next(TerrainIdentificationQuestion.AvailableTerrainTypes.Count)],
                        TimeToAnswer = (_random.NextDouble() * 30) + 5,
                    };

                    // Make 75% of answers correct
                    if (_random.NextDouble() < 0.75)
                    {
                        question.UserAnswer = question.CorrectTerrainType;
                    }
                    else
                    {
                        // This branch draws again from the full list, so it can still hit the
                        // correct type, which makes real accuracy somewhat above 75%.
                        question.UserAnswer = TerrainIdentificationQuestion.AvailableTerrainTypes[
                            _random.Next(TerrainIdentificationQuestion.AvailableTerrainTypes.Count)];
                    }

                    test.Questions.Add(question);
                }

                tests.Add(test);
            }

            return tests.OrderByDescending(t => t.DateTaken).ToList();
        }

        /// <summary>
        /// Several fields cycle by loop index rather than at random, so output shape depends on
        /// count as well as on Random.
        /// </summary>
        public static List<RearCockpitGameData> GenerateRCData(int count = 4)
        {
            var games = new List<RearCockpitGameData>();
            // Training modes cycle by index, so the default four games cover each mode once.
            var modes = new[] { RCTrainingMode.Standard, RCTrainingMode.Throttle, RCTrainingMode.Joystick, RCTrainingMode.Combo };
            // Controller names cycle with period 5, including an empty name, so every fifth game
            // (index 4, 9, ...) has no controller label.
            var controllers = new[] { "Xbox Controller", "PlayStation Controller", "Flight Stick", "Standard Gamepad", "" };
            for (int i = 0; i < count; i++)
            {
                // Even indexes are single-target games, so games alternate starting with
                // single-target at index 0.
                bool isSingleTGT = i % 2 == 0;
                // Score is 600 to 949 of 1000, each accuracy is a fraction in [0.7, 1.0) and
                // reaction time is 800 to 1999 ms; only the game at index 0 is marked as having
                // DLT data.
                var game = new RearCockpitGameData
                {
                    GameUUID = Guid.NewGuid(),
                    DateTaken = DateTime.Now.AddDays(-_random.Next(1, 30)),
                    SessionDuration = _random.Next(600, 1200), // 10-20 minutes
                    TotalScore = _random.Next(600, 950),
                    MaxPossibleScore = 1000,
                    TotalControlCommands = _random.Next(50, 100),
                    AltitudeControlAccuracy = (_random.NextDouble() * 0.3) + 0.7, // 70-100%
                    SpeedControlAccuracy = (_random.NextDouble() * 0.3) + 0.7,
                    HeadingControlAccuracy = (_random.NextDouble() * 0.3) + 0.7,
                    AverageReactionTime = _random.Next(800, 2000), // ms
                    IsSingleTGT = isSingleTGT,
                    TrainingMode = modes[i % modes.Length],
                    IsDLTDataAvailable = i == 0,
                    IsEmergencyDataAvailable = false,
                    ControllerType = controllers[i % controllers.Length],
                };

                // A fixed 80% of commands, truncated by the int cast: 73 commands give 58.
                game.CorrectControlCommands = (int)(game.TotalControlCommands * 0.8);

                // Generate mission objectives
                var objectiveTypes = RearCockpitMissionObjective.AvailableObjectiveTypes;
                int objectiveCount = _random.Next(5, 8);
                for (int j = 0; j < objectiveCount; j++)
                {
                    // Description and ObjectiveType use separate random draws, so the type named
                    // in the text can differ from ObjectiveType; about 80% of objectives are
                    // completed.
                    var objective = new RearCockpitMissionObjective
                    {
                        Description = $"Complete {objectiveTypes[_random.Next(objectiveTypes.Count)]} task",
                        ObjectiveType = objectiveTypes[_random.Next(objectiveTypes.Count)],
                        ObjectiveOrder = j + 1,
                        TimeLimit = _random.Next(60, 180),
                        Points = _random.Next(50, 150),
                        IsCompleted = _random.NextDouble() > 0.2,
                    };

                    if (objective.IsCompleted)
                    {
                        // Completion time is uniform up to 1.2 times the limit, so a completed
                        // objective can exceed its TimeLimit, e.g. a 100-second limit allows up to
                        // 120 seconds; incomplete objectives keep their default TimeToComplete.
                        objective.TimeToComplete = (_random.NextDouble() * objective.TimeLimit) * 1.2;
                    }

                    game.MissionObjectives.Add(objective);
                }

                games.Add(game);
            }

            return games.OrderByDescending(t => t.DateTaken).ToList();
        }
    }
}
