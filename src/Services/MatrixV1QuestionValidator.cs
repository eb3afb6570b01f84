/*
 * Decides which cloud-delivered questions may enter the local question bank under the Matrix v1
 * markup rules. Validate checks one deserialized question's text, each answer's text and the
 * explanation text through MatrixV1Contract, and it stops at the first failure, reporting that
 * field's path. AdmitCandidateBankForCacheSwap parses a whole JSON array, runs Validate on each
 * object entry and sorts the entries into admitted and quarantined, letting capability-only
 * failures through. MatrixV1BankAdmissionResult then packages the counts, the quarantined results
 * and, when some entries were dropped, a rebuilt array of the admitted ones.
 */
using System.Collections.Generic;
using System.Text.Json;
using QuadeLia.Models;

namespace QuadeLia.Services
{
    /// <summary>
    /// Matrix v1 admission result for one cloud question.
    /// The result never exposes source text, answer text, reasons, markup bodies,
    /// or URLs. Callers may log only the safe diagnostic string below.
    /// </summary>
    public sealed class MatrixV1QuestionValidationResult
    {
        /// <summary>
        /// Private so results come only from Success, which leaves Location and ErrorCategory null,
        /// or from Failure, which always sets both.
        /// </summary>
        private MatrixV1QuestionValidationResult(bool accepted, string questionId, string location, MatrixV1ErrorCategory? errorCategory)
        {
            Accepted = accepted;
            QuestionId = questionId;
            Location = location;
            ErrorCategory = errorCategory;
        }

        public bool Accepted { get; }
        public string QuestionId { get; }
        public string Location { get; }
        public MatrixV1ErrorCategory? ErrorCategory { get; }

        /// <summary>
        /// Built only from the id, the field path and the category name. Example: a failing second
        /// answer gives "question=q1; field=content.answers[1].text; category=" followed by the
        /// stable name MatrixV1Contract returns for the category.
        /// </summary>
        public string SafeDiagnostic => Accepted
            ? $"question={QuestionId}; matrixV1=accepted"
            : $"question={QuestionId}; field={Location}; category={MatrixV1Contract.GetStableErrorName(ErrorCategory)}";

        internal static MatrixV1QuestionValidationResult Success(string questionId)
        {
            return new MatrixV1QuestionValidationResult(true, questionId, null, null);
        }

        internal static MatrixV1QuestionValidationResult Failure(string questionId, string location, MatrixV1ErrorCategory category)
        {
            return new MatrixV1QuestionValidationResult(false, questionId, location, category);
        }
    }

    /// <summary>
    /// Admission checks for Matrix v1 question content. Unknown required
    /// capabilities are compatibility gaps and stay in the bank; parse and
    /// content failures are quarantined.
    /// </summary>
    public static class MatrixV1QuestionValidator
    {
        private static readonly JsonSerializerOptions JsonOptions = new()
        {
            PropertyNameCaseInsensitive = true
        };

        /// <summary>
        /// A null question or a blank id is reported as "unknown-question". Checks run in a fixed
        /// order: question text, answers by index, then explanation. The first non-null category
        /// from ValidateMarkupText ends the check, so later fields are not examined. Every text is
        /// checked against the same RequiredCapabilities list.
        /// </summary>
        public static MatrixV1QuestionValidationResult Validate(CloudTestQuestion? question)
        {
            var questionId = string.IsNullOrWhiteSpace(question?.QuestionId) ? "unknown-question" : question!.QuestionId;
            var content = question?.Content;
            if (content == null)
                return MatrixV1QuestionValidationResult.Failure(questionId, "content", MatrixV1ErrorCategory.MalformedPayload);

            var textResult = MatrixV1Contract.ValidateMarkupText(content.QuestionText, content.RequiredCapabilities, out _);
            if (textResult.HasValue)
                return MatrixV1QuestionValidationResult.Failure(questionId, "content.questionText", textResult.Value);

            // A null Answers list is skipped rather than failed, and a null answer element passes
            // null text to the check.
            if (content.Answers != null)
            {
                for (var i = 0; i < content.Answers.Count; i++)
                {
                    var answerResult = MatrixV1Contract.ValidateMarkupText(content.Answers[i]?.Text, content.RequiredCapabilities, out _);
                    if (answerResult.HasValue)
                        return MatrixV1QuestionValidationResult.Failure(questionId, $"content.answers[{i}].text", answerResult.Value);
                }
            }

            var explanationResult = MatrixV1Contract.ValidateMarkupText(content.Explanation?.Text, content.RequiredCapabilities, out _);
            if (explanationResult.HasValue)
                return MatrixV1QuestionValidationResult.Failure(questionId, "content.explanation.text", explanationResult.Value);

            return MatrixV1QuestionValidationResult.Success(questionId);
        }

        /// <summary>
        /// Failures of the whole input, either text that is not JSON or a root that is not an
        /// array, yield Unparseable with zero counts. Failures of single entries never stop the
        /// loop.
        /// </summary>
        internal static MatrixV1BankAdmissionResult AdmitCandidateBankForCacheSwap(string json)
        {
            JsonDocument document;
            try
            {
                document = JsonDocument.Parse(json);
            }
            catch (JsonException)
            {
                return MatrixV1BankAdmissionResult.Unparseable();
            }

            // Disposing returns the document's pooled buffers. Admitted entries are kept as
            // strings from GetRawText, so they stay valid after this block.
            using (document)
            {
                if (document.RootElement.ValueKind != JsonValueKind.Array)
                    return MatrixV1BankAdmissionResult.Unparseable();

                var admittedEntries = new List<string>();
                var quarantined = new List<MatrixV1QuestionValidationResult>();
                var totalCount = 0;

                foreach (var entry in document.RootElement.EnumerateArray())
                {
                    // Counted before any check, so TotalCount includes entries that are later
                    // quarantined.
                    totalCount++;
                    CloudTestQuestion? question = null;
                    // Non-object entries, and objects the serializer rejects with a JsonException,
                    // are quarantined under one generic malformed-payload result with no question
                    // id.
                    if (entry.ValueKind == JsonValueKind.Object)
                    {
                        try
                        {
                            question = entry.Deserialize<CloudTestQuestion>(JsonOptions);
                        }
                        catch (JsonException)
                        {
                            question = null;
                        }
                    }

                    if (question == null)
                    {
                        quarantined.Add(MatrixV1QuestionValidationResult.Failure(
                            "unknown-question", "questions", MatrixV1ErrorCategory.MalformedPayload));
                        continue;
                    }

                    var result = MatrixV1QuestionValidator.Validate(question);
                    // An UnsupportedCapability failure is admitted anyway and is not recorded as
                    // quarantined; any other failure is quarantined. Failure always sets a
                    // category, so the default from GetValueOrDefault is never reached for
                    // rejected results.
                    if (!result.Accepted && result.ErrorCategory.GetValueOrDefault() != MatrixV1ErrorCategory.UnsupportedCapability)
                    {
                        quarantined.Add(result);
                        continue;
                    }

                    // The original entry text is kept rather than a re-serialized question, so
                    // JSON fields the model does not map are preserved.
                    admittedEntries.Add(entry.GetRawText());
                }

                return MatrixV1BankAdmissionResult.FromEntries(totalCount, admittedEntries, quarantined);
            }
        }
    }

    internal sealed class MatrixV1BankAdmissionResult
    {
        private MatrixV1BankAdmissionResult(
            bool bankAccepted,
            int totalCount,
            int admittedCount,
            string? filteredJson,
            List<MatrixV1QuestionValidationResult> quarantinedFailures)
        {
            BankAccepted = bankAccepted;
            TotalCount = totalCount;
            AdmittedCount = admittedCount;
            FilteredJson = filteredJson;
            QuarantinedFailures = quarantinedFailures;
        }

        public bool BankAccepted { get; }
        public int TotalCount { get; }
        public int AdmittedCount { get; }
        public string? FilteredJson { get; }
        public List<MatrixV1QuestionValidationResult> QuarantinedFailures { get; }
        /// <summary>
        /// The earliest quarantined entry in array order, or the single generic failure from
        /// Unparseable.
        /// </summary>
        public MatrixV1QuestionValidationResult? RepresentativeFailure =>
            QuarantinedFailures.Count > 0 ? QuarantinedFailures[0] : null;

        internal static MatrixV1BankAdmissionResult Unparseable()
        {
            var failure = MatrixV1QuestionValidationResult.Failure(
                "unknown-question", "questions", MatrixV1ErrorCategory.MalformedPayload);
            return new MatrixV1BankAdmissionResult(false, 0, 0, null, new List<MatrixV1QuestionValidationResult> { failure });
        }

        internal static MatrixV1BankAdmissionResult FromEntries(
            int totalCount,
            List<string> admittedRawEntries,
            List<MatrixV1QuestionValidationResult> quarantinedFailures)
        {
            // With nothing admitted, the bank is refused even when nothing was quarantined; for
            // example, an empty array gives BankAccepted false.
            if (admittedRawEntries.Count == 0)
                return new MatrixV1BankAdmissionResult(false, totalCount, 0, null, quarantinedFailures);

            // FilteredJson is null when nothing was quarantined, meaning every entry was admitted
            // as given. Example: five entries with two quarantined give TotalCount 5,
            // AdmittedCount 3 and a three-element array joined from the raw texts.
            var filteredJson = quarantinedFailures.Count == 0
                ? null
                : $"[{string.Join(",", admittedRawEntries)}]";
            return new MatrixV1BankAdmissionResult(true, totalCount, admittedRawEntries.Count, filteredJson, quarantinedFailures);
        }
    }
}
