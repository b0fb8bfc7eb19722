/*
 * Takes a cashier's ticket from the client-side cart to a stored sale, and later back out through
 * returns and cancellations. CompleteAsync validates lines, discounts and stock. It then writes
 * the sale in one transaction, numbers it, removes any held copy, moves stock and records an audit
 * entry. HoldAsync and ResumeAsync park a cart as a Held sale and reload it, linked through the
 * cart's HeldSaleId. CompleteAsync and HoldAsync use that id to drop the stale held copy.
 * CancelAsync and ReturnAsync both go through ProcessReturnAsync, which uses RefundAmount so
 * partial returns of a line add up to its exact total.
 */
using Microsoft.EntityFrameworkCore;
using ElreRia.Domain;
using ElreRia.Infrastructure;

namespace ElreRia.Application;

/// <summary>
/// L'encaissement. Une vente est toute en mémoire côté client (<see cref="Cart"/>) jusqu'au
/// moment où le caissier valide le paiement : là, <see cref="CompleteAsync"/> est appelée d'un
/// seul tenant — ticket, lignes, stock, mouvements, caisse, numéro, audit.
/// </summary>
public sealed class SaleService : ServiceBase
{
    /// <summary>
    /// Read once per completion; only its BlockOutOfStockSales flag is used here.
    /// </summary>
    private readonly SettingsService _settings;

    public SaleService(IDbContextFactory<ElreRiaDbContext> factory, UserSession session, TimeProvider clock, SettingsService settings) : base(factory, session, clock)
        => _settings = settings;

    public async Task<List<PaymentMethod>> PaymentMethodsAsync()
    {
        await using var db = await DbAsync();
        return await db.PaymentMethods.AsNoTracking().Where(p => p.IsActive).OrderBy(p => p.SortOrder).ToListAsync();
    }

    /// <summary>Encaisser le ticket : tout ou rien, en une transaction.</summary>
    public async Task<Sale> CompleteAsync(SaleRequest req)
    {
        // These checks run before any database access, and quantities must be whole positive
        // numbers, so 2.5 or 0 is rejected.
        var user = Session.Require(Permission.Sales);
        if (req.Lines.Count == 0)
            throw new BusinessException("Le ticket est vide.");
        if (req.Lines.Any(l => l.Quantity <= 0 || l.Quantity != decimal.Truncate(l.Quantity)))
            throw new BusinessException("Quantité invalide sur le ticket.");
        if (req.Lines.Any(l => l.Discount < 0))
            throw new BusinessException("Remise invalide.");
        // The ceiling applies to the summed discount, not per line. With a ceiling of 500, two
        // lines discounted 300 each are refused for a non-owner, while an owner passes with any
        // amount.
        var totalDiscount = req.Lines.Sum(l => l.Discount);
        if (totalDiscount > 0)
        {
            Session.Require(Permission.ApplyDiscount);
            if (!user.IsOwner && totalDiscount > user.MaxDiscount)
                throw new PermissionDeniedException(
                    $"Remise totale ({totalDiscount:N2} DA) supérieure à votre plafond ({user.MaxDiscount:N2} DA).");
        }

        var cfg = await _settings.GetAsync();
        await using var db = await DbAsync();

        // encaisser deux fois le même panier (double-clic, réseau lent) ne vend pas deux fois
        var done = await db.Sales
            .Include(x => x.Lines).Include(x => x.PaymentMethod).Include(x => x.User)
            .FirstOrDefaultAsync(x => x.Guid == req.SaleGuid && x.Status != SaleStatus.Held);
        // A Held row is not a finished sale, so it never short-circuits the checkout. This lookup
        // runs before the transaction starts.
        if (done != null)
            return done;

        // The first session with no ClosedAt is taken, and the sale is attached to it.
        var session = await db.CashSessions.FirstOrDefaultAsync(x => x.ClosedAt == null)
            ?? throw new BusinessException("La caisse n'est pas ouverte. Ouvrez la caisse avant d'encaisser.");
        // An inactive method counts as invalid, matching the list that PaymentMethodsAsync offers.
        var method = await db.PaymentMethods.FirstOrDefaultAsync(m => m.Id == req.PaymentMethodId && m.IsActive)
            ?? throw new BusinessException("Mode de paiement invalide.");

        // If anything below throws before CommitAsync, the transaction is disposed uncommitted, so
        // no sale row, stock movement or audit entry from this call is kept.
        await using var tx = await db.Database.BeginTransactionAsync();

        // Duplicate ids collapse, so a variant scanned on several lines is loaded once and shares
        // one tracked entity for the stock updates.
        var ids = req.Lines.Select(l => l.VariantId).Distinct().ToList();
        var variants = await db.ProductVariants.Include(v => v.Product).ThenInclude(p => p.Category)
            .Include(v => v.Size).Include(v => v.Color).Where(v => ids.Contains(v.Id))
            .ToDictionaryAsync(v => v.Id);

        var sale = new Sale
        {
            Guid = req.SaleGuid, Status = SaleStatus.Completed, CreatedAt = Now, CompletedAt = Now,
            UserId = user.Id, CustomerId = req.CustomerId, CashSessionId = session.Id, PaymentMethodId = method.Id,
        };
        foreach (var l in req.Lines)
        {
            if (!variants.TryGetValue(l.VariantId, out var v)) throw new BusinessException("Article introuvable sur le ticket.");
            var p = v.Product;
            if (!p.IsActive || !v.IsActive) throw new BusinessException($"« {v.FullName} » est désactivé.");
            if (p.Category is { IsActive: false }) throw new BusinessException($"La catégorie de « {p.Name} » est désactivée.");
            // Example: 3 × 1,200.00 with a 150.00 discount gives gross 3,600.00 and LineTotal
            // 3,450.00, and a discount above gross is refused. Price and cost come from the loaded
            // variant, not from the request.
            var gross = Money.Round(l.Quantity * v.Price);
            if (l.Discount > gross) throw new BusinessException($"Remise supérieure au montant de « {v.FullName} ».");
            sale.Lines.Add(new SaleLine
            {
                ProductId = p.Id, VariantId = v.Id, ProductName = p.Name, VariantLabel = v.Label, Barcode = l.Barcode,
                Quantity = l.Quantity, UnitPrice = v.Price, UnitCost = v.Cost, Discount = Money.Round(l.Discount),
                LineTotal = gross - Money.Round(l.Discount),
            });
        }
        // Quantities are summed per variant before comparing with Available. The same article on
        // two lines of 2 against a stock of 3 is refused, even though each line alone fits.
        if (cfg.BlockOutOfStockSales)
            foreach (var g in sale.Lines.GroupBy(x => x.VariantId))
                if (variants[g.Key].Available < g.Sum(x => x.Quantity))
                    throw new BusinessException($"Stock insuffisant pour « {variants[g.Key].FullName} ».");

        // Subtotal sums the per-line rounded gross amounts, so Total equals the sum of the
        // LineTotal values. TotalCost instead rounds once over the whole sum.
        sale.Subtotal = sale.Lines.Sum(x => Money.Round(x.Quantity * x.UnitPrice));
        sale.DiscountTotal = sale.Lines.Sum(x => x.Discount);
        sale.Total = sale.Subtotal - sale.DiscountTotal;
        sale.TotalCost = Money.Round(sale.Lines.Sum(x => x.Quantity * x.UnitCost));
        // For cash, receiving 4,000.00 against a total of 3,450.00 stores 550.00 as change. Other
        // kinds record the exact total and no change.
        if (method.Kind == PaymentKind.Cash)
        {
            if (req.AmountReceived < sale.Total) throw new BusinessException("Montant reçu insuffisant.");
            sale.AmountReceived = req.AmountReceived;
            sale.ChangeGiven = req.AmountReceived - sale.Total;
        }
        else
        {
            sale.AmountReceived = sale.Total; // carte / virement : la somme exacte
        }
        // The number is taken at completion time, so it can differ from what PeekNextNumberAsync
        // showed if another ticket completed in between.
        sale.Number = await db.NextNumberAsync("V", Now);
        db.Sales.Add(sale);
        // The held copy of a resumed ticket is removed in the same save. An id that is no longer
        // Held is ignored.
        if (req.HeldSaleId is { } heldId
            && await db.Sales.FirstOrDefaultAsync(x => x.Id == heldId && x.Status == SaleStatus.Held) is { } held)
            db.Sales.Remove(held);
        // This first save gives the sale its Id, which the stock movements below reference, so
        // they cannot be written before it.
        await db.SaveChangesAsync();

        // One negative movement is written per line, not per variant, at the line's unit cost and
        // tagged with the sale number.
        foreach (var l in sale.Lines)
            db.ApplyStock(variants[l.VariantId], -l.Quantity, StockMovementType.Sale, user.Id, Now, sale.Number, l.UnitCost, sale.Id);
        db.Audit(user.Id, "Vente", $"{sale.Number} — {sale.Total:N2} DA ({method.Name})", Now);
        await db.SaveChangesAsync();
        await tx.CommitAsync();
        // These navigation properties are set by hand so the returned sale carries the method and
        // cashier without another query.
        sale.PaymentMethod = method;
        sale.User = user;
        return sale;
    }

    /// <summary>Le prochain numéro de vente, pour l'afficher avant d'encaisser.</summary>
    public async Task<string> PeekNextNumberAsync()
    {
        await using var db = await DbAsync();
        // Reads the yearly counter without writing it. A counter at 41 yields "V", the year, a
        // dash and 000042, and a missing counter yields 000001.
        var year = $"V{Now.Year}";
        var c = await db.Counters.AsNoTracking().FirstOrDefaultAsync(x => x.Name == year);
        return $"{year}-{(c?.Value ?? 0) + 1:D6}";
    }

    /// <summary>Met un ticket en attente : il disparaît de la vente, on le retrouve plus tard.</summary>
    public async Task<Sale> HoldAsync(Cart cart, string? label)
    {
        var user = Session.Require(Permission.Sales);
        if (cart.IsEmpty) throw new BusinessException("Le ticket est vide.");
        await using var db = await DbAsync();
        await using var tx = await db.Database.BeginTransactionAsync();
        // Holding an already resumed ticket replaces its previous held row instead of adding a
        // second one, and both steps share one transaction.
        if (cart.HeldSaleId is { } oldId)
            await db.Sales.Where(x => x.Id == oldId && x.Status == SaleStatus.Held).ExecuteDeleteAsync();
        // The lines are stored in reverse of the cart's order, and the totals are copied from the
        // cart unchanged. No stock movement, payment or number is involved.
        var sale = new Sale
        {
            Guid = Guid.NewGuid(), Status = SaleStatus.Held, HeldLabel = string.IsNullOrWhiteSpace(label) ? null : label.Trim(),
            CreatedAt = Now, UserId = user.Id, CustomerId = cart.CustomerId,
            Lines = cart.Lines.Reverse().Select(l => new SaleLine
            {
                ProductId = l.ProductId, VariantId = l.VariantId, ProductName = l.Name, VariantLabel = l.VariantLabel,
                Barcode = l.Barcode, Quantity = l.Quantity, UnitPrice = l.UnitPrice, Discount = l.Discount, LineTotal = l.LineTotal,
            }).ToList(),
        };
        sale.Subtotal = cart.Subtotal;
        sale.DiscountTotal = cart.DiscountTotal;
        sale.Total = cart.Total;
        db.Sales.Add(sale);
        await db.SaveChangesAsync();
        await tx.CommitAsync();
        return sale;
    }

    public async Task<List<Sale>> HeldAsync()
    {
        await using var db = await DbAsync();
        return await db.Sales.AsNoTracking().Include(x => x.Lines).Include(x => x.User)
            .Where(x => x.Status == SaleStatus.Held).OrderBy(x => x.Id).ToListAsync();
    }

    /// <summary>Rappelle un ticket en attente dans le panier du caissier.</summary>
    public async Task ResumeAsync(int heldSaleId, Cart cart)
    {
        Session.Require(Permission.Sales);
        await using var db = await DbAsync();
        var held = await db.Sales.AsNoTracking().Include(x => x.Lines)
            .FirstOrDefaultAsync(x => x.Id == heldSaleId && x.Status == SaleStatus.Held)
            ?? throw new BusinessException("Ticket en attente introuvable.");
        var ids = held.Lines.Select(l => l.VariantId).ToList();
        var variants = await db.ProductVariants.AsNoTracking().Include(v => v.Product).Include(v => v.Size).Include(v => v.Color)
            .Where(v => ids.Contains(v.Id)).ToDictionaryAsync(v => v.Id);
        // The cart is emptied first, so resuming discards whatever the cashier had on the ticket.
        cart.Clear();
        foreach (var l in held.Lines)
        {
            // Each line is rebuilt from the current variant rather than from the UnitPrice stored
            // with the held line.
            var line = cart.Add(variants[l.VariantId], l.Quantity, l.Barcode);
            // A stored discount is kept only if it still fits the rebuilt gross. A 500.00 discount
            // is dropped if the line now grosses 400.00.
            if (l.Discount > 0 && l.Discount <= line.Gross) line.Discount = l.Discount;
        }
        // Keeping the held id lets CompleteAsync or HoldAsync remove this row later; until then it
        // stays in the held list.
        cart.HeldSaleId = held.Id;
        cart.CustomerId = held.CustomerId;
    }

    public async Task DeleteHeldAsync(int heldSaleId)
    {
        Session.Require(Permission.Sales);
        await using var db = await DbAsync();
        // Because of the Held filter, the id of a completed or cancelled sale deletes nothing.
        await db.Sales.Where(x => x.Id == heldSaleId && x.Status == SaleStatus.Held).ExecuteDeleteAsync();
    }

    public async Task<List<Sale>> SearchAsync(DateTime from, DateTime to, string? text = null, int? userId = null)
    {
        Session.Require(Permission.SalesHistory);
        await using var db = await DbAsync();
        // The range on CompletedAt is half-open, so consecutive from/to pairs never overlap. Held
        // tickets are excluded.
        var q = db.Sales.AsNoTracking().Include(x => x.User).Include(x => x.PaymentMethod).Include(x => x.Customer)
            .Where(x => x.Status != SaleStatus.Held && x.CompletedAt >= from && x.CompletedAt < to);
        if (userId != null) q = q.Where(x => x.UserId == userId);
        // The trimmed text may appear anywhere inside the sale number.
        if (!string.IsNullOrWhiteSpace(text)) q = q.Where(x => x.Number.Contains(text.Trim()));
        return await q.OrderByDescending(x => x.Id).ToListAsync();
    }

    public async Task<Sale?> GetAsync(int id)
    {
        await using var db = await DbAsync();
        return await db.Sales.AsNoTracking().Include(x => x.Lines).Include(x => x.User).Include(x => x.PaymentMethod)
            .Include(x => x.Customer).Include(x => x.CancelledBy).FirstOrDefaultAsync(x => x.Id == id);
    }

    public async Task<List<Sale>> RecentAsync(int take = 5)
    {
        await using var db = await DbAsync();
        return await db.Sales.AsNoTracking().Include(x => x.Lines).Where(x => x.Status == SaleStatus.Completed)
            .OrderByDescending(x => x.Id).Take(take).ToListAsync();
    }

    public async Task<List<SaleReturn>> ReturnsForSaleAsync(int saleId)
    {
        await using var db = await DbAsync();
        return await db.SaleReturns.AsNoTracking().Include(r => r.Lines).Include(r => r.User)
            .Where(r => r.SaleId == saleId).ToListAsync();
    }

    /// <summary>Compte une réimpression et la trace dans le journal.</summary>
    public async Task<Sale?> MarkReprintAsync(int saleId)
    {
        var user = Session.Require(Permission.Reprint);
        await using var db = await DbAsync();
        // FirstAsync throws for an unknown id.
        var s = await db.Sales.FirstAsync(x => x.Id == saleId);
        s.PrintCount++;
        db.Audit(user.Id, "Réimpression ticket", s.Number, Now);
        await db.SaveChangesAsync();
        // Returns a fresh untracked copy with its related entities loaded.
        return await GetAsync(saleId);
    }

    public async Task MarkPrintedAsync(int saleId)
    {
        await using var db = await DbAsync();
        // Increments in a single UPDATE without loading the row, checking a permission or writing
        // an audit entry. An unknown id changes nothing.
        await db.Sales.Where(x => x.Id == saleId).ExecuteUpdateAsync(u => u.SetProperty(x => x.PrintCount, x => x.PrintCount + 1));
    }

    /// <summary>
    /// Annule une vente complète : les articles reviennent en stock, la caisse reprend
    /// l'argent donné. La vente n'est pas supprimée — elle reste dans l'historique, marquée.
    /// </summary>
    public async Task<SaleReturn> CancelAsync(int saleId, string reason)
    {
        var user = Session.Require(Permission.Cancel);
        if (string.IsNullOrWhiteSpace(reason)) throw new BusinessException("Le motif d'annulation est obligatoire.");
        await using var db = await DbAsync();
        var sale = await db.Sales.Include(x => x.Lines).FirstOrDefaultAsync(x => x.Id == saleId)
            ?? throw new BusinessException("Vente introuvable.");
        if (sale.Status != SaleStatus.Completed) throw new BusinessException("Seule une vente validée peut être annulée.");
        // Only the quantity not yet returned is cancelled, and every line is restocked. A sale
        // already fully returned yields no lines but can still be cancelled.
        var lines = sale.Lines.Where(l => l.Quantity > l.ReturnedQuantity)
            .Select(l => new ReturnRequestLine(l.Id, l.Quantity - l.ReturnedQuantity, true)).ToList();
        // The refund kind follows the original payment method, and a method that is no longer
        // found is treated as cash.
        var kind = (await db.PaymentMethods.FindAsync(sale.PaymentMethodId))?.Kind ?? PaymentKind.Cash;
        return await ProcessReturnAsync(db, user, sale, new ReturnRequest(saleId, lines, ReturnType.Refund, reason, kind), cancel: true);
    }

    /// <summary>Retour / échange partiel — trace séparée dans les retours.</summary>
    public async Task<SaleReturn> ReturnAsync(ReturnRequest req)
    {
        var user = Session.Require(Permission.Returns);
        if (string.IsNullOrWhiteSpace(req.Reason)) throw new BusinessException("Le motif du retour est obligatoire.");
        await using var db = await DbAsync();
        var sale = await db.Sales.Include(x => x.Lines).FirstOrDefaultAsync(x => x.Id == req.SaleId)
            ?? throw new BusinessException("Vente introuvable.");
        if (sale.Status != SaleStatus.Completed) throw new BusinessException("Retour impossible sur une vente non validée ou annulée.");
        return await ProcessReturnAsync(db, user, sale, req, cancel: false);
    }

    /// <summary>
    /// What returning <paramref name="quantity"/> of the line refunds, also shown on the return screen.
    /// </summary>
    public static decimal RefundAmount(SaleLine line, decimal quantity)
    {
        // arrondi au centime sur le cumul rendu : les retours successifs d'une ligne totalisent
        // exactement la ligne, le dernier prend le reliquat
        var refunded = Money.Round(line.LineTotal * line.ReturnedQuantity / line.Quantity);
        // Example: LineTotal 100.00 over 3 units, returned one at a time. The first return gives
        // 33.33. The second gives 66.67 − 33.33 = 33.34. The last takes 100.00 − 66.67 = 33.33,
        // for a total of 100.00.
        return quantity == line.Quantity - line.ReturnedQuantity
            ? line.LineTotal - refunded
            : Money.Round(line.LineTotal * (line.ReturnedQuantity + quantity) / line.Quantity) - refunded;
    }

    private async Task<SaleReturn> ProcessReturnAsync(ElreRiaDbContext db, User user, Sale sale, ReturnRequest req, bool cancel)
    {
        // Lines with zero quantity are dropped; a cancellation may proceed with none.
        var lines = req.Lines.Where(l => l.Quantity > 0).ToList();
        if (lines.Count == 0 && !cancel) throw new BusinessException("Aucun article à retourner.");
        var session = await db.CashSessions.FirstOrDefaultAsync(x => x.ClosedAt == null);
        // An open session is needed only when cash is refunded for at least one line. Otherwise
        // the return keeps a null CashSessionId.
        if (session == null && req.RefundKind == PaymentKind.Cash && lines.Count > 0)
            throw new BusinessException(req.Type == ReturnType.Exchange
                ? "Ouvrez la caisse pour effectuer l'échange."
                : "Ouvrez la caisse pour effectuer un remboursement en espèces.");

        // From here to CommitAsync, the line updates, the return row, the sale's status, the stock
        // movements and the audit entry commit together or not at all.
        await using var tx = await db.Database.BeginTransactionAsync();
        var ret = new SaleReturn
        {
            Number = await db.NextNumberAsync("R", Now), SaleId = sale.Id, Type = req.Type, Reason = req.Reason.Trim(),
            RefundKind = req.RefundKind, UserId = user.Id, CashSessionId = session?.Id, CreatedAt = Now,
        };
        foreach (var rl in lines)
        {
            var saleLine = sale.Lines.FirstOrDefault(x => x.Id == rl.SaleLineId)
                ?? throw new BusinessException("Ligne de vente introuvable.");
            // The remaining quantity reflects earlier iterations, so two request lines naming the
            // same sale line cannot together exceed what was sold.
            if (rl.Quantity > saleLine.Quantity - saleLine.ReturnedQuantity)
                throw new BusinessException($"Quantité retournée supérieure à la quantité restante pour « {saleLine.DisplayName} ».");
            // The amount is computed before ReturnedQuantity grows, because RefundAmount reads the
            // quantity already returned. Swapping the two lines would split the refund wrongly.
            var amount = RefundAmount(saleLine, rl.Quantity);
            saleLine.ReturnedQuantity += rl.Quantity;
            ret.Lines.Add(new SaleReturnLine { SaleLineId = saleLine.Id, VariantId = saleLine.VariantId, Quantity = rl.Quantity, Amount = amount, Restock = rl.Restock });
            ret.RefundAmount += amount;
            // Cost is accumulated only for goods that go back into stock; items kept out are still
            // refunded.
            if (rl.Restock) ret.CostAmount += Money.Round(rl.Quantity * saleLine.UnitCost);
        }
        // The sale row is kept and marked Cancelled, which removes it from RecentAsync and blocks
        // further returns or a second cancellation.
        if (cancel)
        {
            sale.Status = SaleStatus.Cancelled;
            sale.CancelledAt = ret.CreatedAt;
            sale.CancelledById = user.Id;
            sale.CancelReason = req.Reason.Trim();
        }
        db.SaleReturns.Add(ret);
        // This save gives the return its Id, which the stock movements below need.
        await db.SaveChangesAsync();

        // Items not restocked get no movement at all.
        var ids = ret.Lines.Where(l => l.Restock).Select(l => l.VariantId).Distinct().ToList();
        var variants = await db.ProductVariants.Where(v => ids.Contains(v.Id)).ToDictionaryAsync(v => v.Id);
        foreach (var rl in ret.Lines.Where(l => l.Restock))
        {
            // The original unit cost is reused, so stock returns at the value it left with.
            var cost = sale.Lines.First(x => x.Id == rl.SaleLineId).UnitCost;
            // A cancellation logs SaleVoid and a partial return logs SaleReturn, and the reference
            // pairs the return and sale numbers.
            db.ApplyStock(variants[rl.VariantId], rl.Quantity, cancel ? StockMovementType.SaleVoid : StockMovementType.SaleReturn,
                user.Id, Now, $"{ret.Number} ({sale.Number})", cost, sale.Id, null, ret.Id);
        }
        db.Audit(user.Id, cancel ? "Annulation vente" : "Retour", $"{sale.Number} — {ret.RefundAmount:N2} DA — {req.Reason}", Now);
        await db.SaveChangesAsync();
        await tx.CommitAsync();
        return ret;
    }
}
