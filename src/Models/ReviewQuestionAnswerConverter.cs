using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System;

namespace QuadeLia.Models
{
    public class ReviewQuestionAnswer
    {
        public const string InvalidMatrixText = "[Invalid Matrix]";

        public string? Text { get; set; }
        public List<List<string>>? Matrix { get; set; }
        
        /// <summary>
        /// Determines if this answer contains valid matrix data.
        /// </summary>
        [JsonIgnore]
        public bool IsMatrix => IsRectangularMatrix(Matrix);
        
        /// <summary>
        /// Determines if this answer contains text data.
        /// </summary>
        [JsonIgnore]
        public bool IsText => !string.IsNullOrEmpty(Text) && !IsMatrix;
        
        /// <summary>
        /// Gets the display value for this answer, which will be a matrix placeholder for matrices.
        /// </summary>
        [JsonIgnore]
        public string DisplayValue
        {
            get
            {
                // The placeholder is built from GetHashCode, which is reference-based because
                // equality is not overridden here. Two matrix answers with identical cells
                // therefore get different placeholders, and the value is only stable for this
                // instance during the current process.
                if (IsMatrix)
                {
                    // Return a placeholder that will be replaced by RenderAnswerCell
                    return $"MATRIX_PLACEHOLDER_{this.GetHashCode()}";
                }
                // Text is returned for any non-matrix answer, including the error marker strings
                // set by the converter, so those markers reach the display unchanged.
                return Text ?? "";
            }
        }
        
        public ReviewQuestionAnswer()
        {
        }
        
        public ReviewQuestionAnswer(string text)
        {
            Text = text;
        }
        
        public ReviewQuestionAnswer(List<List<string>> matrix)
        {
            Matrix = matrix;
        }

        /// <summary>
        /// A matrix counts only when it has at least one row, every row is non-null with the same
        /// column count as the first row, and no cell is null, empty or whitespace. For example,
        /// [["a","b"],["c"]] and [["a",""]] are both rejected. A rejected matrix falls back to Text
        /// everywhere.
        /// </summary>
        private static bool IsRectangularMatrix(List<List<string>>? matrix)
        {
            if (matrix == null || matrix.Count == 0 || matrix[0] == null || matrix[0].Count == 0)
            {
                return false;
            }

            int columnCount = matrix[0].Count;
            return matrix.All(row =>
                row != null &&
                row.Count == columnCount &&
                row.All(cell => !string.IsNullOrWhiteSpace(cell)));
        }
        
        public override string ToString()
        {
            if (IsMatrix && Matrix != null)
            {
                return $"Matrix {Matrix.Count}x{Matrix.FirstOrDefault()?.Count ?? 0}";
            }
            return Text ?? "[Empty Answer]";
        }
    }
    
    /// <summary>
    /// Reads and writes the admin dashboard matrix shape (`matrix.rows`) used by guided review seeding.
    /// The app-authored / user-authored matrix shape (`matrix` directly) remains supported for compatibility
    /// with older user review documents and saved App Settings matrices.
    /// </summary>
    public class ReviewQuestionAnswerConverter : JsonConverter<ReviewQuestionAnswer>
    {
        private const bool EnableVerboseAnswerParseLogging = false;

        /// <summary>
        /// Malformed input never throws out of this method. Every failure becomes an answer whose
        /// Text is a bracketed marker, so callers can only detect a bad answer by inspecting its
        /// Text.
        /// </summary>
        public override ReviewQuestionAnswer Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            try
            {
                // Handle string format (e.g., "49000", "", or any single string value)
                if (reader.TokenType == JsonTokenType.String)
                {
                    // A JSON null token is not a String token, so it reaches the Skip fallback
                    // below rather than this branch. An empty string "" gives an answer whose
                    // IsText is false and which is written back out as "".
                    string? stringValue = reader.GetString();
                    return new ReviewQuestionAnswer(stringValue);
                }
                
                // Handle object format
                if (reader.TokenType == JsonTokenType.StartObject)
                {
                    // ParseValue consumes the whole object and leaves the reader on its EndObject.
                    // The list converter depends on that position when it calls Read again for the
                    // next element.
                    using var doc = JsonDocument.ParseValue(ref reader);
                    var root = doc.RootElement;
                    
                    // Check for matrix format (object with "matrix" property)
                    if (root.TryGetProperty("matrix", out var matrixElement))
                    {
                        // The admin shape {"matrix":{"rows":[{"cells":[...]}]}} is accepted here,
                        // as is the older shape where "matrix" is a direct array of string arrays.
                        // Anything else becomes InvalidMatrixText.
                        if (TryReadAdminMatrix(matrixElement, out var adminMatrix))
                        {
                            return new ReviewQuestionAnswer(adminMatrix);
                        }
                        if (matrixElement.ValueKind == JsonValueKind.Array)
                        {
                            var legacyAnswer = new ReviewQuestionAnswer
                            {
                                Matrix = JsonSerializer.Deserialize<List<List<string>>>(matrixElement.GetRawText())
                            };
                            if (legacyAnswer.IsMatrix)
                            {
                                return legacyAnswer;
                            }
                        }
                        return new ReviewQuestionAnswer(ReviewQuestionAnswer.InvalidMatrixText);
                    }
                    
                    // Unknown object format
                    return new ReviewQuestionAnswer("[Unknown Object]");
                }
                
                // Fallback: skip unknown values and return a parse error marker
                reader.Skip();
                return new ReviewQuestionAnswer("[Parse Error]");
            }
            catch (Exception)
            {
                // If anything fails, return a simple error message
                return new ReviewQuestionAnswer("[Conversion Error]");
            }
        }
        
        /// <summary>
        /// Matrices are always written in the admin rows/cells shape, so a round trip normalizes
        /// older shapes. An answer that is neither a valid matrix nor non-empty text, including a
        /// null Text, is written as "".
        /// </summary>
        public override void Write(Utf8JsonWriter writer, ReviewQuestionAnswer value, JsonSerializerOptions options)
        {
            if (value.IsMatrix && value.Matrix != null)
            {
                writer.WriteStartObject();
                writer.WritePropertyName("matrix");
                writer.WriteStartObject();
                writer.WritePropertyName("rows");
                writer.WriteStartArray();
                foreach (var row in value.Matrix)
                {
                    writer.WriteStartObject();
                    writer.WritePropertyName("cells");
                    writer.WriteStartArray();
                    foreach (var cell in row)
                    {
                        writer.WriteStringValue(cell ?? string.Empty);
                    }
                    writer.WriteEndArray();
                    writer.WriteEndObject();
                }
                writer.WriteEndArray();
                writer.WriteEndObject();
                writer.WriteEndObject();
            }
            else if (value.IsText)
            {
                writer.WriteStringValue(value.Text);
            }
            else
            {
                // Write empty string as fallback
                writer.WriteStringValue("");
            }
        }
        
        /// <summary>
        /// All-or-nothing parse. The first bad row or cell clears the partial result and returns
        /// false, so the out list is empty whenever the result is false.
        /// </summary>
        internal static bool TryReadAdminMatrix(JsonElement matrixElement, out List<List<string>> matrix)
        {
            matrix = new List<List<string>>();
            
            if (matrixElement.ValueKind != JsonValueKind.Object ||
                !matrixElement.TryGetProperty("rows", out var rowsElement))
            {
                return false;
            }

            if (rowsElement.ValueKind != JsonValueKind.Array || rowsElement.GetArrayLength() == 0)
            {
                return false;
            }

            int? expectedColumnCount = null;
            foreach (var rowElement in rowsElement.EnumerateArray())
            {
                if (rowElement.ValueKind != JsonValueKind.Object ||
                    !rowElement.TryGetProperty("cells", out var cellsElement) ||
                    cellsElement.ValueKind != JsonValueKind.Array ||
                    cellsElement.GetArrayLength() == 0)
                {
                    matrix.Clear();
                    return false;
                }

                var row = new List<string>();
                foreach (var cellElement in cellsElement.EnumerateArray())
                {
                    if (cellElement.ValueKind != JsonValueKind.String)
                    {
                        matrix.Clear();
                        return false;
                    }

                    var cellValue = cellElement.GetString();
                    if (string.IsNullOrWhiteSpace(cellValue))
                    {
                        matrix.Clear();
                        return false;
                    }

                    row.Add(cellValue);
                }

                // The first row sets the expected width and every later row must match it. For
                // example, a 2-cell row followed by a 3-cell row rejects the whole matrix.
                expectedColumnCount ??= row.Count;
                if (row.Count != expectedColumnCount.Value)
                {
                    matrix.Clear();
                    return false;
                }

                matrix.Add(row);
            }

            return matrix.Count > 0;
        }
    }
    
    /// <summary>
    /// Extension methods for converting List&lt;ReviewQuestionAnswer&gt; to display-friendly formats.
    /// </summary>
    public static class ReviewQuestionAnswerExtensions
    {
        /// <summary>
        /// Converts a list of answers to display strings, replacing matrix data with a matrix placeholder.
        /// </summary>
        public static List<string> ToDisplayStrings(this List<ReviewQuestionAnswer> answers)
        {
            // Extension method to convert answers to display strings.
            
            var result = new List<string>();
            
            // An element that is null in the list throws NullReferenceException on DisplayValue,
            // and it is recorded here as "[Error]" rather than stopping the loop. This keeps the
            // output the same length as the input list.
            foreach (var answer in answers)
            {
                try
                {
                    var displayValue = answer.DisplayValue;
                    result.Add(displayValue);
                }
                catch (Exception)
                {
                    result.Add("[Error]");
                }
            }
            
            return result;
        }
        
        /// <summary>
        /// Creates a ReviewQuestionAnswer from raw parsed JSON object.
        /// </summary>
        public static ReviewQuestionAnswer FromRawObject(object rawAnswer)
        {
            // Only string values and JsonElement strings or objects with a "matrix" property are
            // recognized. Any other object, including a JsonElement number or array, yields
            // "[Unknown Type]".
            try
            {
                // Handle string values
                if (rawAnswer is string str)
                {
                    return new ReviewQuestionAnswer(str);
                }
                
                // Handle JsonElement values
                if (rawAnswer is System.Text.Json.JsonElement element)
                {
                    if (element.ValueKind == System.Text.Json.JsonValueKind.String)
                    {
                        return new ReviewQuestionAnswer(element.GetString());
                    }
                    else if (element.ValueKind == System.Text.Json.JsonValueKind.Object && 
                             element.TryGetProperty("matrix", out var matrixElement))
                    {
                        return ReviewQuestionAnswerConverter.TryReadAdminMatrix(matrixElement, out var matrix)
                            ? new ReviewQuestionAnswer(matrix)
                            : new ReviewQuestionAnswer(ReviewQuestionAnswer.InvalidMatrixText);
                    }
                }
                
                return new ReviewQuestionAnswer("[Unknown Type]");
            }
            catch (Exception)
            {
                return new ReviewQuestionAnswer("[Parse Error]");
            }
        }
    }

    /// <summary>
    /// JSON converter for lists of ReviewQuestionAnswer objects to handle arrays within answer lists.
    /// </summary>
    public class ReviewQuestionAnswerListConverter : JsonConverter<List<ReviewQuestionAnswer>>
    {
        private const bool EnableVerboseAnswerListLogging = false;

        /// <summary>
        /// The reader must start on StartArray, otherwise a JsonException is thrown. Each element
        /// is handed to the single-answer converter, which always leaves the reader on the
        /// element's last token so the next Read moves to the following element.
        /// </summary>
        public override List<ReviewQuestionAnswer> Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            var result = new List<ReviewQuestionAnswer>();
            
            // Expect the start of an array
            if (reader.TokenType != JsonTokenType.StartArray)
                throw new JsonException("Expected start of array");

            // If the input ends before EndArray, the loop simply stops and returns the answers
            // read so far.
            while (reader.Read())
            {
                // If we reach the end of the array, break
                if (reader.TokenType == JsonTokenType.EndArray)
                    break;

                // Handle different formats within the array
                if (reader.TokenType == JsonTokenType.StartArray)
                {
                    // Nested arrays are skipped by the answer converter and recorded as a parse error
                    var answerConverter = new ReviewQuestionAnswerConverter();
                    result.Add(answerConverter.Read(ref reader, typeof(ReviewQuestionAnswer), options));
                }
                else
                {
                    // Handle regular single answers (strings, numbers, etc.)
                    var answerConverter = new ReviewQuestionAnswerConverter();
                    result.Add(answerConverter.Read(ref reader, typeof(ReviewQuestionAnswer), options));
                }
            }
            
            return result;
        }
        
        public override void Write(Utf8JsonWriter writer, List<ReviewQuestionAnswer> value, JsonSerializerOptions options)
        {
            writer.WriteStartArray();
            var answerConverter = new ReviewQuestionAnswerConverter();
            foreach (var item in value)
            {
                answerConverter.Write(writer, item, options);
            }
            writer.WriteEndArray();
        }
    }
}
