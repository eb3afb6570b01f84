using System.Text.Json.Serialization;

namespace QuadeLia.Services
{
    /// <summary>
    /// The callable-style request envelope, {"data": payload}, that a function is sent when the
    /// raw payload was not accepted.
    /// </summary>
    internal sealed record RodRequest<T>([property: JsonPropertyName("data")] T Data);
}
