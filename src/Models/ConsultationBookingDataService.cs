using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Windows.Storage;

namespace QuadeLia.Models
{
    /// <summary>
    /// Service for managing ConsultationBookingData persistence in a local JSON file and preparing it for Firebase
    /// </summary>
    public class ConsultationBookingDataService
    {
        /// <summary>
        /// The file lives directly in the chosen folder, so save, load, clear and exists checks all
        /// point at this one path.
        /// </summary>
        private const string DataFileName = "consultation_booking_data.json";
        private readonly string _dataFilePath;

        public ConsultationBookingDataService()
        {
            // Get local app data folder
            try
            {
                // ApplicationData.Current throws when the app runs without package identity, which
                // sends construction to the fallback below.
                var localFolder = ApplicationData.Current.LocalFolder.Path;
                _dataFilePath = Path.Combine(localFolder, DataFileName);
            }
            catch
            {
                // Fallback to Environment.SpecialFolder if ApplicationData is not available
                var localAppData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "QuadeLia");
                // CreateDirectory already tolerates an existing folder, so this check only skips a
                // redundant call.
                if (!Directory.Exists(localAppData))
                {
                    Directory.CreateDirectory(localAppData);
                }
                _dataFilePath = Path.Combine(localAppData, DataFileName);
            }
        }

        /// <summary>
        /// Saves consultation booking data to local JSON file
        /// </summary>
        /// <param name="data">The data to save</param>
        /// <returns>True if successful, false otherwise</returns>
        public async Task<bool> SaveDataAsync(ConsultationBookingData data)
        {
            // Any failure, including a null data argument, is reported as false rather than
            // thrown, so callers must check the result.
            try
            {
                // Update timestamp on every "save" operation
                data.UpdateTimestamp();
                
                // Camel case here must match the options used in LoadDataAsync, or saved
                // properties would not bind on reload.
                var jsonString = JsonSerializer.Serialize(data, new JsonSerializerOptions
                {
                    WriteIndented = true,
                    PropertyNamingPolicy = JsonNamingPolicy.CamelCase
                });

                // This overwrites the whole file; only the latest booking is kept.
                await File.WriteAllTextAsync(_dataFilePath, jsonString);
                
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Loads consultation booking data from local JSON file
        /// </summary>
        /// <returns>The loaded data, or a new instance if the file doesn't exist or can't be read</returns>
        public async Task<ConsultationBookingData?> LoadDataAsync()
        {
            try
            {
                // A missing, blank, null-valued or unreadable file all yield a fresh empty
                // booking, so callers cannot tell "never saved" from "corrupt" by the result.
                if (!File.Exists(_dataFilePath))
                {
                    return new ConsultationBookingData();
                }

                var jsonString = await File.ReadAllTextAsync(_dataFilePath);
                
                if (string.IsNullOrWhiteSpace(jsonString))
                {
                    return new ConsultationBookingData();
                }
                
                var result = JsonSerializer.Deserialize<ConsultationBookingData>(jsonString, new JsonSerializerOptions
                {
                    PropertyNamingPolicy = JsonNamingPolicy.CamelCase
                });
                
                // Deserializing the JSON literal null returns null, which is replaced here too.
                return result ?? new ConsultationBookingData();
            }
            catch (Exception)
            {
                return new ConsultationBookingData(); // Return new instance as fallback
            }
        }

        /// <summary>
        /// Deletes the local data file
        /// </summary>
        /// <returns>True if successful, false otherwise</returns>
        public Task<bool> ClearDataAsync()
        {
            // Deleting a file that is already gone counts as success; only an I/O or permission
            // error returns false.
            try
            {
                if (File.Exists(_dataFilePath))
                {
                    File.Delete(_dataFilePath);
                }
                return Task.FromResult(true);
            }
            catch (Exception)
            {
                return Task.FromResult(false);
            }
        }

        /// <summary>
        /// Checks if local data file exists
        /// </summary>
        /// <returns>True if file exists, false otherwise</returns>
        public Task<bool> DataExistsAsync()
        {
            return Task.FromResult(File.Exists(_dataFilePath));
        }

        /// <summary>
        /// Prepares data for Firebase upload by converting to dictionary format
        /// </summary>
        /// <param name="data">The ConsultationBookingData to convert</param>
        /// <returns>Dictionary ready for Firebase Firestore</returns>
        public Dictionary<string, object?> PrepareForFirebase(ConsultationBookingData data)
        {
            // Field names and nesting here define the document shape in the store; renaming a key
            // changes what readers of that document see.
            var firebaseData = new Dictionary<string, object?>
            {
                ["id"] = data.Id.ToString(),
                ["createdAt"] = data.CreatedAt.ToString("yyyy-MM-ddTHH:mm:ss.fffZ"),
                ["updatedAt"] = data.UpdatedAt.ToString("yyyy-MM-ddTHH:mm:ss.fffZ"),
                ["contactInfo"] = new Dictionary<string, object?>
                {
                    ["name"] = data.Name,
                    ["phoneNumber"] = data.PhoneNumber,
                    ["countryCode"] = data.CountryCode,
                    ["email"] = data.Email,
                    ["timeZone"] = data.TimeZone,
                    ["weeklyAvailability"] = data.WeeklyAvailability,
                    ["timePreferences"] = data.TimePreferences,
                    ["additionalSchedulingNotes"] = data.AdditionalSchedulingNotes
                },
                ["studyInfo"] = new Dictionary<string, object?>
                {
                    ["productsOrServicesCurrentlyUsing"] = data.ProductsOrServicesCurrentlyUsing,
                    ["otherStudyMaterials"] = data.OtherStudyMaterials,
                    ["testPlanningDate"] = data.TestPlanningDate?.ToString("yyyy-MM-dd") ?? "",
                    ["testHistoryDates"] = data.TestHistoryDates.Select(test => new Dictionary<string, object?>
                    {
                        ["attemptNumber"] = test.AttemptNumber,
                        ["testDate"] = test.TestDate.ToString("yyyy-MM-dd"),
                        ["oarScore"] = test.OARScore,
                        ["aqrScore"] = test.AQRScore,
                        ["pfarScore"] = test.PFARScore,
                        ["fofarScore"] = test.FOFARScore
                    }).ToList()
                },
                ["programInfo"] = new Dictionary<string, object?>
                {
                    ["serviceStatus"] = data.ServiceStatus,
                    ["currentBranch"] = data.CurrentBranch,
                    ["careerGoals"] = new Dictionary<string, object?>
                    {
                        ["desiredService"] = data.DesiredService,
                        ["officerProgram"] = data.OfficerProgram,
                        ["desiredJob"] = data.DesiredJob,
                        ["otherJobSpecification"] = data.OtherJobSpecification
                    },
                    ["additionalInformation"] = data.AdditionalInformation
                }
            };

            return firebaseData;
        }
    }
}
