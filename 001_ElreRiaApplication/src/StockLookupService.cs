/*
 * Read-only stock queries for stock lists and purchase entry. Each method first requires the Stock
 * permission, then opens a short-lived context and returns untracked entities with their related
 * data loaded. Text search is delegated to CatalogService.VariantSearch, so it matches the
 * catalog's own variant search.
 */
using Microsoft.EntityFrameworkCore;
using ElreRia.Domain;
using ElreRia.Infrastructure;

namespace ElreRia.Application;

public sealed class StockLookupService : ServiceBase
{
    public StockLookupService(IDbContextFactory<ElreRiaDbContext> factory, UserSession session, TimeProvider clock) : base(factory, session, clock) { }

    public async Task<List<Product>> StockListAsync()
    {
        Session.Require(Permission.Stock);
        await using var db = await DbAsync();
        // Split query sends separate SQL per included collection instead of one join multiplied by
        // variant, size and color rows; only active products are returned, ordered by name.
        return await db.Products.AsNoTracking().Include(p => p.Category).Include(p => p.Brand)
            .Include(p => p.SizeGrid)
            .Include(p => p.Variants).ThenInclude(v => v.Size)
            .Include(p => p.Variants).ThenInclude(v => v.Color)
            .AsSplitQuery()
            .Where(p => p.IsActive).OrderBy(p => p.Name)
            .ToListAsync();
    }

    public async Task<List<ProductVariant>> SearchForPurchaseAsync(string text, int take = 12)
    {
        Session.Require(Permission.Stock);
        await using var db = await DbAsync();
        return await CatalogService.VariantSearch(db, text, take);
    }

    public async Task<List<ProductVariant>> VariantsAsync(IEnumerable<int> ids)
    {
        Session.Require(Permission.Stock);
        // Duplicate ids are dropped before the list becomes an SQL IN clause; an empty input
        // returns an empty list.
        var list = ids.Distinct().ToList();
        await using var db = await DbAsync();
        return await db.ProductVariants.AsNoTracking().Include(v => v.Product)
            .Include(v => v.Size).Include(v => v.Color)
            .Where(v => list.Contains(v.Id)).ToListAsync();
    }

    /// <summary>Retrouve une déclinaison à partir d'un code-barres ou d'une référence.</summary>
    public async Task<ProductVariant?> FindForPurchaseAsync(string code)
    {
        Session.Require(Permission.Stock);
        code = code.Trim();
        // Blank or whitespace input returns null without touching the database.
        if (code.Length == 0) return null;
        // Barcode is compared as trimmed, SKU in upper case: " ab12 " matches Barcode "ab12" or
        // Sku "AB12".
        var sku = code.ToUpperInvariant();
        await using var db = await DbAsync();
        return await db.ProductVariants.AsNoTracking()
            .Include(v => v.Product).Include(v => v.Size).Include(v => v.Color)
            .FirstOrDefaultAsync(v => v.Barcode == code || v.Sku == sku);
    }

    public async Task<List<Purchase>> SupplierPurchasesAsync(int supplierId)
    {
        Session.Require(Permission.Stock);
        await using var db = await DbAsync();
        // Newest purchases first by id, each with its lines.
        return await db.Purchases.AsNoTracking().Include(p => p.Lines)
            .Where(p => p.SupplierId == supplierId).OrderByDescending(p => p.Id).ToListAsync();
    }
}
