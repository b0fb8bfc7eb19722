/*
 * Checks report and dashboard figures over sales spread across two days of a test clock. Returns
 * and cancellations are netted out of revenue, cost and profit, while per-seller lines and
 * dashboard contents depend on the acting user's permissions. Switching users changes who owns
 * each later sale, so the order of logins matters.
 */
using ElreRia.Application;
using ElreRia.Domain;

namespace ElreRia.Tests;

public class ReportTests
{
    [Fact]
    public async Task ReportNetsReturnsAndCancellationsOutOfRevenueProfitDaysAndRankings()
    {
        await using var app = await TestApp.StartAsync();
        var (auth, sales, reports) = (app.Get<AuthService>(), app.Get<SaleService>(), app.Get<ReportService>());
        await app.OwnerAsync();
        var shirt = (await app.ProductAsync("Chemise", 1000, 2500, 10, "S")).Variants[0];
        var jeans = (await app.ProductAsync("Jean", 2000, 4000, 10, "M")).Variants[0];
        await app.ProductAsync("Pull", 500, 1000, 3, "L");
        await app.Get<CashService>().OpenAsync(0);
        var day1 = app.Clock.GetLocalNow().DateTime.Date;
        // The first sale: two shirts at 2500 with a 200 discount.
        var first = await app.SellAsync(null, new SaleRequestLine(shirt.Id, 2, 200));   // 4800, cost 2000

        app.Clock.Advance(TimeSpan.FromDays(1));
        await app.EmployeeAsync(Permission.Sales);
        await app.SellAsync(null, new SaleRequestLine(jeans.Id, 2, 0));                 // 8000, cost 4000
        await auth.LoginAsync("patron", "secret");
        var third = await app.SellAsync(null, new SaleRequestLine(shirt.Id, 1, 0));     // 2500, cancelled
        app.Clock.Step = TimeSpan.FromMilliseconds(1);
        await sales.CancelAsync(third.Id, "Erreur de saisie");
        app.Clock.Step = TimeSpan.Zero;
        await sales.ReturnAsync(new ReturnRequest(first.Id, [new(first.Lines[0].Id, 1, true)], ReturnType.Refund, "Taille"));

        var now = app.Clock.GetLocalNow().DateTime;
        var r = await reports.BuildAsync(ReportPeriod.For(PeriodKind.Last30Days, now));
        // The window runs from 29 days before today up to tomorrow, 30 days in all, with today
        // being the day after day1.
        Assert.Equal((day1.AddDays(-28), day1.AddDays(2)), (r.Period.From, r.Period.To));
        // Gross is 4800 + 8000 + 2500 = 15300. Refunds are 2400 for one of the two discounted
        // shirts plus 2500 for the cancellation, 4900 in all, which leaves 10400 net.
        Assert.Equal((15300m, 4900m, 10400m), (r.GrossSales, r.Refunds, r.NetRevenue));
        // Cost is 2000 + 4000 + 1000 = 7000, less 1000 for the returned shirt and 1000 for the
        // cancelled one, giving 5000. Profit is 10400 − 5000 = 5400.
        Assert.Equal((5000m, 5400m), (r.CostOfGoods, r.GrossProfit));
        Assert.Equal((2, 1, 1), (r.SalesCount, r.ReturnsCount, r.CancellationsCount));
        Assert.Equal(30, r.Daily.Count);
        // The second day has 8000 + 2500 − 2500 − 2400 = 5600. The first day keeps its full 4800.
        Assert.Equal([(day1, 4800m), (day1.AddDays(1), 5600m)], r.Daily.TakeLast(2).Select(d => (d.Day, d.Revenue)));
        Assert.Equal(r.NetRevenue, r.Daily.Sum(d => d.Revenue));
        // Shirts net 1 piece: two were sold and one returned, and the cancelled sale does not
        // count. That piece brings 2400 of revenue, with a profit of 2400 − 1000 = 1400.
        Assert.Equal([("Jean", 2m, 8000m, 4000m), ("Chemise", 1m, 2400m, 1400m)],
            r.TopProducts.Select(p => (p.Name, p.Quantity, p.Revenue, p.Profit)));
        // An article never sold heads the least-sold list with quantity 0.
        Assert.Equal(("Pull", 0m), (r.LeastSold[0].Name, r.LeastSold[0].Quantity));
        // Per-seller revenue is gross: the owner's 4800 plus the cancelled 2500 make 7300 over two
        // sales, with the cancellation counted separately.
        Assert.Equal([("Employé", 1, 8000m, 0), ("Le Patron", 2, 7300m, 1)],
            r.Employees.Select(e => (e.Name, e.SalesCount, e.Revenue, e.Cancellations)));
        // Stock is valued at purchase price: shirts 10 − 3 sold + 1 returned + 1 cancelled = 9,
        // jeans 8, pullovers 3.
        Assert.Equal(9 * 1000m + 8 * 2000m + 3 * 500m, r.StockValue);

        // The return of yesterday's sale counts on the day it was made.
        Assert.Equal(5600m, (await reports.BuildAsync(ReportPeriod.For(PeriodKind.Today, now))).NetRevenue);
        // The custom range covers day1 alone, inclusive, so it shows that day's 4800.
        Assert.Equal(4800m, (await reports.BuildAsync(ReportPeriod.For(PeriodKind.Custom, now, day1, day1))).NetRevenue);
    }

    [Fact]
    public async Task DashboardOfASellerShowsOnlyTheirOwnSalesAndNoProfit()
    {
        await using var app = await TestApp.StartAsync();
        var (auth, reports) = (app.Get<AuthService>(), app.Get<ReportService>());
        await app.OwnerAsync();
        var shirt = (await app.ProductAsync("Chemise", 1000, 2500, 10, "S")).Variants[0];
        await app.Get<CashService>().OpenAsync(0);
        await app.SellAsync(null, new SaleRequestLine(shirt.Id, 1, 0));
        app.Clock.Advance(TimeSpan.FromDays(1));
        await app.SellAsync(null, new SaleRequestLine(shirt.Id, 2, 0));
        // The seller becomes the acting user and makes one sale today.
        var seller = await app.EmployeeAsync(Permission.Sales);
        await app.SellAsync(null, new SaleRequestLine(shirt.Id, 1, 0));

        var mine = await reports.DashboardAsync();
        // A seller sees only their own sale: 2500 today, with no profit and no change against
        // yesterday.
        Assert.Equal((2500m, (decimal?)null, (decimal?)null, 1, true), (mine.TodayRevenue, mine.TodayProfit, mine.ChangeVsYesterdayPct, mine.TodaySales, mine.OwnSalesOnly));
        Assert.Equal(seller.Id, Assert.Single(mine.RecentSales).UserId);
        // The seller's yesterday is 0, since the sale that day was the owner's.
        Assert.Equal([0m, 2500m], mine.Last7Days.TakeLast(2).Select(d => d.Revenue));
        Assert.Equal(7, mine.Last7Days.Count);
        // The Sales permission alone cannot build full reports.
        await Assert.ThrowsAsync<PermissionDeniedException>(() => reports.BuildAsync(ReportPeriod.For(PeriodKind.Today, DateTime.Today)));

        await auth.LoginAsync("patron", "secret");
        var all = await reports.DashboardAsync();
        // Today is 2 × 2500 + 2500 = 7500 against 2500 yesterday, a change of (7500 − 2500) / 2500
        // = 200%. Profit is 7500 − 3 × 1000 = 4500.
        Assert.Equal((7500m, (decimal?)4500m, (decimal?)200m, 2, false), (all.TodayRevenue, all.TodayProfit, all.ChangeVsYesterdayPct, all.TodaySales, all.OwnSalesOnly));
        Assert.Equal(3, all.RecentSales.Count);

        // Reports without the cost right: revenue yes, profit no.
        await app.EmployeeAsync(Permission.ViewReports, name: "analyste");
        var noCost = await reports.DashboardAsync();
        // ViewReports without the cost right shows revenue for all sellers, but profit is null
        // both on the dashboard and in the full report.
        Assert.Equal((7500m, (decimal?)null, false), (noCost.TodayRevenue, noCost.TodayProfit, noCost.OwnSalesOnly));
        Assert.Null((await reports.BuildAsync(ReportPeriod.For(PeriodKind.Today, app.Clock.GetLocalNow().DateTime))).GrossProfit);
    }
}
