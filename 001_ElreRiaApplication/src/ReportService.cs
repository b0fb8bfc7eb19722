/*
 * Builds sales reports and home-dashboard figures from the database through Entity Framework Core.
 * BuildAsync checks the session's permissions and then delegates to BuildInternalAsync.
 * BuildInternalAsync loads sales, returns, products and purchases for one period and aggregates
 * them in memory. DashboardAsync runs that builder three times, for today, yesterday and the last
 * seven days. It then reads the latest sales. Every step opens its own context through DbAsync and
 * disposes it in a finally block.
 */
using Microsoft.EntityFrameworkCore;
using ElreRia.Domain;
using ElreRia.Infrastructure;

namespace ElreRia.Application;

public sealed class ReportService : ServiceBase
{
    public ReportService(IDbContextFactory<ElreRiaDbContext> factory, UserSession session, TimeProvider clock) : base(factory, session, clock) { }

    /// <summary>Rapport complet sur une période. Gestionnaire uniquement.</summary>
    public async Task<SalesReport> BuildAsync(ReportPeriod period)
    {
        // The permission check runs before any context is opened.
        Session.Require(Permission.ViewReports);
        // Without SeeCost, cost of goods and gross profit come back null, and per-product profit
        // is zero.
        var withProfit = Session.Has(Permission.SeeCost);
        return await BuildInternalAsync(period, withProfit);
    }

    /// <summary>
    /// A null userId keeps every seller; a value keeps only that user's sales, and returns on that
    /// user's sales.
    /// </summary>
    private async Task<SalesReport> BuildInternalAsync(ReportPeriod period, bool withProfit, int? userId = null)
    {
        var db = await DbAsync();
        try
        {
            // Every status except Draft passes, so cancelled sales are counted in GrossSales and
            // in the ticket count. The window is half-open: From is inclusive and To is exclusive.
            var salesQuery = db.Sales.AsNoTracking()
                .Include(x => x.User).Include(x => x.Lines)
                .Where(x => x.Status != SaleStatus.Draft
                   && x.CompletedAt >= period.From && x.CompletedAt < period.To);
            if (userId is not null) salesQuery = salesQuery.Where(x => x.UserId == userId);
            var sales = await salesQuery.ToListAsync();

            // Retours de la période : ceux effectués dans la fenêtre (qu'ils soient sur
            // une vente récente ou sur une vieille). Ils sont identifiés par CreatedAt.
            var returnsQuery = db.SaleReturns.AsNoTracking()
                .Include(r => r.User).Include(r => r.Sale)
                .Where(r => r.CreatedAt >= period.From && r.CreatedAt < period.To);
            // Returns are matched on the original sale's seller, not on whoever recorded the
            // return.
            if (userId is not null) returnsQuery = returnsQuery.Where(r => r.Sale!.UserId == userId);
            var returns = await returnsQuery.ToListAsync();

            var grossSales = sales.Sum(x => x.Total);      // total encaissé sur les ventes nettes
            var refundsAmt = returns.Sum(r => r.RefundAmount);
            var netRevenue = grossSales - refundsAmt;      // chiffre d'affaires réel

            var grossCost = sales.Sum(x => x.TotalCost);
            // The cost of returned goods is taken back out, so profit is computed on net sales.
            var costAmt = grossCost - returns.Sum(r => r.CostAmount);

            // CA net par jour : ventes du jour − retours du jour, pour toute la période.
            var daily = new List<DayPoint>();
            // There is one point per calendar day, capped at 400 points, so very long periods are
            // truncated.
            for (var day = period.From.Date; day < period.To && daily.Count < 400; day = day.AddDays(1))
            {
                // The current day is copied into a local so that each lambda compares against a
                // stable value.
                var d = day;
                daily.Add(new DayPoint(d,
                    sales.Where(x => x.CompletedAt!.Value.Date == d).Sum(x => x.Total)
                  - returns.Where(r => r.CreatedAt.Date == d).Sum(r => r.RefundAmount)));
            }

            var lines = sales.SelectMany(x => x.Lines);
            var products = lines.GroupBy(l => l.ProductId).Select(g =>
            {
                var sold = g.Sum(l => l.Quantity - l.ReturnedQuantity);    // net des retours
                // CA du produit = lignes − prorata des retours.
                var rev = g.Sum(l => l.Quantity == 0 ? 0 : l.LineTotal * (l.Quantity - l.ReturnedQuantity) / l.Quantity);
                var cost = g.Sum(l => (l.Quantity - l.ReturnedQuantity) * l.UnitCost);
                // The product name is taken from the first line of the group.
                return new ProductStat(g.Key, g.First().ProductName,
                    sold, Money.Round(rev),
                    withProfit ? Money.Round(rev - cost) : 0);
            }).ToList();

            // Only active products are ranked, so products that were sold but are inactive never
            // appear in LeastSold.
            var allProds = await db.Products.AsNoTracking().Include(p => p.Variants)
                .Where(p => p.IsActive).ToListAsync();
            var soldById = products.ToDictionary(x => x.ProductId);
            // Active products with no sales in the period get a zero stat, so they sort first in
            // the ascending ranking.
            var ranked = allProds.Select(p => soldById.TryGetValue(p.Id, out var v)
                ? v : new ProductStat(p.Id, p.Name, 0, 0, 0))
                .OrderBy(x => x.Quantity).ThenBy(x => x.Name).ToList();
            // Top draws only from products that were sold; least draws from the active catalogue,
            // with ties broken by name.
            var top = products.OrderByDescending(x => x.Quantity).Take(10).ToList();
            var least = ranked.Take(10).ToList();

            // Sellers are grouped by display name, with "?" when the sale has no user. The return
            // count uses the UserId of the group's first sale.
            var employees = sales.GroupBy(x => x.User?.DisplayName ?? "?")
                .Select(g => new EmployeeStat(g.Key, g.Count(), g.Sum(x => x.Total),
                    g.Count(x => x.Status == SaleStatus.Cancelled),
                    returns.Count(r => r.Sale?.UserId == g.First().UserId)))
                .OrderByDescending(x => x.Revenue).ToList();

            // SalesCount counts only Completed sales. AverageTicket divides by all loaded sales:
            // 100 over 4 sales gives 25.
            return new SalesReport
            {
                Period = period,
                SalesCount = sales.Count(x => x.Status == SaleStatus.Completed),
                GrossSales = grossSales,
                Discounts = sales.Sum(x => x.DiscountTotal),
                Refunds = refundsAmt,
                NetRevenue = netRevenue,
                CostOfGoods = withProfit ? costAmt : null,
                GrossProfit = withProfit ? netRevenue - costAmt : null,
                AverageTicket = sales.Count == 0 ? 0 : Money.Round(grossSales / sales.Count),
                Purchases = (await db.Purchases.AsNoTracking()
                    .Where(p => p.Date >= period.From && p.Date < period.To)
                    .Select(p => p.Total).ToListAsync()).Sum(),
                // Retours hors annulations (les annulations sont comptées à part).
                ReturnsCount = returns.Count(r => r.Sale?.CancelledAt != r.CreatedAt),
                CancellationsCount = sales.Count(x => x.Status == SaleStatus.Cancelled),
                StockValue = allProds.Sum(p => p.StockValue),
                Daily = daily,
                TopProducts = top,
                LeastSold = least,
                Employees = employees,
            };
        }
        finally { await db.DisposeAsync(); }
    }

    /// <summary>Chiffres du tableau d'accueil : aujourd'hui, variation vs hier, 5 dernières ventes.</summary>
    public async Task<Dashboard> DashboardAsync()
    {
        // With nobody signed in, no report is built.
        var u = Session.Current
            ?? throw new PermissionDeniedException("Aucun utilisateur connecté.");
        var fullView = u.Has(Permission.ViewReports);
        var withProfit = fullView && u.Has(Permission.SeeCost);
        // Users without ViewReports see only their own figures.
        int? userId = fullView ? null : u.Id;
        var today = await BuildInternalAsync(ReportPeriod.For(PeriodKind.Today, Now), withProfit, userId);
        // Yesterday is the baseline for the change. For example, a net of 120 today against 100
        // yesterday gives 20.0. A zero baseline yields null instead of a division by zero.
        var yesterday = await BuildInternalAsync(ReportPeriod.For(PeriodKind.Yesterday, Now), false, userId);
        // The window runs from six days ago up to midnight tomorrow (exclusive), so today is
        // included.
        var week = await BuildInternalAsync(new ReportPeriod(Now.Date.AddDays(-6), Now.Date.AddDays(1), "7 jours"), false, userId);
        // Variation sur le net : les retours font partie du tableau de bord, et le
        // CA du jour (12 ventes − 3 retours) serait sinon sur-estimé.
        decimal? change = yesterday.NetRevenue == 0 ? null
            : Math.Round((today.NetRevenue - yesterday.NetRevenue) / yesterday.NetRevenue * 100, 1);

        var db = await DbAsync();
        try
        {
            var q = db.Sales.AsNoTracking().Include(x => x.Lines).Where(x => x.Status == SaleStatus.Completed);
            if (userId is not null) q = q.Where(x => x.UserId == userId);
            // Only completed sales are kept; the five with the highest Id are returned.
            var recent = await q.OrderByDescending(x => x.Id).Take(5).ToListAsync();
            // The negated fullView flag tells the dashboard that the figures are limited to the
            // current user.
            return new Dashboard(today.NetRevenue, today.GrossProfit, change,
                today.SalesCount, !fullView, week.Daily, recent);
        }
        finally { await db.DisposeAsync(); }
    }
}
