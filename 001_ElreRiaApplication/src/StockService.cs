/*
 * Manages product-variant stock. AdjustAsync turns a requested operation into a signed quantity
 * change and records it with ApplyStock and an audit entry inside one transaction. HistoryAsync,
 * AlertsAsync and StockValueAsync only read data. Each method opens its own context from DbAsync
 * and disposes it on return. AlertsAsync and StockValueAsync perform no permission check here.
 */
using Microsoft.EntityFrameworkCore;
using ElreRia.Domain;
using ElreRia.Infrastructure;

namespace ElreRia.Application;

public sealed class StockService(IDbContextFactory<ElreRiaDbContext> factory, UserSession session, TimeProvider clock, SettingsService settings) : ServiceBase(factory, session, clock)
{
    private readonly SettingsService _settings = settings;

    /// <summary>Ajustement de stock avec mouvement tracé (+entrée, -sortie, ±correction) : toute modification de stock = mouvement. MAJ quantité + StockMovement ; permission Stock.</summary>
    public async Task<StockMovement> AdjustAsync(int variantId, StockOperation op, decimal quantity, string reason)
    {
        var user = Session.Require(Permission.Stock);
        Whole(quantity, "Quantité");
        // Exit, Correction and Inventory need a non-blank reason. Entry may pass null, which is
        // why the reason is trimmed with ?. when it is stored.
        if (op is StockOperation.Exit or StockOperation.Correction or StockOperation.Inventory && string.IsNullOrWhiteSpace(reason)) throw new BusinessException("Le motif est obligatoire.");
        await using var db = await DbAsync();
        // The variant read, the stock change and the audit row share this transaction. If anything
        // throws before CommitAsync, disposing tx rolls the work back.
        await using var tx = await db.Database.BeginTransactionAsync();
        var variant = await db.ProductVariants.Include(x => x.Product).Include(x => x.Size).Include(x => x.Color).FirstOrDefaultAsync(x => x.Id == variantId)
            ?? throw new BusinessException("Variante introuvable.");
        // Converts the operation into a signed delta. Entry and Exit need a positive quantity, and
        // Exit is negated. Correction takes any nonzero signed value. Inventory takes a counted
        // quantity and subtracts current stock, so counting 7 with 10 on hand gives -3. Any other
        // case throws, including an Entry of 0.
        var (delta, type) = op switch
        {
            StockOperation.Entry when quantity > 0 => (quantity, StockMovementType.AdjustmentIn),
            StockOperation.Exit when quantity > 0 => (-quantity, StockMovementType.AdjustmentOut),
            StockOperation.Correction when quantity != 0 => (quantity, StockMovementType.Correction),
            StockOperation.Inventory when quantity >= 0 => (quantity - variant.Quantity, StockMovementType.Inventory),
            _ => throw new BusinessException("Quantité invalide.")
        };
        var movement = db.ApplyStock(variant, delta, type, user.Id, Now, reason?.Trim());
        // The format shows an explicit sign and up to three decimals: 3 gives "+3", -2.5 gives
        // "-2.5" and 0 gives "+0".
        db.Audit(user.Id, $"Stock : {type}", $"{variant.FullName} {delta:+0.###;-0.###}", Now);
        // Changes must be saved before the commit, or the transaction would commit nothing.
        await db.SaveChangesAsync();
        await tx.CommitAsync();
        return movement;
    }

    /// <summary>Mouvements de stock (historique complet).</summary>
    public async Task<List<StockMovement>> HistoryAsync(int? variantId = null, DateTime? from = null, DateTime? to = null, int take = 1000, int? productId = null)
    {
        Session.Require(Permission.ViewReports);
        await using var db = await DbAsync();
        var q = db.StockMovements.AsNoTracking().Include(m => m.Variant).ThenInclude(v => v.Product).Include(m => m.Variant).ThenInclude(v => v.Size)
            .Include(m => m.Variant).ThenInclude(v => v.Color).Include(m => m.User).AsQueryable();
        // The filters are optional and combine with AND. The lower bound is inclusive and the
        // upper bound is exclusive.
        if (variantId is { } vid) q = q.Where(m => m.VariantId == vid);
        if (productId is { } pid) q = q.Where(m => m.Variant.ProductId == pid);
        if (from is { } fd) q = q.Where(m => m.CreatedAt >= fd);
        if (to is { } td) q = q.Where(m => m.CreatedAt < td);
        // Orders newest first by Id rather than by CreatedAt, and returns at most `take` rows
        // (1000 by default).
        return await q.OrderByDescending(m => m.Id).Take(take).ToListAsync();
    }

    /// <summary>Produits en Faible/Rupture (si alertes activées), triés rupture d'abord.</summary>
    public async Task<List<StockAlert>> AlertsAsync()
    {
        // When alerts are disabled, the method returns an empty list without opening the database.
        if (!(await _settings.GetAsync()).LowStockAlerts) return [];
        await using var db = await DbAsync();
        var variants = await db.ProductVariants.AsNoTracking().Include(v => v.Product).ThenInclude(p => p.Category)
            .Include(v => v.Size).Include(v => v.Color).Where(v => v.IsActive && v.Product.IsActive).ToListAsync();
        // Filtering and sorting run in memory after every active variant has loaded. Out-of-stock
        // variants come first, then low-stock ones, each ordered by product name.
        return variants.Where(v => v.State != StockState.InStock)
            .OrderBy(v => v.State == StockState.OutOfStock ? 0 : 1).ThenBy(v => v.Product.Name)
            .Select(v => new StockAlert(v, v.State == StockState.OutOfStock ? "Rupture" : "Faible",
                v.State == StockState.OutOfStock ? "Rupture de stock" : $"Stock faible ({v.Quantity:0.###} ≤ {v.Min:0.###})")).ToList();
    }

    /// <summary>Valeur totale du stock (Σ quantité × prix d'achat), pour le tableau de bord et les rapports.</summary>
    public async Task<decimal> StockValueAsync()
    {
        await using var db = await DbAsync();
        // Only positive quantities of active variants of active products count. An empty list sums
        // to 0.
        var list = await db.ProductVariants.AsNoTracking().Include(v => v.Product).Where(v => v.IsActive && v.Product.IsActive && v.Quantity > 0).ToListAsync();
        return list.Sum(v => v.StockValue);
    }
}
