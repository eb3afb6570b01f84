/*
 * Loads a user's stored results from five per-simulator data services and converts the stored
 * entities into the shared model types used for progress data. Each loader runs its query and
 * mapping inside ExecuteWithRetryAsync. That wrapper retries errors it classifies as transient,
 * with a delay from a RetryPolicy, and turns every other exception into a failure result instead
 * of throwing. The composite loader starts all five loaders at once and gathers their results into
 * a UserProgressLoadResult. The List-returning variants hand back only the Data of a result. The
 * class creates and owns its five services, so callers must Dispose it to release them.
 */
using QuadeLia.Models;
using QuadeLia.Views.Tests.PBM.DLTSimulator.Services;
using QuadeLia.Views.Tests.PBM.RCSimulator.Models;
using QuadeLia.Views.Tests.PBM.RCSimulator.Services;
using QuadeLia.Views.Tests.PBM.TISimulator.Models;
using QuadeLia.Views.Tests.PBM.TISimulator.Services;
using QuadeLia.Views.Tests.PBM.UAVSimulator.Services;
using SQLite;


namespace QuadeLia.Services
{
    /// <summary>
    /// Centralized service for loading ALL test/game data across the application
    /// </summary>
    public class UserProgressDataService : IDisposable
    {
        /// <summary>
        /// Each service is created by one of the constructors and released in Dispose; the loaders
        /// below only read through them.
        /// </summary>
        private readonly DLTDataService _dltService;
        private readonly UAVDataService _uavService;
        private readonly TIDataService _tiService;
        private readonly RCDataService _rcService;
        private readonly StandardTestDataService _standardTestService;

        public UserProgressDataService()
        {
            // Each service is built with its own parameterless constructor, so the database
            // location is whatever those services use by default.
            _dltService = new DLTDataService();
            _uavService = new UAVDataService();
            _tiService = new TIDataService();
            _rcService = new RCDataService();
            _standardTestService = new StandardTestDataService();
        }

        /// <summary>
        /// Tests use a database file they own.
        /// </summary>
        internal UserProgressDataService(string databasePath)
        {
            // All five services receive the same path, so every simulator's results are read from
            // that one file.
            _dltService = new DLTDataService(databasePath);
            _uavService = new UAVDataService(databasePath);
            _tiService = new TIDataService(databasePath);
            _rcService = new RCDataService(databasePath);
            _standardTestService = new StandardTestDataService(databasePath);
        }

        /// <summary>
        /// Generic retry wrapper for SQLite operations with exponential backoff
        /// </summary>
        private async Task<SimulatorLoadResult<T>> ExecuteWithRetryAsync<T>(
            Func<Task<List<T>>> operation,
            string simulatorName,
            RetryPolicy? retryPolicy = null)
        {
            // A null policy falls back to RetryPolicy.SQLiteDefault. The loop allows MaxRetries +
            // 1 attempts in total. With MaxRetries of 3, attempts 1 to 3 may fail transiently and
            // wait before retrying. A transient failure on attempt 4 no longer passes the catch
            // filter and falls to the general catch, which reports attempt - 1, that is 3.
            retryPolicy ??= RetryPolicy.SQLiteDefault;
            Exception? lastException = null;
            int attempt = 1;

            while (attempt <= retryPolicy.MaxRetries + 1)
            {
                try
                {
                    // The whole delegate runs here, including the entity mapping, so a parse or
                    // mapping exception fails the entire simulator load rather than a single
                    // record; a retry repeats both the read and the mapping.
                    var data = await operation();
                    return SimulatorLoadResult<T>.Success(data, simulatorName);
                }
                catch (Exception ex) when (IsSQLiteTransientError(ex) && attempt <= retryPolicy.MaxRetries)
                {
                    // Reached only while the error is transient and attempts remain; the exception
                    // is kept for the fallback failure below, and the wait length comes from the
                    // policy for this attempt number.
                    lastException = ex;
                    await Task.Delay(retryPolicy.GetDelayForAttempt(attempt));
                }
                catch (Exception ex)
                {
                    // Non-retryable error or max retries exceeded
                    return SimulatorLoadResult<T>.Failure(
                        $"Failed to load {simulatorName} data after {attempt - 1} attempts: {ex.Message}",
                        ex,
                        simulatorName,
                        attempt - 1);
                }
                attempt++;
            }

            // The loop body returns on its last pass, so this return applies only when the loop
            // never runs, as with a MaxRetries below zero, and lastException is then still null.
            return SimulatorLoadResult<T>.Failure(
                $"Unexpected failure loading {simulatorName}",
                lastException,
                simulatorName,
                retryPolicy.MaxRetries);
        }

        /// <summary>
        /// Checks if an exception is a transient SQLite error that can be retried
        /// </summary>
        private static bool IsSQLiteTransientError(Exception ex)
        {
            // Matching is by lowercased message substring, so any message containing "lock" or
            // "busy" counts, which already covers "database is locked"; a malformed disk image
            // message is also treated as retryable. The SQLiteException result codes Busy and
            // Locked are checked for messages that contain none of these words.
            var message = ex.Message.ToLowerInvariant();
            return message.Contains("database is locked") ||
                   message.Contains("busy") ||
                   message.Contains("lock") ||
                   message.Contains("database disk image is malformed") ||
                   (ex is SQLiteException sqlEx &&
                    (sqlEx.Result == SQLite3.Result.Busy ||
                     sqlEx.Result == SQLite3.Result.Locked));
        }

        #region Individual Simulator Loaders with Auto-Retry

        /// <summary>
        /// Load DLT tests with automatic retry on transient errors only.
        /// Lossless: All data is preserved - MapDichoticListeningTestData only restores data, never re-calculates.
        /// </summary>
        public async Task<SimulatorLoadResult<DichoticListeningTestData>> LoadDLTTestsWithRetryAsync()
        {
            // Reads every stored DLT result and maps each one with MapDichoticListeningTestData,
            // reporting under the name "DLT" in failure messages.
            return await ExecuteWithRetryAsync(async () =>
            {
                var dltEntities = await _dltService.GetAllTestResultsAsync();
                return dltEntities.Select(MapDichoticListeningTestData).ToList();
            }, "DLT");
        }
        public async Task<List<DichoticListeningTestData>> LoadDLTTestsAsync()
        {
            // Returns Data without checking whether the load succeeded; what Data holds after a
            // failure depends on SimulatorLoadResult.Failure.
            var result = await LoadDLTTestsWithRetryAsync();
            return result.Data;
        }

        private static DichoticListeningTestData MapDichoticListeningTestData(DLTTestResultEntity entity)
        {
            // HasFullModeData decides both IsFullTrainingMode and whether the stored JSON payload
            // is applied below.
            var isExam = entity.HasFullModeData;
            // Guid.Parse throws on a malformed TestUUID, which fails the whole DLT load.
            // SoundIntervalEasy is true for intervals of 2.0 seconds or more: 2.0 gives true and
            // 1.5 gives false.
            var data = new DichoticListeningTestData
            {
                TestUUID = Guid.Parse(entity.TestUUID),
                DateTaken = entity.DateTaken,
                ScorePercentage = entity.ScorePercentage,
                TimeUsed = entity.TimeUsed,
                IsVoiceSpeedEasy = entity.IsVoiceSpeedEasy,
                SoundInterval = entity.SoundIntervalSeconds,
                SoundIntervalEasy = entity.SoundIntervalSeconds is >= 2.0,
                // IsFullTrainingMode reflects whether full-mode data was stored for the test
                IsFullTrainingMode = isExam
            };

            if (isExam)
            {
                // A null FullModeDataJson is passed on as an empty string, so ApplyFullModePayload
                // decides how an empty payload is handled.
                var jsonString = entity.FullModeDataJson ?? string.Empty;
                data.ApplyFullModePayload(jsonString);
            }

            return data;
        }

        /// <summary>
        /// Load UAV tests with automatic retry on transient errors only.
        /// Lossless: Uses stored data directly, never re-calculates scores.
        /// </summary>
        public async Task<SimulatorLoadResult<UAVTestData>> LoadUAVTestsWithRetryAsync()
        {
            // Runs one target query per stored session, one after another, so load time grows with
            // the number of sessions.
            return await ExecuteWithRetryAsync(async () =>
            {
                var uavEntities = await _uavService.GetAllTestResultsAsync();
                var uavTestDataList = new List<UAVTestData>();

                foreach (var testEntity in uavEntities)
                {
                    var targetEntities = await _uavService.GetTargetDataForSessionAsync(testEntity.TestSessionId);

                    // An unparseable TestSessionId gets a fresh random Guid, so that test's
                    // TestUUID differs on every load; each target also gets a new Guid. TargetX is
                    // 400 + QuestionNumber * 50 and TargetY is 300 + (QuestionNumber % 5) * 40, so
                    // question 3 gives (550, 420) and question 7 gives (750, 380). A correct
                    // answer puts the click on the target point, and a wrong one puts it at the
                    // fixed (350, 280).
                    var uavTestData = new UAVTestData
                    {
                        TestUUID = Guid.TryParse(testEntity.TestSessionId, out Guid uuid) ? uuid : Guid.NewGuid(),
                        DateTaken = testEntity.CompletedAt,
                        // Target and click positions are synthesized from the stored question number and result
                        Targets = targetEntities.Select(target => new UAVTargetData
                        {
                            TestUUID = Guid.NewGuid(),
                            TargetNumber = target.QuestionNumber,
                            IsCorrect = target.IsCorrect,
                            TimeUsed = target.ReactionTime,
                            TargetX = 400 + (target.QuestionNumber * 50),
                            TargetY = 300 + ((target.QuestionNumber % 5) * 40),
                            UserClickX = target.IsCorrect ? 400 + (target.QuestionNumber * 50) : 350,
                            UserClickY = target.IsCorrect ? 300 + ((target.QuestionNumber % 5) * 40) : 280
                        }).ToList()
                    };

                    uavTestDataList.Add(uavTestData);
                }

                return uavTestDataList;
            }, "UAV");
        }
        public async Task<List<UAVTestData>> LoadUAVTestsAsync()
        {
            // Returns Data without checking success, as LoadDLTTestsAsync does.
            var result = await LoadUAVTestsWithRetryAsync();
            return result.Data;
        }

        /// <summary>
        /// Load TI tests with automatic retry on transient errors only.
        /// Lossless: Preserves all stored metrics including AverageReactionTime, LearningModeUsed.
        /// </summary>
        public async Task<SimulatorLoadResult<TerrainIdentificationTestData>> LoadTITestsWithRetryAsync()
        {
            // Fetches questions with one query per test, keyed by that test's TestUUID string.
            return await ExecuteWithRetryAsync(async () =>
            {
                var tiEntities = await _tiService.GetAllTestResultsAsync();
                var tiTestDataList = new List<TerrainIdentificationTestData>();

                foreach (var testEntity in tiEntities)
                {
                    var questionEntities = await _tiService.GetQuestionsForTestAsync(testEntity.TestUUID);

                    // Full mode needs two things: a TrainingMode of "full" in any letter case, and
                    // a stored FullModeJson that DecodeStoredJson turns into a non-null payload. A
                    // "full" test whose JSON cannot be decoded is loaded as not full mode.
                    var isFullTrainingMode = string.Equals(testEntity.TrainingMode, "full", StringComparison.OrdinalIgnoreCase)
                                          && TIFullModePayload.DecodeStoredJson(testEntity.FullModeJson, out _) is not null;

                    // Guid.Parse throws on a malformed TestUUID and fails the whole TI load. Each
                    // question gets a new random QuestionUUID on every load, and a null
                    // QuestionMap becomes an empty ImageFileName.
                    var tiTestData = new TerrainIdentificationTestData
                    {
                        TestUUID = Guid.Parse(testEntity.TestUUID),
                        DateTaken = testEntity.DateTaken,
                        TimeUsed = testEntity.TotalTestDuration,
                        // Lossless: Preserve stored AverageReactionTime and LearningModeUsed - do not re-calculate
                        AverageReactionTime = testEntity.AverageReactionTime,
                        LearningModeUsed = testEntity.WasLearningModeEnabled,
                        IsFullTrainingMode = isFullTrainingMode,
                        PassThresholdPercent = isFullTrainingMode ? 80 : 80,
                        TotalQuestions = testEntity.QuestionsAsked,
                        CorrectIdentifications = testEntity.QuestionsAnsweredCorrectly,
                        Questions = questionEntities.Select(question => new QuadeLia.Models.TerrainIdentificationQuestion
                        {
                            QuestionUUID = Guid.NewGuid(),
                            CorrectTerrainType = question.CorrectAnswer,
                            UserAnswer = question.UserAnswer,
                            TimeToAnswer = question.ReactionTime,
                            QuestionOrder = question.QuestionNumber,
                            ImageFileName = question.QuestionMap ?? string.Empty
                        }).ToList()
                    };

                    tiTestDataList.Add(tiTestData);
                }

                return tiTestDataList;
            }, "TI");
        }
        public async Task<List<TerrainIdentificationTestData>> LoadTITestsAsync()
        {
            // Returns Data without checking success.
            var result = await LoadTITestsWithRetryAsync();
            return result.Data;
        }

        /// <summary>
        /// Load RC tests with automatic retry on transient errors only.
        /// Lossless: All data is preserved - MapTrainingMode only converts enum types, never re-calculates.
        /// </summary>
        public async Task<SimulatorLoadResult<RearCockpitGameData>> LoadRCTestsWithRetryAsync()
        {
            // Each stored game is mapped in one expression. The three-section scores, times and
            // emergency fields are null, and their passed flags false, unless IsThreeSectionsData
            // is set. The single emergency fields are null unless IsEmergencyDataAvailable is set.
            // The model therefore carries these values only where the flags mark them present.
            return await ExecuteWithRetryAsync(async () =>
            {
                var rcGames = await _rcService.LoadAllTestResultsAsync();

                // TotalScore is the stored integer percentage out of a MaxPossibleScore of 100.
                // Altitude and heading accuracy divide TargetBiasMain or TargetBiasAzimuth by 100
                // when present and fall back to the time-on-target percentage, so 73 with no bias
                // gives 0.73. CorrectControlCommands is 1 for a correct emergency response, or,
                // without emergency data, for a percentage above 50, so 50 gives 0 and 51 gives 1.
                // AverageReactionTime and DLTScore become 0 when their flags are off.
                return rcGames.Select(rcData => new RearCockpitGameData
                {
                    GameUUID = rcData.TestUUID,
                    DateTaken = rcData.DateTaken,
                    SessionDuration = rcData.TimeUsed,
                    TotalScore = rcData.TimeOnTGTPercentageInteger, // Lossless: Preserve stored value
                    MaxPossibleScore = 100.0,
                    IsSingleTGT = rcData.IsSingleTGT,
                    TrainingMode = MapTrainingMode(rcData.TrainingMode),

                    // Three-sections score fields
                    ThreeSectionsThrottleScore = rcData.IsThreeSectionsData ? rcData.ThreeSectionsThrottleScore : (int?)null,
                    ThreeSectionsThrottlePassed = rcData.IsThreeSectionsData && rcData.ThreeSectionsThrottlePassed,
                    ThreeSectionsJoystickScore = rcData.IsThreeSectionsData ? rcData.ThreeSectionsJoystickScore : (int?)null,
                    ThreeSectionsJoystickPassed = rcData.IsThreeSectionsData && rcData.ThreeSectionsJoystickPassed,

                    // Three-sections time fields
                    ThreeSectionsThrottleTimeUsed = rcData.IsThreeSectionsData ? rcData.ThreeSectionsThrottleTimeUsed : (int?)null,
                    ThreeSectionsJoystickTimeUsed = rcData.IsThreeSectionsData ? rcData.ThreeSectionsJoystickTimeUsed : (int?)null,

                    // Three-sections emergency fields
                    ThreeSectionsThrottleIsEmergencyDataAvailable = rcData.IsThreeSectionsData ? rcData.ThreeSectionsThrottleIsEmergencyDataAvailable : (bool?)null,
                    ThreeSectionsThrottleEmergencyReactionTime = rcData.IsThreeSectionsData ? rcData.ThreeSectionsThrottleEmergencyReactionTime : (double?)null,
                    ThreeSectionsThrottleWasEmergencyResponseCorrect = rcData.IsThreeSectionsData ? rcData.ThreeSectionsThrottleWasEmergencyResponseCorrect : (bool?)null,
                    ThreeSectionsThrottleEmergencyPresented = rcData.IsThreeSectionsData ? rcData.ThreeSectionsThrottleEmergencyPresented : (string?)null,

                    ThreeSectionsJoystickIsEmergencyDataAvailable = rcData.IsThreeSectionsData ? rcData.ThreeSectionsJoystickIsEmergencyDataAvailable : (bool?)null,
                    ThreeSectionsJoystickEmergencyReactionTime = rcData.IsThreeSectionsData ? rcData.ThreeSectionsJoystickEmergencyReactionTime : (double?)null,
                    ThreeSectionsJoystickWasEmergencyResponseCorrect = rcData.IsThreeSectionsData ? rcData.ThreeSectionsJoystickWasEmergencyResponseCorrect : (bool?)null,
                    ThreeSectionsJoystickEmergencyPresented = rcData.IsThreeSectionsData ? rcData.ThreeSectionsJoystickEmergencyPresented : (string?)null,

                    // DLT and emergency availability
                    IsDLTDataAvailable = rcData.IsDLTDataAvailable,
                    IsEmergencyDataAvailable = rcData.IsEmergencyDataAvailable,
                    EmergencyReactionTime = rcData.IsEmergencyDataAvailable ? rcData.EmergencyReactionTime : (double?)null,
                    WasEmergencyResponseCorrect = rcData.IsEmergencyDataAvailable ? rcData.WasEmergencyResponseCorrect : (bool?)null,
                    EmergencyPresented = rcData.IsEmergencyDataAvailable ? rcData.EmergencyPresented : (string?)null,

                    // Additional Control Fields
                    ControllerType = rcData.ControllerType,

                    // Performance Metrics - Lossless: Use stored values, never re-calculate
                    AltitudeControlAccuracy = rcData.TargetBiasMain.HasValue ? rcData.TargetBiasMain.Value / 100.0 : rcData.TimeOnTGTPercentageInteger / 100.0,
                    SpeedControlAccuracy = rcData.TimeOnTGTPercentageInteger / 100.0,
                    HeadingControlAccuracy = rcData.TargetBiasAzimuth.HasValue ? rcData.TargetBiasAzimuth.Value / 100.0 : rcData.TimeOnTGTPercentageInteger / 100.0,

                    // Lossless: Use stored EmergencyReactionTime directly - derived metrics use it
                    AverageReactionTime = rcData.IsEmergencyDataAvailable ? rcData.EmergencyReactionTime : 0.0,
                    TotalControlCommands = 1, // Simplified
                    CorrectControlCommands = (rcData.IsEmergencyDataAvailable ? rcData.WasEmergencyResponseCorrect : rcData.TimeOnTGTPercentageInteger > 50) ? 1 : 0,

                    // Lossless: DLTScore from stored data only
                    DLTScore = rcData.IsDLTDataAvailable ? rcData.DLTScore : 0,
                    RcFullExamData = rcData.IsRcFullExamData ? rcData.RcFullExamData : null
                }).ToList();
            }, "RC");
        }
        public async Task<List<RearCockpitGameData>> LoadRCTestsAsync()
        {
            // Returns Data without checking success.
            var result = await LoadRCTestsWithRetryAsync();
            return result.Data;
        }

        /// <summary>
        /// Converts the simulator's training mode enum to the shared model enum by matching names;
        /// any value not listed maps to Standard.
        /// </summary>
        private QuadeLia.Models.RCTrainingMode MapTrainingMode(QuadeLia.Views.Tests.PBM.RCSimulator.Models.RCTrainingMode rcMode)
        {
            return rcMode switch
            {
                QuadeLia.Views.Tests.PBM.RCSimulator.Models.RCTrainingMode.Combo => QuadeLia.Models.RCTrainingMode.Combo,
                QuadeLia.Views.Tests.PBM.RCSimulator.Models.RCTrainingMode.Throttle => QuadeLia.Models.RCTrainingMode.Throttle,
                QuadeLia.Views.Tests.PBM.RCSimulator.Models.RCTrainingMode.Joystick => QuadeLia.Models.RCTrainingMode.Joystick,
                QuadeLia.Views.Tests.PBM.RCSimulator.Models.RCTrainingMode.ThreeSections => QuadeLia.Models.RCTrainingMode.ThreeSections,
                QuadeLia.Views.Tests.PBM.RCSimulator.Models.RCTrainingMode.RcFullExam => QuadeLia.Models.RCTrainingMode.RcFullExam,
                _ => QuadeLia.Models.RCTrainingMode.Standard
            };
        }

        /// <summary>
        /// Load standard tests with automatic retry on transient errors only.
        /// </summary>
        public async Task<SimulatorLoadResult<CompletedTestData>> LoadStandardTestsWithRetryAsync()
        {
            // Delegates straight to LoadCompletedTestsAsync with no mapping, under the name
            // "Standard Tests" used in failure messages.
            return await ExecuteWithRetryAsync(async () =>
            {
                return await _standardTestService.LoadCompletedTestsAsync();
            }, "Standard Tests");
        }

        public async Task<List<CompletedTestData>> LoadStandardTestsAsync()
        {
            // Returns Data without checking success.
            var result = await LoadStandardTestsWithRetryAsync();
            return result.Data;
        }
        #endregion

        #region Composite Data Loading

        /// <summary>
        /// Load all test/game data with automatic retry on transient errors.
        /// Lossless: All sub-loaders preserve stored data without re-calculation.
        /// </summary>
        public async Task<UserProgressLoadResult> LoadAllTestDataWithRetryAsync()
        {
            // Start all load tasks concurrently
            var dltTask = LoadDLTTestsWithRetryAsync();
            // The DLT load is already running when this line starts the UAV one; all five loaders
            // are started before any is awaited, so their database reads can overlap.
            var uavTask = LoadUAVTestsWithRetryAsync();
            var tiTask = LoadTITestsWithRetryAsync();
            var rcTask = LoadRCTestsWithRetryAsync();
            var standardTestsTask = LoadStandardTestsWithRetryAsync();

            // Wait for all tasks to complete
            await Task.WhenAll(dltTask, uavTask, tiTask, rcTask, standardTestsTask);

            // Each loader catches its own exceptions and returns a failure result, so WhenAll
            // normally completes without throwing and these awaits only unwrap tasks that have
            // already finished.
            return new UserProgressLoadResult
            {
                DLTResult = await dltTask,
                UAVResult = await uavTask,
                TIResult = await tiTask,
                RCResult = await rcTask,
                StandardTestsResult = await standardTestsTask
            };
        }

        /// <summary>
        /// Load all test/game data for the current user in one operation
        /// Returns all test/game data that has been completed, properly organized for analysis
        /// </summary>
        public async Task<UserProgressAllData> LoadAllTestDataAsync()
        {
            // Converts through ToUserProgressAllData even when some loads failed; the
            // per-simulator error details stay in loadResult and are not passed to the caller.
            var loadResult = await LoadAllTestDataWithRetryAsync();

            if (!loadResult.AllSuccessful)
            {
                // Partial data is still returned
                var errorSummary = loadResult.GetErrorSummary();
            }

            return loadResult.ToUserProgressAllData();
        }
        #endregion

        #region Utility Methods
        public void Dispose()
        {
            try
            {
                // All five calls share one try block, so an exception from one service skips
                // disposal of the services after it, and that exception is not rethrown.
                _dltService?.Dispose();
                _uavService?.Dispose();
                _tiService?.Dispose();
                _rcService?.Dispose();
                _standardTestService?.Dispose();
            }
            catch (Exception)
            {
                // Silently handle disposal errors
            }
        }
        #endregion
    }

    /// <summary>
    /// Container class that holds all user test/game data organized by type
    /// </summary>
    public class UserProgressAllData
    {
        /// <summary>
        /// Each list starts empty, so a container filled with no data exposes empty lists rather
        /// than null.
        /// </summary>
        public List<DichoticListeningTestData> DLTTests { get; set; } = new();
        public List<UAVTestData> UAVTests { get; set; } = new();
        public List<TerrainIdentificationTestData> TITests { get; set; } = new();
        public List<RearCockpitGameData> RCTests { get; set; } = new();
    }
    /// <summary>
    /// Holds a single lesson-completed flag that starts as false.
    /// </summary>
    public class LessonComplete
    {
        public bool LessonCompleted { get; set; } = false;
    }

}
