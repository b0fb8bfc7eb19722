/*
 * Owner-only administrative operations that wipe or rewrite stored records: clearing all trading
 * activity, rewriting or deleting a purchase, deleting products, suppliers and customers, and
 * reversing a manual stock movement. Each method calls Session.RequireOwner, opens a new context
 * through DbAsync, writes an audit entry with the owner's id and the current time, then saves.
 * Most methods run inside a transaction, so bulk ExecuteDelete/ExecuteUpdate statements, which hit
 * the database at once, commit or roll back together with the tracked changes saved later. Stock
 * changes go through db.ApplyStock, and purchase line checks and variant loading are shared with
 * PurchaseService.
 */
using Microsoft.EntityFrameworkCore;
using ElreRia.Domain;
using ElreRia.Infrastructure;

namespace ElreRia.Application;

public sealed class AdminService : ServiceBase
{
    /// <summary>
    /// Used only by ResetActivityAsync to take a backup before anything is deleted.
    /// </summary>
    private readonly BackupService backups;
    public AdminService(IDbContextFactory<ElreRiaDbContext> factory, UserSession session, TimeProvider clock, BackupService backups) : base(factory, session, clock) => this.backups = backups;

    public async Task<string> ResetActivityAsync()
    {
        var owner = Session.RequireOwner();
        // The backup is taken before the context and transaction are opened; if it throws, nothing
        // has been deleted yet.
        var backup = await backups.CreateBackupAsync("avant-remise-a-zero");
        await using var db = await DbAsync();
        await using var tx = await db.Database.BeginTransactionAsync();
        // Line tables are cleared before their headers (return lines, then returns; sale lines,
        // then sales; purchase lines, then purchases). These bulk deletes bypass the change
        // tracker but still run inside the transaction.
        await db.SaleReturnLines.ExecuteDeleteAsync();
        await db.SaleReturns.ExecuteDeleteAsync();
        await db.SaleLines.ExecuteDeleteAsync();
        await db.Sales.ExecuteDeleteAsync();
        await db.PurchaseLines.ExecuteDeleteAsync();
        await db.Purchases.ExecuteDeleteAsync();
        await db.CashExpenses.ExecuteDeleteAsync();
        await db.CashSessions.ExecuteDeleteAsync();
        await db.StockMovements.ExecuteDeleteAsync();
        await db.AuditEntries.ExecuteDeleteAsync();
        await db.Counters.ExecuteDeleteAsync();
        // Products and variants are kept, but every variant's quantity and reserved quantity drop
        // to zero because the movement history behind them is gone.
        await db.ProductVariants.ExecuteUpdateAsync(u => u.SetProperty(v => v.Quantity, 0).SetProperty(v => v.ReservedQuantity, 0));
        // Added after AuditEntries was emptied, so this entry is the only one left in the log.
        // Only the backup's file name is logged.
        db.Audit(owner.Id, "Remise à zéro de l'activité", "Sauvegarde préalable : " + Path.GetFileName(backup), Now);
        await db.SaveChangesAsync();
        await tx.CommitAsync();
        return backup;
    }
    /// <summary>
    /// Stock is rebuilt by reversing every old line and applying every new one. For example, an old
    /// line of 10 units replaced by 6 units of the same variant gives movements of -10 and +6, a
    /// net change of -4.
    /// </summary>
    public async Task<Purchase> UpdatePurchaseAsync(int purchaseId, PurchaseRequest req)
    {
        var owner = Session.RequireOwner(); PurchaseService.ValidateLines(req);
        await using var db = await DbAsync(); await using var tx = await db.Database.BeginTransactionAsync();
        var purchase = await db.Purchases.Include(x => x.Lines).FirstOrDefaultAsync(x => x.Id == purchaseId) ?? throw new BusinessException("Achat introuvable.");
        // Variants are loaded for both old and new lines, so the reversal and the re-application
        // can both look them up in one dictionary.
        var variants = await PurchaseService.LoadVariantsAsync(db, purchase.Lines.Select(l => l.VariantId).Concat(req.Lines.Select(l => l.VariantId)));
        if (req.Lines.Any(l => !variants.ContainsKey(l.VariantId))) throw new BusinessException("Article introuvable sur la facture.");
        foreach (var line in purchase.Lines) db.ApplyStock(variants[line.VariantId], -line.Quantity, StockMovementType.Correction, owner.Id, Now, "Modification achat " + purchase.Number + " (ancienne ligne)", line.UnitCost, purchaseId: purchase.Id);
        db.PurchaseLines.RemoveRange(purchase.Lines);
        // Each line total is rounded on its own with Money.Round, and the purchase total is the
        // sum of these rounded values.
        purchase.Lines = [.. req.Lines.Select(l => new PurchaseLine { VariantId = l.VariantId, ProductName = variants[l.VariantId].FullName, Quantity = l.Quantity, UnitCost = l.UnitCost, LineTotal = Money.Round(l.Quantity * l.UnitCost) })];
        foreach (var line in purchase.Lines)
        {
            var variant = variants[line.VariantId];
            db.ApplyStock(variant, line.Quantity, StockMovementType.Purchase, owner.Id, Now, purchase.Number + " (modifié)", line.UnitCost, purchaseId: purchase.Id);
            // The variant's cost is updated from the new lines only, in line order.
            PurchaseService.UpdateCost(variant, line.UnitCost);
        }
        // The purchase number stays the same; the optional text fields are trimmed when present.
        purchase.SupplierId = req.SupplierId; purchase.InvoiceNumber = req.InvoiceNumber?.Trim(); purchase.Date = req.Date; purchase.Notes = req.Notes?.Trim(); purchase.Total = purchase.Lines.Sum(l => l.LineTotal);
        db.Audit(owner.Id, "Modification achat", $"{purchase.Number} — nouveau total {purchase.Total:N2} DA", Now); await db.SaveChangesAsync(); await tx.CommitAsync(); return purchase;
    }
    public async Task DeletePurchaseAsync(int purchaseId)
    {
        var owner = Session.RequireOwner();
        await using var db = await DbAsync(); await using var tx = await db.Database.BeginTransactionAsync();
        var purchase = await db.Purchases.Include(x => x.Lines).FirstOrDefaultAsync(x => x.Id == purchaseId) ?? throw new BusinessException("Achat introuvable.");
        var variants = await PurchaseService.LoadVariantsAsync(db, purchase.Lines.Select(l => l.VariantId));
        // Each line's quantity is taken back out of stock as a Correction. These movements are not
        // linked to the purchase id.
        foreach (var line in purchase.Lines) db.ApplyStock(variants[line.VariantId], -line.Quantity, StockMovementType.Correction, owner.Id, Now, "Suppression achat " + purchase.Number, line.UnitCost);
        db.Purchases.Remove(purchase); db.Audit(owner.Id, "Suppression achat", $"{purchase.Number} — {purchase.Total:N2} DA", Now); await db.SaveChangesAsync(); await tx.CommitAsync();
    }
    public async Task DeleteProductAsync(int productId)
    {
        var owner = Session.RequireOwner(); await using var db = await DbAsync();
        // Runs before the transaction starts. Any sale line or purchase line that refers to the
        // product blocks the delete.
        var used = await db.SaleLines.AnyAsync(l => l.ProductId == productId) || await db.PurchaseLines.AnyAsync(l => l.Variant.ProductId == productId);
        if (used) throw new BusinessException("Cet article a déjà des ventes ou des achats : désactivez-le pour conserver l'historique.");
        await using var tx = await db.Database.BeginTransactionAsync();
        var product = await db.Products.FirstOrDefaultAsync(x => x.Id == productId) ?? throw new BusinessException("Article introuvable.");
        // The product's stock movements are bulk-deleted before the product itself is removed.
        await db.StockMovements.Where(m => m.Variant.ProductId == productId).ExecuteDeleteAsync();
        db.Products.Remove(product); db.Audit(owner.Id, "Suppression article", product.Name, Now); await db.SaveChangesAsync(); await tx.CommitAsync();
    }
    public async Task DeleteSupplierAsync(int supplierId)
    {
        var owner = Session.RequireOwner(); await using var db = await DbAsync();
        if (await db.Purchases.AnyAsync(p => p.SupplierId == supplierId)) throw new BusinessException("Ce fournisseur a des achats enregistrés : désactivez-le plutôt.");
        var s = await db.Suppliers.FirstOrDefaultAsync(x => x.Id == supplierId) ?? throw new BusinessException("Fournisseur introuvable.");
        // Products that pointed to this supplier are set to no supplier. This bulk update runs at
        // once, before the supplier removal is saved.
        await db.Products.Where(p => p.SupplierId == supplierId).ExecuteUpdateAsync(u => u.SetProperty(p => p.SupplierId, (int?)null));
        db.Suppliers.Remove(s); db.Audit(owner.Id, "Suppression fournisseur", s.Name, Now); await db.SaveChangesAsync();
    }
    public async Task DeleteCustomerAsync(int customerId)
    {
        var owner = Session.RequireOwner();
        await using var db = await DbAsync();
        // A customer with any recorded sale cannot be deleted.
        if (await db.Sales.AnyAsync(x => x.CustomerId == customerId))
            throw new BusinessException("Ce client a des ventes enregistrées : désactivez-le plutôt.");

        var c = await db.Customers.FirstOrDefaultAsync(x => x.Id == customerId)
            ?? throw new BusinessException("Client introuvable.");
        db.Customers.Remove(c);
        db.Audit(owner.Id, "Suppression client", c.Name, Now);
        await db.SaveChangesAsync();
    }
    /// <summary>
    /// Only manual movements can be reversed. Movements tied to a sale, return or purchase are
    /// refused and must be handled from their source.
    /// </summary>
    public async Task ReverseStockMovementAsync(int movementId)
    {
        var owner = Session.RequireOwner(); await using var db = await DbAsync(); await using var tx = await db.Database.BeginTransactionAsync();
        var m = await db.StockMovements.FirstOrDefaultAsync(x => x.Id == movementId) ?? throw new BusinessException("Mouvement introuvable.");
        if (m.SaleId is not null || m.ReturnId is not null) throw new BusinessException("Ce mouvement vient d'une vente ou d'un retour : utilisez l'annulation ou le retour depuis l'historique.");
        if (m.PurchaseId is not null) throw new BusinessException("Ce mouvement vient d'un achat : modifiez ou supprimez l'achat.");
        // A reversal is detected by its reason text. For example, movement #42 of +5 produces a
        // Correction of -5 with reason "Annulation du mouvement #42"; a second call finds that
        // reason on the same variant and throws.
        if (await db.StockMovements.AnyAsync(x => x.VariantId == m.VariantId && x.Reason == $"Annulation du mouvement #{m.Id}")) throw new BusinessException("Ce mouvement a déjà été annulé.");
        // The variant is loaded with its product, size and color before its FullName goes into the
        // audit text.
        var v = await db.ProductVariants.Include(x => x.Product).Include(x => x.Size).Include(x => x.Color).FirstAsync(x => x.Id == m.VariantId);
        db.ApplyStock(v, -m.Quantity, StockMovementType.Correction, owner.Id, Now, $"Annulation du mouvement #{m.Id}", m.UnitCost);
        // The signed format shows the reversal's direction: an original of 5 prints "-5", and an
        // original of -2.5 prints "+2.5".
        db.Audit(owner.Id, "Annulation mouvement de stock", $"#{m.Id} {v.FullName} {-m.Quantity:+0.###;-0.###}", Now); await db.SaveChangesAsync(); await tx.CommitAsync();
    }
}
