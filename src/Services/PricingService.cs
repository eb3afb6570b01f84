/*
 * Loads consultation pricing from the gateway and caches it in a process-wide singleton, falling
 * back to a configured base price when the gateway fails. GetPricingAsync returns the cached
 * record unless forceRefresh is set. Otherwise it calls the gateway and reads basePrice,
 * salePrice, saleEndDate and isOnSale leniently from numbers, booleans or strings. A result is
 * cached only when basePrice is positive; fallback results are returned but not cached. The lock
 * guards only the cache check and clear, not the network call, so concurrent callers may each
 * fetch, and whichever finishes last sets the cache.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace QuadeLia.Services;

public sealed class PricingService
{
    public static readonly PricingService Instance = new PricingService();

    /// <summary>
    /// Wraps the gateway pricing call as a reader that returns the success flag, status code and
    /// raw payload, with CoachingAvailabilityRules.ReadTimeout; it neither reads nor writes the
    /// pricing cache.
    /// </summary>
    public CoachingAvailabilityReader CoachingAvailability { get; } = new(
        async cancellationToken =>
        {
            WindowsFunctionsGatewayService.GatewayResponse response =
                await WindowsFunctionsGatewayService.Instance.GetPricingAsync(cancellationToken);
            return new CoachingAvailabilityReply(
                response.IsSuccess, response.StatusCode, response.Payload);
        },
        CoachingAvailabilityRules.ReadTimeout);
    
    /// <summary>
    /// Holds the last pricing with a positive basePrice; it is null before the first such fetch and
    /// after InvalidateCache or a forced refresh.
    /// </summary>
    private ConsultationPricing? _cachedPricing;
    private readonly object _lock = new();

    private PricingService() { }
    
    public async Task<ConsultationPricing> GetPricingAsync(bool forceRefresh = false)
    {
        // This lock-free check serves the common case; the same test is repeated under the lock.
        if (!forceRefresh && _cachedPricing != null)
            return _cachedPricing;
        
        // The await cannot sit inside a lock statement, so only the recheck and the forced clear
        // are locked.
        lock (_lock)
        {
            if (!forceRefresh && _cachedPricing != null)
                return _cachedPricing;
            
            // Clearing first means a forced refresh that then fails leaves no cache, so later
            // calls also go to the gateway.
            if (forceRefresh)
                _cachedPricing = null;
        }

        try
        {
            WindowsFunctionsGatewayService.GatewayResponse gatewayResponse =
                await WindowsFunctionsGatewayService.Instance.GetPricingAsync();
            if (gatewayResponse.IsSuccess &&
                gatewayResponse.Payload.ValueKind == JsonValueKind.Object)
            {
                JsonElement payload = gatewayResponse.Payload;
                int basePrice = ReadInt(payload, "basePrice", 0);
                // A missing, non-integer or non-positive basePrice sends control to the fallback
                // below; a string such as "4900" is accepted as 4900.
                if (basePrice > 0)
                {
                    // A salePrice that is 0, missing or unparsable becomes null, so EffectivePrice
                    // stays at basePrice even when isOnSale is true.
                    int salePrice = ReadInt(payload, "salePrice", 0);
                    _cachedPricing = new ConsultationPricing(
                        basePrice,
                        salePrice > 0 ? salePrice : null,
                        ReadDateTime(payload, "saleEndDate"),
                        ReadBool(payload, "isOnSale", false));
                    return _cachedPricing;
                }
            }
        }
        catch (Exception)
        {
            // Fall back to default values if API unavailable.
        }

        // Configuration is reloaded before every fallback, so the current BaseConsultationPrice is
        // used; the (int) cast drops any fraction.
        EmailConfigurationService.Instance.ReloadConfiguration();
        return new ConsultationPricing(
            (int)EmailConfigurationService.Instance.BaseConsultationPrice,
            null,
            null,
            false);
    }

    public async Task<int> GetEffectivePriceAsync(bool forceRefresh = false)
    {
        var pricing = await GetPricingAsync(forceRefresh);
        return pricing.EffectivePrice;
    }

    /// <summary>
    /// Taking the lock keeps this clear from interleaving with the recheck in GetPricingAsync; the
    /// next call then refetches.
    /// </summary>
    public void InvalidateCache()
    {
        lock (_lock)
        {
            _cachedPricing = null;
        }
    }

    /// <summary>
    /// Accepts a JSON number that fits in Int32 or a string int.TryParse reads, so 12 or "12" give
    /// 12, while 12.5, "12.5" or null give defaultValue.
    /// </summary>
    private static int ReadInt(JsonElement payload, string propertyName, int defaultValue)
    {
        if (!payload.TryGetProperty(propertyName, out JsonElement value))
        {
            return defaultValue;
        }

        if (value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out int intValue))
        {
            return intValue;
        }

        if (value.ValueKind == JsonValueKind.String &&
            int.TryParse(value.GetString(), out int parsedInt))
        {
            return parsedInt;
        }

        return defaultValue;
    }

    /// <summary>
    /// Accepts JSON true or false, or a string bool.TryParse reads such as "True"; 1, null and
    /// other values give defaultValue.
    /// </summary>
    private static bool ReadBool(JsonElement payload, string propertyName, bool defaultValue)
    {
        if (!payload.TryGetProperty(propertyName, out JsonElement value))
        {
            return defaultValue;
        }

        if (value.ValueKind == JsonValueKind.True)
        {
            return true;
        }

        if (value.ValueKind == JsonValueKind.False)
        {
            return false;
        }

        if (value.ValueKind == JsonValueKind.String &&
            bool.TryParse(value.GetString(), out bool parsedBool))
        {
            return parsedBool;
        }

        return defaultValue;
    }

    /// <summary>
    /// Only a non-blank string is parsed, using the current culture; RoundtripKind marks a trailing
    /// Z as Utc and converts an offset to Local. Text with neither stays Unspecified. HasActiveSale
    /// compares ticks with UtcNow whatever the Kind.
    /// </summary>
    private static DateTime? ReadDateTime(JsonElement payload, string propertyName)
    {
        if (!payload.TryGetProperty(propertyName, out JsonElement value) ||
            value.ValueKind != JsonValueKind.String)
        {
            return null;
        }

        string? raw = value.GetString();
        if (string.IsNullOrWhiteSpace(raw))
        {
            return null;
        }

        return DateTime.TryParse(raw, null, System.Globalization.DateTimeStyles.RoundtripKind, out DateTime parsed)
            ? parsed
            : null;
    }
}
