/*
 * Records supplier receipts. CreateAsync checks the lines and loads the variants, then saves a
 * numbered Purchase with its lines and total. In the same transaction it applies stock entries,
 * updates each variant's purchase price, fills in a missing supplier on the product and writes an
 * audit entry. ListAsync returns purchases in a date range. Both methods require the Stock
 * permission.
 */
using ElreRia.Domain;
using ElreRia.Infrastructure;
using Microsoft.EntityFrameworkCore;

namespace ElreRia.Application;

/// <summary>Achat fournisseur : entrée de stock avec mise à jour du prix d'achat.</summary>
public sealed class PurchaseService : ServiceBase
{
    public PurchaseService(IDbContextFactory<ElreRiaDbContext> factory, UserSession session, TimeProvider clock) : base(factory, session, clock) { }

    internal static void ValidateLines(PurchaseRequest req)
    {
        if (req.Lines.Count == 0) throw new BusinessException("La facture ne contient aucun article.");
        // Quantities must be positive whole numbers: 2 passes, while 0, -1 and 1.5 fail.
        if (req.Lines.Any(l => l.Quantity <= 0 || l.Quantity != decimal.Truncate(l.Quantity)))
            throw new BusinessException("Quantité invalide : pièces entières uniquement.");
        if (req.Lines.Any(l => l.UnitCost < 0)) throw new BusinessException("Prix d'achat invalide.");
    }

    internal static Task<Dictionary<int, ProductVariant>> LoadVariantsAsync(ElreRiaDbContext db, IEnumerable<int> ids)
    {
        var list = ids.Distinct().ToList();
        // The entities are tracked, so the stock and cost changes made in CreateAsync are saved.
        // Ids are de-duplicated first, so two lines for the same variant share one entity.
        return db.ProductVariants.Include(v => v.Product).Include(v => v.Size).Include(v => v.Color)
            .Where(v => list.Contains(v.Id)).ToDictionaryAsync(v => v.Id);
    }

    /// <summary>Met à jour le prix d'achat effectif de la variante.</summary>
    internal static void UpdateCost(ProductVariant v, decimal unitCost)
    {
        // An override is stored only when the cost differs from the product's base purchase price.
        // With a product price of 500, a receipt at 500 gives null and one at 550 gives 550.
        v.PurchasePrice = unitCost == v.Product.PurchasePrice ? null : unitCost;
    }

    public async Task<Purchase> CreateAsync(PurchaseRequest req)
    {
        var user = Session.Require(Permission.Stock);
        ValidateLines(req);

        await using var db = await DbAsync();
        // The number, the purchase, the stock movements, the cost changes and the audit entry
        // commit together. A throw before CommitAsync disposes the transaction without committing.
        await using var tx = await db.Database.BeginTransactionAsync();

        var variants = await LoadVariantsAsync(db, req.Lines.Select(l => l.VariantId));
        if (req.Lines.Any(l => !variants.ContainsKey(l.VariantId)))
            throw new BusinessException("Article introuvable sur la facture.");

        var purchase = new Purchase
        {
            Number = await db.NextNumberAsync("A", Now),
            SupplierId = req.SupplierId,
            InvoiceNumber = req.InvoiceNumber?.Trim(),
            Date = req.Date,
            Notes = req.Notes?.Trim(),
            UserId = user.Id,
            CreatedAt = Now,
            Lines = req.Lines.Select(l => new PurchaseLine
            {
                VariantId = l.VariantId, ProductName = variants[l.VariantId].FullName,
                Quantity = l.Quantity, UnitCost = l.UnitCost, LineTotal = Money.Round(l.Quantity * l.UnitCost)
            }).ToList()
        };
        purchase.Total = purchase.Lines.Sum(l => l.LineTotal);
        db.Purchases.Add(purchase);
        // The first save gives purchase.Id, which ApplyStock then receives for each movement.
        await db.SaveChangesAsync();

        foreach (var l in purchase.Lines)
        {
            var v = variants[l.VariantId];
            db.ApplyStock(v, l.Quantity, StockMovementType.Purchase, user.Id, Now, purchase.Number, l.UnitCost, null, purchase.Id, null);
            UpdateCost(v, l.UnitCost);
            // The receipt's supplier is set only on a product that has none; an existing supplier
            // is kept.
            if (req.SupplierId != null) v.Product.SupplierId ??= req.SupplierId;
        }
        db.Audit(user.Id, "Achat", $"{purchase.Number} — {purchase.Total:N2} DA", Now);
        await db.SaveChangesAsync();
        await tx.CommitAsync();
        return purchase;
    }

    /// <summary>Achats d'un intervalle, plus récents d'abord.</summary>
    public async Task<List<Purchase>> ListAsync(DateTime from, DateTime to, int? supplierId = null)
    {
        Session.Require(Permission.Stock);
        await using var db = await DbAsync();
        var q = db.Purchases.AsNoTracking().Include(p => p.Supplier).Include(p => p.User).Include(p => p.Lines)
            .Where(p => p.Date >= from && p.Date < to);
        if (supplierId != null) q = q.Where(p => p.SupplierId == supplierId);
        // Results are ordered by Id, highest first, to put recent purchases first.
        return await q.OrderByDescending(p => p.Id).ToListAsync();
    }
}
