/*
 * Builds the plain-text and HTML bodies of the feedback and coaching-request emails, and supplies
 * the ID, date and time helpers that those bodies and their callers share. Each plain-text body
 * builder works inside a try block and, when formatting throws, returns a one-line fallback made
 * from its ID and item name. The admin consultation body first splits three newline-separated
 * "Key: value" fields through the Parse* helpers and then fills its template. Every admin body
 * stamps the current UTC date through FormatDateMacOS. The remaining members report configuration
 * status, run a full consultation submission with the static Firestore trigger settings swapped in
 * and then restored, and hold static test-scenario settings.
 */
using System;
using System.Text.Json;
using System.Net.Http;
using System.Threading.Tasks;
using System.Linq;
using System.Collections.Generic;
using QuadeLia.Models;

namespace QuadeLia.Services
{
    // Email service: message body templates, ID generation, date/time formatting and diagnostics
    public partial class EmailService
    {
        /// <summary>
        /// Generate admin test feedback message body
        /// Uses CompletedTestData for comprehensive formatting
        /// </summary>
        private string GenerateAdminTestFeedbackBody(string feedbackId, CompletedTestData testData,
            string userEmail, string description, bool isEmailValid)
        {
            // Any exception below is caught and turned into the one-line fallback, including a
            // NullReferenceException from a null testData. With testData null,
            // GetTestTypeFromCompletedTestData catches its own failure and returns "Unknown Test".
            // Reading QuestionsAnswered then throws, and the catch returns a body ending in "Test:
            // Unknown".
            try
            {
                // Get proper test type
                string testType = GetTestTypeFromCompletedTestData(testData);

                // Prepare description with fallback
                string descriptionText = string.IsNullOrEmpty(description?.Trim()) ? "No description provided" : description.Trim();

                // Calculate test statistics for email
                int percentageCorrect = testData.QuestionsAnswered > 0
                    ? (int)((double)testData.QuestionsCorrect / testData.QuestionsAnswered * 100)
                    : 0;

                // Format time data
                var formattedTimeUsed = FormatTimeReadable(testData.TimeUsed);
                // Both values are treated as seconds, and FormatTimeReadable rounds them to whole
                // seconds, so an average of 12.4 shows as "12s".
                var formattedAvgTime = FormatTimeReadable(testData.AverageTimeToAnswerQuestions);

                // The verbatim interpolated string keeps the source line breaks as the email's
                // line breaks. Percentage Correct is truncated, not rounded: 7 correct of 9
                // answered gives 77.77…, which the int cast turns into 77, and zero answered
                // yields 0 instead of a division by zero.
                return $@"NEW TEST FEEDBACK - ACTION REQUIRED

A new feedback/suggestion has been submitted for a test. Please review the details below.

Feedback ID: {feedbackId}

TEST INFORMATION:
Test Type: {testType}
Test UUID: {testData.TestUUID}

TEST PERFORMANCE:
Questions Answered: {testData.QuestionsAnswered}
Questions Correct: {testData.QuestionsCorrect}
Percentage Correct: {percentageCorrect}%
Time Used: {formattedTimeUsed}
Average Time Per Question: {formattedAvgTime}

USER INFORMATION:
Email: {(string.IsNullOrEmpty(userEmail?.Trim()) ? "Not provided" : userEmail.Trim())}
Valid Email: {(isEmailValid ? "Yes" : "No")}

USER FEEDBACK:
{descriptionText}

SUBMITTED:
{FormatDateMacOS()}

";
            }
            catch (Exception)
            {
                // LEVEL 2: Fallback simple
                return "Error generating test feedback report. Feedback ID: " + feedbackId + ", Test: " + (testData?.TestTitle ?? "Unknown");
            }
        }

        /// <summary>
        /// Generate user test confirmation message body (for user@example.com)
        /// </summary>
        private string GenerateUserTestConfirmationBody(string feedbackId, string testType)
        {
            // A null feedbackId or testType renders as empty text rather than throwing, both in
            // the template and in the fallback sentence.
            try
            {
                return $@"Hello,

Thank you for submitting feedback regarding our ASTB Prep test materials. We appreciate your input as it helps us improve our content and better serve our users.

Feedback ID: {feedbackId}
Test Type: {testType}

Your feedback has been recorded and will be reviewed by our team. If needed, we may reach out to you for additional information.

Thank you for helping us make ASTB Prep better!

Best regards,
The ASTB Prep Team";
            }
            catch (Exception)
            {
                return "Thank you for your test feedback (ID: " + feedbackId + "). Your submission has been received and will be reviewed.";
            }
        }

        /// <summary>
        /// Generate admin question feedback message body
        /// </summary>
        private string GenerateAdminQuestionFeedbackBody(string feedbackId, string testType,
            string questionText, string answers, string correctAnswer, string explanation,
            string userEmail, string userName, string description, bool isEmailValid)
        {
            // Question text, options, correct answer and explanation are inserted exactly as
            // given, with no fallback text, so a null leaves the label followed by nothing.
            try
            {
                // Prepare description with fallback
                string descriptionText = string.IsNullOrEmpty(description?.Trim()) ? "No description provided" : description.Trim();

                // Prepare user info section if provided
                string userInfoSection = "";
                // The user block is emitted only when at least one of name or email has
                // non-whitespace content. Otherwise it stays empty and the template shows only
                // blank lines between Explanation and USER FEEDBACK.
                if (!string.IsNullOrWhiteSpace(userEmail) || !string.IsNullOrWhiteSpace(userName)) {
                    // Valid Email prints the caller's isEmailValid flag as given; the address
                    // itself is not checked here.
                    userInfoSection = $@"USER INFORMATION:
Name: {(string.IsNullOrWhiteSpace(userName) ? "Not provided" : userName.Trim())}
Email: {(string.IsNullOrWhiteSpace(userEmail) ? "Not provided" : userEmail.Trim())}
Valid Email: {(isEmailValid ? "Yes" : "No")}
";
                }

                // The user block already ends in a newline, so placing it directly before USER
                // FEEDBACK leaves one blank line between the two sections.
                return $@"NEW TEST QUESTION FEEDBACK - ACTION REQUIRED

A new feedback/suggestion has been submitted for a test question. Please review the details below.

Feedback ID: {feedbackId}

TEST INFORMATION:
Test Type: {testType}

QUESTION DETAILS:
Question: {questionText}

Answer Options: {answers}

Correct Answer: {correctAnswer}

Explanation: {explanation}

{userInfoSection}
USER FEEDBACK:
{descriptionText}

SUBMITTED:
{FormatDateMacOS()}

";
            }
            catch (Exception)
            {
                // LEVEL 2: Fallback simple
                return "Error generating question feedback report. Feedback ID: " + feedbackId + ", Test: " + testType;
            }
        }

        /// <summary>
        /// Generate user question confirmation message body (for user@example.com)
        /// </summary>
        private string GenerateUserQuestionConfirmationBody(string feedbackId, string testType, string userName)
        {
            try
            {
                // Null or whitespace-only names fall back to "there", so the salutation reads
                // "Hello there,".
                string nameGreeting = string.IsNullOrEmpty(userName?.Trim()) ? "there" : userName.Trim();

                return $@"Hello {nameGreeting},

Thank you for submitting feedback regarding our ASTB Prep test question. We appreciate your input as it helps us improve our content and better serve our users.

Feedback ID: {feedbackId}
Test Type: {testType}

Your feedback has been recorded and will be reviewed by our team. If needed, we may reach out to you for additional information.

Thank you for helping us make ASTB Prep better!

Best regards,
The ASTB Prep Team";
            }
            catch (Exception)
            {
                // The fallback still names the test type and the feedback ID, so the user can
                // quote them if the full template fails.
                return $"Thank you for your question feedback regarding {testType} (ID: {feedbackId}). Your submission has been received and will be reviewed.";
            }
        }

        // Helper methods for clean test type and time formatting

        /// <summary>
        /// Gets test type from CompletedTestData
        /// Identifies test type using boolean flags and explicit priority ordering
        /// </summary>
        private string GetTestTypeFromCompletedTestData(Models.CompletedTestData testData)
        {
            // Flags are tested in a fixed priority order and the first true one wins, so data with
            // both IsFullASTB and IsMathTest set reports "Full ASTB". Only when none of the six
            // flags is set does the subject lookup run. A null testData throws on the first flag
            // read, and the catch returns "Unknown Test".
            try
            {
                // Use explicit priority ordering for test type determination
                if (testData.IsFullASTB)
                    return "Full ASTB";
                
                if (testData.IsFullOAR)
                    return "Full OAR";
                
                if (testData.IsMathTest)
                    return "Math Test";
                
                if (testData.IsReadingTest)
                    return "Reading Test";
                
                if (testData.IsMechanicalComp)
                    return "Mechanical Comprehension Test";
                
                if (testData.IsAviationNautical)
                    return "Aviation and Nautical Information Test";
                
                // Fallback: Try to get from NavigationTitles by subject
                return Models.TestConfiguration.NavigationTitles.GetTitle(testData.Subject);
            }
            catch (Exception)
            {
                // LEVEL 2: Fallback on error
                return testData?.TestTitle ?? "Unknown Test";
            }
        }

        /// <summary>
        /// Formats time as "Xm Ys" for readability
        /// </summary>
        /// <param name="totalSeconds">Time in seconds as double</param>
        /// <returns>Formatted time string (e.g., "1m 5s")</returns>
        private string FormatTimeReadable(double totalSeconds)
        {
            // The value is rounded to whole seconds before it is split, using Math.Round's default
            // midpoint-to-even rule. For example, 125.6 becomes 126, which gives "2m 6s", and 59.5
            // rounds to 60 and shows "1m 0s".
            try
            {
                // Convert to int for mathematical calculations
                int seconds = (int)Math.Round(totalSeconds);
                
                // Calculate minutes and remaining seconds
                int minutes = seconds / 60;
                // Hours are not split out, so 3725 seconds prints as "62m 5s". Once a minute count
                // is present, the seconds part is shown even when it is zero.
                int remainingSeconds = seconds % 60;
                
                // Format as "Xm Ys"
                if (minutes > 0)
                {
                    return $"{minutes}m {remainingSeconds}s";
                }
                else
                {
                    // Under a minute only the seconds appear: 42.3 gives "42s" and 0 gives "0s".
                    return $"{remainingSeconds}s";
                }
            }
            catch (Exception)
            {
                // Fallback to simple seconds format
                return $"{(int)(totalSeconds)}s";
            }
        }

        /// <summary>
        /// Generate admin syllabus feedback message body
        /// Simplified version without specific content details
        /// </summary>
        private string GenerateAdminSyllabusFeedbackBody(string feedbackId, string subject,
            string userEmail, string userName, string description, bool isEmailValid)
        {
            // Subject is inserted as given. Name and email are trimmed and replaced by "Not
            // provided" when blank, and the caller's isEmailValid is printed as Yes or No.
            try
            {
                // Prepare description with fallback
                string descriptionText = string.IsNullOrEmpty(description?.Trim()) ? "No description provided" : description.Trim();

                // The syllabus and lesson layouts use a DESCRIPTION heading where the test and
                // question layouts use USER FEEDBACK, and they carry no question or performance
                // details.
                return $@"NEW SYLLABUS FEEDBACK - ACTION REQUIRED

A new feedback/suggestion has been submitted. Please review the details below.

Feedback ID: {feedbackId}

FEEDBACK INFORMATION:
Syllabus: {subject}

USER INFORMATION:
Name: {(string.IsNullOrEmpty(userName?.Trim()) ? "Not provided" : userName.Trim())}
Email: {(string.IsNullOrEmpty(userEmail?.Trim()) ? "Not provided" : userEmail.Trim())}
Valid Email: {(isEmailValid ? "Yes" : "No")}

DESCRIPTION:
{descriptionText}

SUBMITTED:
{FormatDateMacOS()}

";
            }
            catch (Exception)
            {
                // LEVEL 2: Fallback simple
                return "Error generating syllabus feedback report. Feedback ID: " + feedbackId + ", Subject: " + subject;
            }
        }

        /// <summary>
        /// Generate admin lesson feedback message body
        /// Simplified version without specific lesson content details
        /// </summary>
        private string GenerateAdminLessonFeedbackBody(string feedbackId, string lessonName,
            string userEmail, string userName, string description, bool isEmailValid)
        {
            // This has the same layout and blank-field handling as the syllabus body, with Lesson
            // in place of Syllabus. lessonName is repeated in the fallback so the item can still
            // be identified.
            try
            {
                // Prepare description with fallback
                string descriptionText = string.IsNullOrEmpty(description?.Trim()) ? "No description provided" : description.Trim();

                return $@"NEW LESSON FEEDBACK - ACTION REQUIRED

A new feedback/suggestion has been submitted. Please review the details below.

Feedback ID: {feedbackId}

FEEDBACK INFORMATION:
Lesson: {lessonName}

USER INFORMATION:
Name: {(string.IsNullOrEmpty(userName?.Trim()) ? "Not provided" : userName.Trim())}
Email: {(string.IsNullOrEmpty(userEmail?.Trim()) ? "Not provided" : userEmail.Trim())}
Valid Email: {(isEmailValid ? "Yes" : "No")}

DESCRIPTION:
{descriptionText}

SUBMITTED:
{FormatDateMacOS()}

";
            }
            catch (Exception)
            {
                // LEVEL 2: Fallback simple
                return "Error generating lesson feedback report. Feedback ID: " + feedbackId + ", Lesson: " + lessonName;
            }
        }

        /// <summary>
        /// Generate admin review question feedback message body
        /// Shows question details and user information
        /// </summary>
        private string GenerateAdminReviewQuestionFeedbackBody(string feedbackId, string lessonName,
            string questionText, string answers, string correctAnswer, string explanation,
            string userEmail, string userName, string description, bool isEmailValid)
        {
            // Question details are printed as in GenerateAdminQuestionFeedbackBody, but the user
            // section here is always present, showing "Not provided" for a blank name or email
            // instead of being dropped.
            try
            {
                // Prepare description with fallback
                string descriptionText = string.IsNullOrEmpty(description?.Trim()) ? "No description provided" : description.Trim();

                // The item is identified by lessonName under a LESSON INFORMATION heading instead
                // of a test type.
                return $@"NEW REVIEW QUESTION FEEDBACK - ACTION REQUIRED

A new feedback/suggestion has been submitted for a review question. Please review the details below.

Feedback ID: {feedbackId}

LESSON INFORMATION:
Lesson: {lessonName}

QUESTION DETAILS:
Question: {questionText}

Answer Options: {answers}

Correct Answer: {correctAnswer}

Explanation: {explanation}

USER INFORMATION:
Name: {(string.IsNullOrEmpty(userName?.Trim()) ? "Not provided" : userName.Trim())}
Email: {(string.IsNullOrEmpty(userEmail?.Trim()) ? "Not provided" : userEmail.Trim())}
Valid Email: {(isEmailValid ? "Yes" : "No")}

USER FEEDBACK:
{descriptionText}

SUBMITTED:
{FormatDateMacOS()}

";
            }
            catch (Exception)
            {
                // LEVEL 2: Fallback simple
                return "Error generating review question feedback report. Feedback ID: " + feedbackId + ", Lesson: " + lessonName;
            }
        }

        /// <summary>
        /// Generate user feedback confirmation message body (for user@example.com)
        /// Universal method for syllabus/lesson/review question confirmations
        /// </summary>
        private string GenerateUserFeedbackConfirmationBody(string feedbackId, string itemType, string itemName, string userName)
        {
            // itemType becomes the label of the item line, so passing "Lesson" and "Algebra
            // Basics" prints "Lesson: Algebra Basics".
            try
            {
                // A blank or null name produces "Hello there," as in the question confirmation.
                string nameGreeting = string.IsNullOrEmpty(userName?.Trim()) ? "there" : userName.Trim();

                return $@"Hello {nameGreeting},

Thank you for submitting feedback regarding our ASTB Prep materials. We appreciate your input as it helps us improve our content and better serve our users.

Feedback ID: {feedbackId}
{itemType}: {itemName}

Your feedback has been recorded and will be reviewed by our team. If needed, we may reach out to you for additional information.

Thank you for helping us make ASTB Prep better!

Best regards,
The ASTB Prep Team";
            }
            catch (Exception)
            {
                // The fallback puts itemType into the sentence in lowercase, so "Syllabus" reads
                // "your syllabus feedback".
                return $"Thank you for your {itemType.ToLowerInvariant()} feedback regarding {itemName} (ID: {feedbackId}). Your submission has been received and will be reviewed.";
            }
        }

        /// <summary>
        /// Generate client consultation confirmation message body (for user@example.com)
        /// Professional confirmation email after consultation request submission with pricing information
        /// </summary>
        private string GenerateClientConsultationConfirmationBody(string confirmationId, string clientName,
            decimal agreedPrice, bool isOnSale = false, decimal? originalPrice = null)
        {
            // The price line takes one of two shapes. With isOnSale true, agreedPrice 150 and
            // originalPrice 200, it reads "Session Price: $150 (Regular price: $200)" followed by
            // a "Limited Time Offer!" line. With originalPrice null, the sale flag alone changes
            // nothing. Decimals print with their stored scale under the current culture, so
            // 149.50m shows as 149.50.
            try
            {
                // Build pricing info in dollars
                var pricingInfo = isOnSale && originalPrice.HasValue
                    ? $"Session Price: ${agreedPrice} (Regular price: ${originalPrice.Value})\nLimited Time Offer!"
                    : $"Session Price: ${agreedPrice}";

                // clientName is inserted without trimming or fallback text. The catch below drops
                // the price and keeps only the confirmation number.
                return $@"Hello {clientName},

Thank you for requesting an ASTB Coaching session! We've received your consultation request and are excited to help you prepare for the ASTB exam and your naval aviation journey.

Confirmation #: {confirmationId}
{pricingInfo}

What happens next:
Our coaching team will review your information and reach out within 48 hours to:
- Confirm your session details
- Schedule your 60-minute coaching call
- Send you a calendar invitation
- If you dont hear from us within 24 hours, please check your spam folder or contact us at contact@prep-coaching.example

While you wait, we recommend:
- Prepare any specific questions you have about the ASTB
- Gather your current study materials for review
- Make notes about areas where you need the most help

If you need to update any information or have questions before your session, please reply to this email or contact us at contact@prep-coaching.example.

We look forward to helping you achieve your naval aviation goals!

Best regards,
The ASTB Prep Coaching Team";
            }
            catch (Exception)
            {
                // LEVEL 2: Fallback simple (without pricing info)
                return $"Thank you for your ASTB Coaching consultation request (#{confirmationId}). We will contact you within 48 hours to schedule your session.";
            }
        }

        /// <summary>
        /// Generate consultation notification message body (Admin template)
        /// Complete contact information with pricing details for manual processing
        /// </summary>
        internal string GenerateConsultantNotificationBody(string confirmationId, string clientName,
            string clientEmail, string clientPhone, string timeZone, string availabilityInfo, string studyInfo,
            string programInfo, decimal agreedPrice, bool isOnSale = false, decimal? originalPrice = null)
        {
            // Pricing is built the same way as in the client confirmation, so both emails show
            // matching price lines for the same inputs. The three free-text fields are then split
            // by the Parse* helpers. Each helper returns placeholder text for keys it does not
            // find, so every label in the template gets a value.
            try
            {
                // Build pricing info in dollars
                var pricingInfo = isOnSale && originalPrice.HasValue
                    ? $"Session Price: ${agreedPrice} (Regular price: ${originalPrice.Value})\nLimited Time Offer!"
                    : $"Session Price: ${agreedPrice}";
                // Parse AvailabilityInfo into separate components
                var (weeklyAvailability, dailyTimePreferences, schedulingNotes) = ParseAvailabilityInfo(availabilityInfo);
                
                // Parse StudyInfo into separate components  
                var (currentProducts, materialsUsed, testDate, previousAttempts, bestScore) = ParseStudyInfo(studyInfo);
                
                // Parse ProgramInfo into separate components
                var (serviceStatus, currentBranch, desiredBranch, entranceProgram, desiredJob, additionalNotes) = ParseProgramInfo(programInfo);

                // Name, email, phone and time zone are inserted without fallback text, so a null
                // renders as an empty value after its label.
                return $@"NEW COACHING REQUEST - ACTION REQUIRED

A new coaching session request has been submitted. Please review the details below and contact the client within 48 hours to schedule their session.

Confirmation #: {confirmationId}

PRICING INFORMATION:
{pricingInfo}

CLIENT INFORMATION:
Name: {clientName}
Email: {clientEmail}
Phone: {clientPhone}
Time Zone: {timeZone}
Availability: {weeklyAvailability}
Time Preferences: {dailyTimePreferences}
Scheduling Notes: {schedulingNotes}

STUDY INFORMATION:
Current Study Products: {currentProducts}
Current Materials: {materialsUsed}
Test Date: {testDate}
Previous Attempts: {previousAttempts}
Best Score: {bestScore}

PROGRAM INFORMATION:
Service Status: {serviceStatus}
Current Branch: {currentBranch}
Desired Branch: {desiredBranch}
Entrance Program: {entranceProgram}
Desired Job: {desiredJob}
Additional Notes: {additionalNotes}

SUBMITTED:
{FormatDateMacOS()}

";
            }
            catch (Exception)
            {
                // The fallback keeps only the client name and confirmation number and drops
                // pricing and all parsed details.
                return $"New coaching consultation request from {clientName} (#{confirmationId}). Please review and contact within 48 hours.";
            }
        }

        /// <summary>
        /// Parse AvailabilityInfo field into formatted components with null checking
        /// Returns: (WeeklyAvailability, DailyTimePreferences, SchedulingNotes)
        /// </summary>
        private (string WeeklyAvailability, string DailyTimePreferences, string SchedulingNotes) ParseAvailabilityInfo(string availabilityInfo)
        {
            // Input is expected as lines of the form "Key: value" separated by '\n'. "\r\n" input
            // also works because the leftover '\r' is trimmed off each value. Keys match
            // case-insensitively and only at the very start of a line, and a repeated key
            // overwrites the earlier value.
            try
            {
                // Handle null or empty input
                if (string.IsNullOrEmpty(availabilityInfo?.Trim()))
                {
                    // A missing field and a field lacking individual keys produce the same
                    // placeholder values.
                    return ("Not specified", "Not specified", "None provided");
                }

                // Default values
                string weekly = "Not specified";
                string times = "Not specified";
                string notes = "None provided";

                // Parse the availability info string
                var parts = availabilityInfo.Split('\n');
                // Lines with any other prefix are ignored, and so are lines that have spaces
                // before a key.
                foreach (var part in parts)
                {
                    // Substring(7) skips exactly the seven characters of "Weekly:", so "Weekly:
                    // Mon, Wed" yields "Mon, Wed". A Weekly line with nothing after the colon
                    // yields an empty string, not the default.
                    if (part.StartsWith("Weekly:", StringComparison.OrdinalIgnoreCase))
                    {
                        weekly = part.Substring(7).Trim();
                    }
                    else if (part.StartsWith("Times:", StringComparison.OrdinalIgnoreCase))
                    {
                        // "Times:" is six characters, so Substring(6) starts right after the
                        // colon, and the value is then trimmed.
                        times = part.Substring(6).Trim();
                    }
                    else if (part.StartsWith("Notes:", StringComparison.OrdinalIgnoreCase))
                    {
                        // Only Notes re-applies its default after trimming, so a bare "Notes:"
                        // line still reads "None provided".
                        notes = part.Substring(6).Trim();
                        if (string.IsNullOrEmpty(notes)) notes = "None provided";
                    }
                }

                // Tuple element order must match the deconstruction in
                // GenerateConsultantNotificationBody: weekly, then times, then notes.
                return (weekly, times, notes);
            }
            catch (Exception)
            {
                // Fallback: return safe defaults
                return ("Not specified", "Not specified", "None provided");
            }
        }

        /// <summary>
        /// Parse StudyInfo field into formatted components with null checking
        /// Returns: (CurrentProducts, MaterialsUsed, TestDate, PreviousAttempts, BestScore)
        /// </summary>
        private (string CurrentProducts, string MaterialsUsed, string TestDate, string PreviousAttempts, string BestScore) ParseStudyInfo(string studyInfo)
        {
            // This uses the same line format and matching rules as ParseAvailabilityInfo, with the
            // keys Products, Materials, Test Date and Attempts.
            try
            {
                // Handle null or empty input
                if (string.IsNullOrEmpty(studyInfo?.Trim()))
                {
                    // Attempts defaults to the text "0" rather than a placeholder phrase.
                    return ("Not provided", "Not provided", "Not set", "0", "Not available");
                }

                // Default values
                string products = "Not provided";
                string materials = "Not provided";
                string testDate = "Not set";
                string attempts = "0";
                string bestScore = "Not available";

                // Parse the study info string
                var parts = studyInfo.Split('\n');
                foreach (var part in parts)
                {
                    // "Products:" is nine characters, so Substring(9) removes exactly the key and
                    // colon.
                    if (part.StartsWith("Products:", StringComparison.OrdinalIgnoreCase))
                    {
                        products = part.Substring(9).Trim();
                    }
                    else if (part.StartsWith("Materials:", StringComparison.OrdinalIgnoreCase))
                    {
                        // "Materials:" is ten characters.
                        materials = part.Substring(10).Trim();
                    }
                    else if (part.StartsWith("Test Date:", StringComparison.OrdinalIgnoreCase))
                    {
                        // "Test Date:" is ten characters including its inner space. The date is
                        // kept as text, with no parsing or validation.
                        testDate = part.Substring(10).Trim();
                    }
                    else if (part.StartsWith("Attempts:", StringComparison.OrdinalIgnoreCase))
                    {
                        // "Attempts:" is nine characters. The value passes through as text, so
                        // "Attempts: two" stays "two".
                        attempts = part.Substring(9).Trim();
                    }
                }

                return (products, materials, testDate, attempts, bestScore);
            }
            catch (Exception)
            {
                // Fallback: return safe defaults
                return ("Not provided", "Not provided", "Not set", "0", "Not available");
            }
        }

        /// <summary>
        /// Parse ProgramInfo field into formatted components with null checking
        /// Returns: (ServiceStatus, CurrentBranch, DesiredBranch, EntranceProgram, DesiredJob, AdditionalNotes)
        /// </summary>
        private (string ServiceStatus, string CurrentBranch, string DesiredBranch, string EntranceProgram, string DesiredJob, string AdditionalNotes) ParseProgramInfo(string programInfo)
        {
            // This uses the same line format as the other parsers, with the keys Service, Current
            // Branch, Desired Branch, Program, Job and Notes. No key is a prefix of another, so
            // the order of the checks never changes which branch a line matches.
            try
            {
                // Handle null or empty input
                if (string.IsNullOrEmpty(programInfo?.Trim()))
                {
                    // The six placeholders line up with the tuple order: service, current branch,
                    // desired branch, program, job, notes.
                    return ("Not provided", "Not provided", "Not provided", "Not provided", "Not provided", "None provided");
                }

                // Default values
                string serviceStatus = "Not provided";
                string currentBranch = "Not provided";
                string desiredBranch = "Not provided";
                string entranceProgram = "Not provided";
                string desiredJob = "Not provided";
                string additionalNotes = "None provided";

                // Parse the program info string
                var parts = programInfo.Split('\n');
                foreach (var part in parts)
                {
                    if (part.StartsWith("Service:", StringComparison.OrdinalIgnoreCase))
                    {
                        // "Service:" is eight characters.
                        serviceStatus = part.Substring(8).Trim();
                    }
                    else if (part.StartsWith("Current Branch:", StringComparison.OrdinalIgnoreCase))
                    {
                        // "Current Branch:" is fifteen characters including the space, and so is
                        // "Desired Branch:" below.
                        currentBranch = part.Substring(15).Trim();
                    }
                    else if (part.StartsWith("Desired Branch:", StringComparison.OrdinalIgnoreCase))
                    {
                        desiredBranch = part.Substring(15).Trim();
                    }
                    else if (part.StartsWith("Program:", StringComparison.OrdinalIgnoreCase))
                    {
                        // "Program:" is eight characters, so "Program: ROTC" yields "ROTC".
                        entranceProgram = part.Substring(8).Trim();
                    }
                    else if (part.StartsWith("Job:", StringComparison.OrdinalIgnoreCase))
                    {
                        // "Job:" is four characters.
                        desiredJob = part.Substring(4).Trim();
                    }
                    else if (part.StartsWith("Notes:", StringComparison.OrdinalIgnoreCase))
                    {
                        additionalNotes = part.Substring(6).Trim();
                        // As in the availability parser, a Notes line with nothing after the colon
                        // keeps the "None provided" default.
                        if (string.IsNullOrEmpty(additionalNotes)) additionalNotes = "None provided";
                    }
                }

                return (serviceStatus, currentBranch, desiredBranch, entranceProgram, desiredJob, additionalNotes);
            }
            catch (Exception)
            {
                // Fallback: return safe defaults
                return ("Not provided", "Not provided", "Not provided", "Not provided", "Not provided", "None provided");
            }
        }

        /// <summary>
        /// Generate HTML email body for simulator feedback submissions
        /// This method is preserved for potential future HTML email needs
        /// </summary>
        [Obsolete("Use plain text templates - GenerateAdminSimulatorFeedbackBody and GenerateUserConfirmationBody")]
        private string GenerateSimulatorFeedbackEmailBody(string simulatorType, string userEmail, string userName, string description, bool isEmailValid)
        {
            // The status label merges invalid and missing addresses into one value, "Invalid/Not
            // Provided".
            string emailStatus = isEmailValid ? "Valid" : "Invalid/Not Provided";
            
            // The doubled braces in the style block are literal braces inside the interpolated
            // string; single braces there would start an interpolation hole. Only the description
            // goes through WebUtility.HtmlEncode, so markup typed there shows as text. An empty
            // userName prints "Anonymous".
            return $@"
            <html>
            <head>
                <style>
                    body {{ font-family: 'Times New Roman', serif; color: #333; line-height: 1.6; }}
                    .header {{ background-color: #4BF100; color: #000; padding: 20px; text-align: center; border-radius: 8px 8px 0 0; }}
                    .content {{ padding: 20px; background-color: #f9f9f9; }}
                    .field {{ margin-bottom: 15px; }}
                    .label {{ font-weight: bold; color: #555; display: inline-block; width: 140px; }}
                    .value {{ color: #333; margin-left: 10px; }}
                    .description {{ background-color: #fff; border: 1px solid #ddd; padding: 15px; border-radius: 5px; margin-top: 20px; }}
                    .footer {{ text-align: center; padding: 15px; color: #888; font-size: 12px; border-top: 1px solid #ddd; }}
                    .metadata {{ font-size: 11px; color: #666; margin-top: 10px; }}
                </style>
            </head>
            <body>
                <div class='header'>
                    <h2>{simulatorType} Simulator - Feedback Report</h2>
                    <p style='margin: 0; font-size: 14px;'>ASTB Prep Windows Application</p>
                </div>
                <div class='content'>
                    <div class='field'>
                        <span class='label'>Submitted By:</span>
                        <span class='value'>{(string.IsNullOrEmpty(userName) ? "Anonymous" : userName)}</span>
                    </div>
                    <div class='field'>
                        <span class='label'>Email:</span>
                        <span class='value'>{(string.IsNullOrEmpty(userEmail) ? "Not Provided" : userEmail)}</span>
                    </div>
                    <div class='field'>
                        <span class='label'>Email Status:</span>
                        <span class='value'>{emailStatus}</span>
                    </div>
                    <div class='field'>
                        <span class='label'>Date Submitted:</span>
                        <span class='value'>{FormatDateMacOS()}</span>
                    </div>
                    <div class='field'>
                        <span class='label'>Simulator Type:</span>
                        <span class='value'>{simulatorType}</span>
                    </div>
                    <div class='description'>
                        <h3>Feedback Description:</h3>
                        <p>{(string.IsNullOrEmpty(description) ? "No description provided." : System.Net.WebUtility.HtmlEncode(description))}</p>
                    </div>
                    <div class='metadata'>
                        <strong>System Information:</strong><br/>
                        Generated by ASTB Prep Windows EmailService v1.0<br/>
                        Delivery Method: MailKit SMTP via Gmail
                    </div>
                </div>
                <div class='footer'>
                    <p>This is an automated message from ASTB Prep Windows Application</p>
                    <p>Please do not reply directly to this email unless responding to user feedback</p>
                </div>
            </body>
            </html>";
        }

        /// <summary>
        /// Generate HTML email body for consultation booking requests
        /// Preserved for potential future consultation email needs
        /// </summary>
        private string GenerateConsultationBookingEmailBody(string userEmail, string userName, string consultationDetails)
        {
            // This is built like the simulator body: doubled braces for the CSS,
            // consultationDetails HTML-encoded, and the request date taken from FormatDateMacOS in
            // UTC.
            return $@"
            <html>
            <head>
                <style>
                    body {{ font-family: 'Times New Roman', serif; color: #333; line-height: 1.6; }}
                    .header {{ background-color: #2E86AB; color: #fff; padding: 20px; text-align: center; border-radius: 8px 8px 0 0; }}
                    .content {{ padding: 20px; background-color: #f9f9f9; }}
                    .field {{ margin-bottom: 15px; }}
                    .label {{ font-weight: bold; color: #555; display: inline-block; width: 140px; }}
                    .value {{ color: #333; margin-left: 10px; }}
                    .details {{ background-color: #fff; border: 1px solid #ddd; padding: 15px; border-radius: 5px; margin-top: 20px; }}
                    .footer {{ text-align: center; padding: 15px; color: #888; font-size: 12px; border-top: 1px solid #ddd; }}
                </style>
            </head>
            <body>
                <div class='header'>
                    <h2>New Consultation Booking Request</h2>
                    <p style='margin: 0; font-size: 14px;'>ASTB Prep Windows Application</p>
                </div>
                <div class='content'>
                    <div class='field'>
                        <span class='label'>Client Name:</span>
                        <span class='value'>{(string.IsNullOrEmpty(userName) ? "Not Provided" : userName)}</span>
                    </div>
                    <div class='field'>
                        <span class='label'>Client Email:</span>
                        <span class='value'>{(string.IsNullOrEmpty(userEmail) ? "Not Provided" : userEmail)}</span>
                    </div>
                    <div class='field'>
                        <span class='label'>Request Date:</span>
                        <span class='value'>{FormatDateMacOS()}</span>
                    </div>
                    <div class='details'>
                        <h3>Consultation Details:</h3>
                        <p>{(string.IsNullOrEmpty(consultationDetails) ? "No details provided." : System.Net.WebUtility.HtmlEncode(consultationDetails))}</p>
                    </div>
                </div>
                <div class='footer'>
                    <p>This is an automated booking request from ASTB Prep Windows Application</p>
                    <p>Please follow up with the client directly using the provided email address</p>
                </div>
            </body>
            </html>";
        }

        /// <summary>
        /// Generate a unique ID with the given prefix (prefix_yyyyMMdd_HHmmss_random)
        /// </summary>
        public string GenerateId(string prefix)
        {
            try
            {
                // Reading UtcNow once keeps the date and time parts consistent with each other
                // even at midnight.
                var now = DateTime.UtcNow;
                var dateString = now.ToString("yyyyMMdd");
                var timeString = now.ToString("HHmmss");
                // Random.Next's upper bound is exclusive, so the suffix runs from 10000 to 99998.
                // IDs generated within the same second differ only by this suffix.
                var random = new Random().Next(10000, 99999);
                return $"{prefix}_{dateString}_{timeString}_{random}";
            }
            catch (Exception)
            {
                // Fallback ID based on ticks
                return $"{prefix}_{DateTime.UtcNow.Ticks}";
            }
        }

        /// <summary>
        /// Generate a consultation ID for fresh consultations (AST family pattern)
        /// Used for consultation confirmations and time slot requests
        /// </summary>
        public string GenerateConsultationId()
        {
            // The result is "AST", the UTC date as yyyyMMdd, a hyphen, and a number from 1000 to
            // 9998. The fallback below produces the same shape.
            try
            {
                var now = DateTime.UtcNow;
                var dateString = now.ToString("yyyyMMdd");
                var random = new Random().Next(1000, 9999).ToString();
                return $"AST{dateString}-{random}";
            }
            catch (Exception)
            {
                // Fallback consultation ID
                return $"AST{DateTime.UtcNow:yyyyMMdd}-{new Random().Next(1000, 9999)}";
            }
        }

        /// <summary>
        /// ENHANCED: Format date exactly like macOS yyyy-MM-dd
        /// </summary>
        public string FormatDate() 
        {
            // Uses the UTC date, so near midnight it can differ from the local calendar date.
            return FormatDate(DateTime.UtcNow);
        }

        /// <summary>
        /// ENHANCED: Format specific date exactly like macOS yyyy-MM-dd
        /// </summary>
        public string FormatDate(DateTime dateTime)
        {
            try
            {
                // The pattern gives a zero-padded four-digit year, two-digit month and two-digit
                // day separated by hyphens.
                return dateTime.ToString("yyyy-MM-dd");
            }
            catch (Exception)
            {
                return "Unknown-Date";
            }
        }

        /// <summary>
        /// ENHANCED: Format date like macOS MMM dd, yyyy with US locale
        /// </summary>
        public string FormatDateMacOS()
        {
            // This is the date every admin body prints under SUBMITTED, so those dates are UTC
            // dates.
            return FormatDateMacOS(DateTime.UtcNow);
        }

        /// <summary>
        /// ENHANCED: Format specific date like macOS MMM dd, yyyy with US locale
        /// </summary>
        public string FormatDateMacOS(DateTime dateTime)
        {
            try
            {
                // The fixed en-US culture keeps month abbreviations in English regardless of
                // machine settings: the fifth of March renders as "Mar 05, " followed by the year.
                var culture = new System.Globalization.CultureInfo("en-US");
                return dateTime.ToString("MMM dd, yyyy", culture);
            }
            catch (Exception)
            {
                return "Unknown-Date";
            }
        }

        /// <summary>
        /// ENHANCED: Format time like macOS HH:mm:ss with UTC timezone
        /// </summary>
        public string FormatTime()
        {
            // The parameterless overload always formats the current UTC time.
            return FormatTime(DateTime.UtcNow);
        }

        /// <summary>
        /// ENHANCED: Format specific time like macOS HH:mm:ss with UTC timezone
        /// </summary>
        public string FormatTime(DateTime dateTime)
        {
            try
            {
                // " UTC" is appended as text without converting dateTime, so callers must pass a
                // UTC value for the label to be true. Hours use the 24-hour clock.
                return $"{dateTime:HH:mm:ss} UTC";
            }
            catch (Exception)
            {
                return "Unknown-Time";
            }
        }

        /// <summary>
        /// ENHANCED: Detect HTML content for proper text body handling
        /// </summary>
        private bool IsHtmlContent(string textBody)
        {
            // Null or empty input counts as plain text.
            if (string.IsNullOrEmpty(textBody))
                return false;

            try
            {
                // Detection is a case-insensitive substring search for opening-tag fragments.
                // "<p>" requires its closing bracket, so "<p class=…" matches only through another
                // indicator. Plain text that merely mentions "<div" counts as HTML.
                var htmlIndicators = new[] { "<html", "<head", "<body", "<div", "<p>", "<br", "<span", "<table", "<h1", "<h2", "<h3" };
                var lowerBody = textBody.ToLowerInvariant();
                
                return htmlIndicators.Any(indicator => lowerBody.Contains(indicator));
            }
            catch (Exception)
            {
                return false; // On error, treat as plain text
            }
        }

        /// <summary>
        /// ENHANCED: Log service configuration for debugging
        /// </summary>
        private void LogServiceConfiguration()
        {
            try
            {
                _ = _config;
                _ = _telemetry;
            }
            catch (Exception)
            {
                // Silent: Configuration logging shouldn't break email service
            }
        }

        // Summarizes configuration, recipient and telemetry status
        public string GetDiagnosticInfo()
        {
            try
            {
                // Each check falls back to false when its object is null, so a missing config or
                // telemetry service shows as ✗ instead of throwing.
                var configValid = _config?.IsEmailConfigurationValid ?? false;
                var recipientsValid = _config?.AreRecipientEmailsConfigured ?? false;
                var telemetryInit = _telemetry?.IsInitialized ?? false;

                var configStatus = configValid ? "✓" : "✗";
                var recipientsStatus = recipientsValid ? "✓" : "✗";
                var telemetryStatus = telemetryInit ? "✓" : "✗";

                // The backend label is a fixed string, not something detected at run time.
                return $"Config Valid: {configStatus}, " +
                       $"Recipients: {recipientsStatus}, " +
                       $"Telemetry: {telemetryStatus}, " +
                       $"Backend: MailKit/MimeKit";
            }
            catch (Exception ex)
            {
                return "Error getting diagnostic info: " + ex.Message;
            }
        }

        // Firebase integration test method (Windows version)
        public async Task<bool> TestFirebaseIntegration(bool enableFirebase = false)
        {
            // The ID is created before the try so that the exception telemetry below can still
            // report it.
            var testId = GenerateId("FIREBASE_TEST");
            
            try
            {
                // Temporarily enable Firebase for testing
                var originalSetting = FirestoreService.UseCloudFunctionsTrigger;
                // FirestoreService's trigger flag and project ID are static, so changing them
                // applies to every caller until they are restored below.
                var originalProjectId = FirestoreService.FirebaseProjectId;
                
                // When enableFirebase is false, the current settings are left alone and the
                // submission runs against whatever is already configured.
                if (enableFirebase)
                {
                    FirestoreService.EnableCloudFunctionsTrigger("your-firebase-project-id");
                }

                // Test Firestore status first
                _firestore.GetFirestoreStatus();
                // Availability is only recorded for telemetry; the submission below runs whether
                // or not Firestore reports itself available.
                var isFirestoreAvailable = _firestore.IsFirestoreAvailable();

                // Test consultation submission with Firebase
                var result = await SubmitConsultation(
                    "Firebase Test User",
                    "firebase-test@example.com", 
                    "+1-555-TEST",
                    "UTC",
                    "Available for Firebase testing",
                    "Testing Firebase dual email integration",
                    "Firebase integration validation");

                // Restore original settings
                if (originalSetting)
                {
                    // Restoration branches on the saved flag. It re-enables the trigger with the
                    // saved project ID, or disables it, returning to the state captured before the
                    // test.
                    FirestoreService.EnableCloudFunctionsTrigger(originalProjectId);
                }
                else
                {
                    FirestoreService.DisableCloudFunctionsTrigger();
                }

                // Booleans are stored as lowercase "true"/"false" text because the event
                // properties form a string dictionary.
                _telemetry?.TrackEvent("firebase_integration_test", new Dictionary<string, string>
                {
                    ["test_id"] = testId,
                    ["firestore_available"] = isFirestoreAvailable.ToString().ToLowerInvariant(),
                    ["consultation_result"] = result.ToString().ToLowerInvariant(),
                    ["platform"] = "Windows"
                });

                // The method returns the consultation submission's result, not the Firestore
                // availability.
                return result;
            }
            catch (Exception ex)
            {
                _telemetry?.TrackException(ex, new Dictionary<string, string>
                {
                    ["test_id"] = testId,
                    ["operation"] = "TestFirebaseIntegration"
                });
                // Any exception, including one thrown by SubmitConsultation, is tracked with the
                // test ID and reported to the caller as false.
                return false;
            }
        }

        /// <summary>
        /// Being static, this single lock object is shared by every EmailService instance.
        /// </summary>
        private static readonly object _lockObject = new object();

        // TEST INFRASTRUCTURE: Production Email Testing
        /// <summary>
        /// TEST ONLY: Scenario for email testing
        /// </summary>
        public static EmailTestScenario CurrentTestScenario { get; set; } = EmailTestScenario.None;
        /// <summary>
        /// TEST ONLY: Artificial delay for testing (in milliseconds)
        /// </summary>
        public static int SimulationDelayMs { get; set; } = 0;
        /// <summary>
        /// Static, so one System.Random is shared across instances. System.Random is not safe for
        /// concurrent calls, so any use of it should hold _simulationLock.
        /// </summary>
        private static readonly Random _simulationRandom = new Random();
        private static readonly object _simulationLock = new object();
    }
}
