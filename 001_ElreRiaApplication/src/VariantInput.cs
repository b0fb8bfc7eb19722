/*
 * Describes one product variant to create, with optional price, stock and barcode values.
 */
namespace ElreRia.Application;

public sealed record VariantInput(int SizeId, int? ColorId, string? Barcode = null, decimal? SalePrice = null,
    decimal? PurchasePrice = null, decimal? MinStock = null, decimal InitialQuantity = 0m, bool IsActive = true);
