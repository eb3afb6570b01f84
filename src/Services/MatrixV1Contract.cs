using System.Text;
using System.Text.Json;
using QuadeLia.Models;

namespace QuadeLia.Services;

/// <summary>
/// The version 1 matrix token in lesson and question markup:
/// [matrixV1:{"rows":[{"cells":["1","2"]},{"cells":["3","4"]}]}]
/// (the same rows/cells shape as matrix answers). Content that uses it may list "matrixV1" in
/// its required capabilities.
/// </summary>
public static class MatrixV1Contract
{
    public const string Capability = "matrixV1";

    private const string TokenPrefix = "[matrixV1:";
    /// <summary>
    /// This shorter prefix matches any text starting "[matrix" in any case, such as "[Matrix2:", so
    /// unsupported forms are reported rather than passed through as plain text.
    /// </summary>
    private const string MatrixLikePrefix = "[matrix";
    /// <summary>
    /// Limits: at most 10 rows and 10 columns, and at most 64 characters per trimmed cell.
    /// </summary>
    private const int MaxRows = 10;
    private const int MaxColumns = 10;
    private const int MaxCellLength = 64;

    /// <summary>
    /// True when the text holds anything that starts like a matrix token, valid or not.
    /// </summary>
    public static bool ContainsMatrixLikeToken(string? text)
    {
        return !string.IsNullOrEmpty(text) && text.Contains(MatrixLikePrefix, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Null when the text is acceptable: every matrix-like token is a readable version 1 matrix and
    /// every required capability is known. Otherwise the first failure's category.
    /// </summary>
    public static MatrixV1ErrorCategory? ValidateMarkupText(string? text, IEnumerable<string>? requiredCapabilities, out IReadOnlyList<MatrixV1Value> matrices)
    {
        var read = new List<MatrixV1Value>();
        // matrices is assigned first, so the out value is set on every return. After a failure it
        // holds the matrices read before that failure.
        matrices = read;

        // Capabilities are checked before the text. Any entry other than matrixV1 (trimmed, any
        // case), including a null entry, fails even when the text has no matrix. An empty list
        // passes.
        if (requiredCapabilities != null &&
            requiredCapabilities.Any(capability => !string.Equals(capability?.Trim(), Capability, StringComparison.OrdinalIgnoreCase)))
        {
            return MatrixV1ErrorCategory.UnsupportedCapability;
        }

        if (string.IsNullOrEmpty(text))
        {
            return null;
        }

        var index = 0;
        // The search ignores case, so "[MATRIXV1:" is found here. ReadToken then compares the
        // prefix by ordinal and reports it as an unsupported token.
        while ((index = text.IndexOf(MatrixLikePrefix, index, StringComparison.OrdinalIgnoreCase)) >= 0)
        {
            var result = ReadToken(text, index, out var tokenLength);
            if (!result.Accepted)
            {
                return result.ErrorCategory;
            }

            read.Add(result.Value!);
            // Only accepted tokens reach this point, and they skip their whole length, so brackets
            // inside a payload are not scanned again.
            index += tokenLength;
        }

        return null;
    }

    /// <summary>
    /// Replaces each matrix token with [matrixV1Ref:N] and keeps the matrices that read.
    /// </summary>
    public static MatrixV1RenderingPreparation PrepareForRendering(string? text)
    {
        var values = new Dictionary<int, MatrixV1Value>();
        // Null text gives an empty string, so Text is never null.
        if (string.IsNullOrEmpty(text))
        {
            return new MatrixV1RenderingPreparation(text ?? string.Empty, values);
        }

        var builder = new StringBuilder();
        var referenceIndex = 0;
        var position = 0;
        int tokenStart;
        // Only the exact, case-sensitive "[matrixV1:" prefix is replaced here. Other matrix-like
        // text is copied unchanged.
        while ((tokenStart = text.IndexOf(TokenPrefix, position, StringComparison.Ordinal)) >= 0)
        {
            builder.Append(text, position, tokenStart - position);
            var result = ReadToken(text, tokenStart, out var tokenLength);
            // A token that fails still uses up its reference number, so N counts tokens in order
            // and a missing key in Values marks a failure. When the payload cannot be parsed, only
            // the prefix is replaced and the rest of the payload stays in the text after the
            // reference.
            if (result.Accepted)
            {
                values[referenceIndex] = result.Value!;
            }

            builder.Append("[matrixV1Ref:").Append(referenceIndex).Append(']');
            referenceIndex++;
            position = tokenStart + tokenLength;
        }

        builder.Append(text, position, text.Length - position);
        return new MatrixV1RenderingPreparation(builder.ToString(), values);
    }

    /// <summary>
    /// Fixed names for each category. Null gives "none", and a value outside the list gives
    /// "unknown".
    /// </summary>
    public static string GetStableErrorName(MatrixV1ErrorCategory? category)
    {
        return category switch
        {
            null => "none",
            MatrixV1ErrorCategory.UnsupportedToken => "unsupported_token",
            MatrixV1ErrorCategory.MalformedPayload => "malformed_payload",
            MatrixV1ErrorCategory.InvalidCellType => "invalid_cell_type",
            MatrixV1ErrorCategory.EmptyMatrix => "empty_matrix",
            MatrixV1ErrorCategory.EmptyCell => "empty_cell",
            MatrixV1ErrorCategory.RaggedRows => "ragged_rows",
            MatrixV1ErrorCategory.LimitExceeded => "limit_exceeded",
            MatrixV1ErrorCategory.NestedMatrix => "nested_matrix",
            MatrixV1ErrorCategory.UnsupportedCapability => "unsupported_capability",
            _ => "unknown"
        };
    }

    /// <summary>
    /// Reads the token that starts at start. tokenLength covers the whole token (or, when the
    /// payload cannot be read, just the prefix, so a scan moves on).
    /// </summary>
    private static MatrixV1NormalizationResult ReadToken(string text, int start, out int tokenLength)
    {
        // Until the exact prefix is confirmed, the length is that of "[matrix", so a scan skips
        // just that part.
        tokenLength = MatrixLikePrefix.Length;
        if (string.CompareOrdinal(text, start, TokenPrefix, 0, TokenPrefix.Length) != 0)
        {
            return MatrixV1NormalizationResult.Failure(MatrixV1ErrorCategory.UnsupportedToken);
        }

        tokenLength = TokenPrefix.Length;
        var payloadStart = start + TokenPrefix.Length;
        // Everything after the prefix is handed to the reader. ParseValue reads only the first
        // complete value, so text after the token does not affect parsing.
        var payloadBytes = Encoding.UTF8.GetBytes(text.Substring(payloadStart));
        JsonElement payload;
        int payloadLength;
        try
        {
            var reader = new Utf8JsonReader(payloadBytes, new JsonReaderOptions { AllowTrailingCommas = false });
            using var document = JsonDocument.ParseValue(ref reader);
            // Clone keeps the element usable after the document is disposed at the end of the try.
            payload = document.RootElement.Clone();
            // BytesConsumed counts UTF-8 bytes. Converting it back to a char count lets it index
            // the string, so a payload with non-ASCII text still finds the right closing bracket.
            payloadLength = Encoding.UTF8.GetCharCount(payloadBytes, 0, (int)reader.BytesConsumed);
        }
        catch (JsonException)
        {
            return MatrixV1NormalizationResult.Failure(MatrixV1ErrorCategory.MalformedPayload);
        }

        var closeIndex = payloadStart + payloadLength;
        // The JSON value must be followed by "]". The length check covers a payload that runs to
        // the end of the text.
        if (closeIndex >= text.Length || text[closeIndex] != ']')
        {
            return MatrixV1NormalizationResult.Failure(MatrixV1ErrorCategory.MalformedPayload);
        }

        // Set before Normalize, so a token whose payload parses but fails validation is still
        // skipped whole.
        tokenLength = closeIndex + 1 - start;
        return Normalize(payload);
    }

    private static MatrixV1NormalizationResult Normalize(JsonElement payload)
    {
        if (payload.ValueKind != JsonValueKind.Object ||
            !payload.TryGetProperty("rows", out var rowsElement) ||
            rowsElement.ValueKind != JsonValueKind.Array)
        {
            return MatrixV1NormalizationResult.Failure(MatrixV1ErrorCategory.MalformedPayload);
        }

        var rows = new List<List<string>>();
        foreach (var rowElement in rowsElement.EnumerateArray())
        {
            if (rowElement.ValueKind != JsonValueKind.Object ||
                !rowElement.TryGetProperty("cells", out var cellsElement) ||
                cellsElement.ValueKind != JsonValueKind.Array)
            {
                return MatrixV1NormalizationResult.Failure(MatrixV1ErrorCategory.MalformedPayload);
            }

            var row = new List<string>();
            foreach (var cellElement in cellsElement.EnumerateArray())
            {
                // Checks run in this order, and the first failing cell decides the category. For
                // example, a number cell before an empty cell reports InvalidCellType.
                if (cellElement.ValueKind != JsonValueKind.String)
                {
                    return MatrixV1NormalizationResult.Failure(MatrixV1ErrorCategory.InvalidCellType);
                }

                // Cells are trimmed before the checks, so "  " is an empty cell and the
                // 64-character limit applies to the trimmed text.
                var cell = cellElement.GetString()!.Trim();
                if (cell.Length == 0)
                {
                    return MatrixV1NormalizationResult.Failure(MatrixV1ErrorCategory.EmptyCell);
                }

                if (ContainsMatrixLikeToken(cell))
                {
                    return MatrixV1NormalizationResult.Failure(MatrixV1ErrorCategory.NestedMatrix);
                }

                if (cell.Length > MaxCellLength)
                {
                    return MatrixV1NormalizationResult.Failure(MatrixV1ErrorCategory.LimitExceeded);
                }

                row.Add(cell);
            }

            // A row with no cells counts as an empty matrix, not as a ragged row.
            if (row.Count == 0)
            {
                return MatrixV1NormalizationResult.Failure(MatrixV1ErrorCategory.EmptyMatrix);
            }

            rows.Add(row);
        }

        if (rows.Count == 0)
        {
            return MatrixV1NormalizationResult.Failure(MatrixV1ErrorCategory.EmptyMatrix);
        }

        // Every row must match the first row's width. For example, rows of 2 and 3 cells give
        // RaggedRows.
        if (rows.Any(row => row.Count != rows[0].Count))
        {
            return MatrixV1NormalizationResult.Failure(MatrixV1ErrorCategory.RaggedRows);
        }

        // Size limits are checked only after shape, so an oversized ragged matrix reports
        // RaggedRows. rows[0] exists because an empty matrix was rejected above.
        if (rows.Count > MaxRows || rows[0].Count > MaxColumns)
        {
            return MatrixV1NormalizationResult.Failure(MatrixV1ErrorCategory.LimitExceeded);
        }

        // The canonical token keeps only rows and trimmed cells. For example, {"rows":[{"cells":["
        // 1 "]}],"x":1} becomes [matrixV1:{"rows":[{"cells":["1"]}]}], with extra properties and
        // spacing dropped.
        var canonicalPayload = JsonSerializer.Serialize(new
        {
            rows = rows.Select(row => new { cells = row })
        });
        return MatrixV1NormalizationResult.Success(new MatrixV1Value(rows), TokenPrefix + canonicalPayload + "]");
    }
}
