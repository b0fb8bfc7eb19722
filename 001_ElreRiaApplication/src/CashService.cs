/*
 * Runs the single cash-register session: opening it with a float, recording expenses against it,
 * summarizing its takings and closing it against a counted amount. OpenAsync refuses to start a
 * session while one with a null ClosedAt exists, and the expense and close operations look that
 * open session up. SummaryAsync totals sales by payment kind, cash refunds and expenses.
 * CloseAsync copies those totals onto the session row along with the counted cash and the
 * difference. Each change requires the CashManage permission and writes an audit entry in the same
 * save.
 */
using Microsoft.EntityFrameworkCore;
using ElreRia.Domain;
using ElreRia.Infrastructure;

namespace ElreRia.Application;

public sealed record CashSummary(CashSession Session, decimal CashSales, decimal CardSales, decimal OtherSales,
    decimal Refunds, decimal Expenses, int SaleCount)
{
    /// <summary>
    /// Only cash movements count, so card and other sales are left out. For example, a float of 100
    /// plus 500 in cash sales, minus 30 in refunds and 20 in expenses, gives 550.
    /// </summary>
    public decimal ExpectedCash => Session.OpeningFloat + CashSales - Refunds - Expenses;
}

public sealed class CashService(IDbContextFactory<ElreRiaDbContext> factory, UserSession session, TimeProvider clock) : ServiceBase(factory, session, clock)
{
    public async Task<CashSession?> CurrentAsync()
    {
        await using var db = await DbAsync();
        // Returns null when no session is open. No permission is required.
        return await db.CashSessions.AsNoTracking().Include(x => x.OpenedBy).FirstOrDefaultAsync(x => x.ClosedAt == null);
    }

    public async Task<CashSession> OpenAsync(decimal openingFloat)
    {
        var user = Session.Require(Permission.CashManage);
        NonNegative(openingFloat, "Fonds initial");
        await using var db = await DbAsync();
        // Keeps at most one session open, which the lookups by ClosedAt == null elsewhere rely on.
        if (await db.CashSessions.AnyAsync(x => x.ClosedAt == null))
            throw new BusinessException("Une caisse est déjà ouverte.");
        var cs = new CashSession { OpenedAt = Now, OpenedById = user.Id, OpeningFloat = openingFloat };
        db.CashSessions.Add(cs);
        db.Audit(user.Id, "Ouverture caisse", $"Fonds {openingFloat:N2} DA", Now);
        await db.SaveChangesAsync();
        return cs;
    }

    public async Task<CashExpense> AddExpenseAsync(decimal amount, string reason)
    {
        var user = Session.Require(Permission.CashManage);
        if (amount <= 0) throw new BusinessException("Montant invalide.");
        await using var db = await DbAsync();
        var cs = await db.CashSessions.FirstOrDefaultAsync(x => x.ClosedAt == null)
                 ?? throw new BusinessException("Aucune caisse ouverte.");
        var e = new CashExpense { CashSessionId = cs.Id, Amount = amount, Reason = Required(reason, "Motif"), UserId = user.Id, CreatedAt = Now };
        db.CashExpenses.Add(e);
        db.Audit(user.Id, "Dépense caisse", $"{amount:N2} DA — {reason}", Now);
        await db.SaveChangesAsync();
        return e;
    }

    public async Task<CashSummary> SummaryAsync(int sessionId)
    {
        await using var db = await DbAsync();
        // FirstAsync throws if the session id does not exist.
        var cs = await db.CashSessions.AsNoTracking().Include(x => x.OpenedBy).Include(x => x.ClosedBy).Include(x => x.ExpensesList)
            .FirstAsync(x => x.Id == sessionId);
        // Cancelled sales stay in: their cash came in, and the cancellation's refund takes it back out.
        var sales = await db.Sales.AsNoTracking().Include(x => x.PaymentMethod)
            .Where(x => x.CashSessionId == sessionId).ToListAsync();
        // Sales with no payment method, or one of an unlisted kind, still count in SaleCount but
        // fall in no bucket.
        decimal Sum(PaymentKind k) => sales.Where(x => x.PaymentMethod?.Kind == k).Sum(x => x.Total);
        // Only refunds paid out in cash are counted, because those are the ones that leave the
        // drawer.
        var refundCash = await db.SaleReturns.AsNoTracking()
            .Where(r => r.CashSessionId == sessionId && r.RefundKind == PaymentKind.Cash)
            .Select(r => r.RefundAmount).ToListAsync();
        return new CashSummary(cs, Sum(PaymentKind.Cash), Sum(PaymentKind.Card), Sum(PaymentKind.Other), refundCash.Sum(), cs.ExpensesList.Sum(e => e.Amount), sales.Count);
    }

    public async Task<CashSummary> CloseAsync(decimal countedCash, string? notes)
    {
        var user = Session.Require(Permission.CashManage);
        NonNegative(countedCash, "Montant compté");
        await using var db = await DbAsync();
        var cs = await db.CashSessions.FirstOrDefaultAsync(x => x.ClosedAt == null)
                 ?? throw new BusinessException("Aucune caisse ouverte.");
        // Runs on its own context, so it totals the saved rows before this session's closing
        // fields are set.
        var sum = await SummaryAsync(cs.Id);
        cs.ClosedAt = Now;
        cs.ClosedById = user.Id;
        cs.CashSales = sum.CashSales;
        cs.CardSales = sum.CardSales;
        cs.OtherSales = sum.OtherSales;
        cs.Refunds = sum.Refunds;
        cs.Expenses = sum.Expenses;
        cs.ExpectedCash = sum.ExpectedCash;
        cs.CountedCash = countedCash;
        // A positive value is a surplus. For example, 560 counted against 550 expected gives 10.
        cs.Difference = countedCash - sum.ExpectedCash;
        cs.Notes = notes?.Trim();
        db.Audit(user.Id, "Clôture caisse", $"Théorique {sum.ExpectedCash:N2} / compté {countedCash:N2} / écart {cs.Difference:N2}", Now);
        await db.SaveChangesAsync();
        // Re-reads the session after saving so the returned summary carries the stored closing
        // values and ClosedBy.
        return await SummaryAsync(cs.Id);
    }

    public async Task<List<CashSession>> HistoryAsync(int take = 60)
    {
        Session.Require(Permission.CashManage);
        await using var db = await DbAsync();
        // Newest sessions come first by Id, and at most take rows are returned.
        return await db.CashSessions.AsNoTracking().Include(x => x.OpenedBy).Include(x => x.ClosedBy).OrderByDescending(x => x.Id).Take(take).ToListAsync();
    }
}
