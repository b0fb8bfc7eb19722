/*
 * Prepares label data for printing. VariantsAsync lists a product's active variants, and
 * BuildAsync turns (variant, copies) pairs into one LabelData per copy. BuildAsync reads the shop
 * name and currency from settings once per call. Both methods require the SellAndDiscount
 * permission. The price is copied from each variant when the list is built.
 */
using Microsoft.EntityFrameworkCore;
using ElreRia.Domain;
using ElreRia.Infrastructure;

namespace ElreRia.Application;

/// <summary>Une étiquette prête à imprimer (données, pas de rendu).</summary>
public sealed record LabelData(string ShopName, string Article, string Variant, string? Brand, decimal Price,
    string Currency, string? Barcode);

public sealed class LabelService(
    IDbContextFactory<ElreRiaDbContext> factory,
    UserSession session,
    TimeProvider clock,
    SettingsService settings) : ServiceBase(factory, session, clock)
{
    private readonly SettingsService _settings = settings;

    /// <summary>Variantes d'un produit (pour choisir quoi imprimer).</summary>
    public async Task<List<ProductVariant>> VariantsAsync(int productId)
    {
        Session.Require(Permission.SellAndDiscount);
        await using var db = await DbAsync();
        // Product and Brand are loaded so that, when these variants are passed to BuildAsync, the
        // name and brand lookups don't fall back to "" or null. Results are sorted by colour, then
        // by size.
        return await db.ProductVariants.AsNoTracking()
            .Include(v => v.Product).ThenInclude(p => p.Brand)
            .Include(v => v.Size).Include(v => v.Color)
            .Where(v => v.ProductId == productId && v.IsActive)
            .OrderBy(v => v.Color.SortOrder).ThenBy(v => v.Size.SortOrder)
            .ToListAsync();
    }

    /// <summary>
    /// Construit la liste d'étiquettes à partir de lignes (variante × nombre de copies) :
    /// les prix sont figés au moment de l'impression.
    /// </summary>
    public async Task<List<LabelData>> BuildAsync(IEnumerable<(ProductVariant variant, int copies)> copies)
    {
        Session.Require(Permission.SellAndDiscount);
        var settings = await _settings.GetAsync();
        var labels = new List<LabelData>();
        foreach (var (variant, count) in copies)
        {
            // A count of zero just skips the variant. Only a negative count is rejected.
            if (count < 0)
            {
                throw new BusinessException("Nombre d'étiquettes invalide.");
            }
            for (var i = 0; i < count; i++)
            {
                labels.Add(new LabelData(settings.ShopName, variant.Product?.Name ?? "", variant.Label,
                    variant.Product?.Brand?.Name, variant.Price, settings.Currency, variant.Barcode));
            }
        }
        if (labels.Count == 0)
        {
            throw new BusinessException("Aucune étiquette à imprimer.");
        }
        // The limits are checked after expansion. Two variants with 1200 and 900 copies make 2100
        // labels and fail. Exactly 2000 passes, and an empty input or all-zero counts fail on the
        // check above.
        if (labels.Count > 2000)
        {
            throw new BusinessException(
                "2 000 étiquettes au maximum par impression.");
        }
        return labels;
    }
}
