/*
 * Prices a consultation: SalePrice is used only when set, IsOnSale holds and any SaleEndDate lies
 * after UtcNow.
 */
using System;

namespace QuadeLia.Services;

public record ConsultationPricing(
    int BasePrice,
    int? SalePrice,
    DateTime? SaleEndDate,
    bool IsOnSale)
{
    public int EffectivePrice => HasActiveSale && SalePrice.HasValue ? SalePrice.Value : BasePrice;

    public bool HasActiveSale => IsOnSale && 
        (!SaleEndDate.HasValue || DateTime.UtcNow < SaleEndDate.Value);
}
