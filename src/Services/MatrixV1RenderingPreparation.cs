using QuadeLia.Models;

namespace QuadeLia.Services;

/// <summary>
/// Markup text with every matrix token replaced by a [matrixV1Ref:N] reference, and the matrices
/// read from the tokens by N. A token that failed to read keeps its reference but has no value,
/// so the renderer shows its "Matrix unavailable" fallback.
/// </summary>
public sealed class MatrixV1RenderingPreparation
{
    internal MatrixV1RenderingPreparation(string text, IReadOnlyDictionary<int, MatrixV1Value> values)
    {
        Text = text;
        Values = values;
    }

    public string Text { get; }

    public IReadOnlyDictionary<int, MatrixV1Value> Values { get; }
}
