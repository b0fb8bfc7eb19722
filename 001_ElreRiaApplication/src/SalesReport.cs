/*
 * Holds the shapes of the sales reports and the dashboard. ReportPeriod turns a period kind and
 * the current time into a half-open span of whole days. SalesReport carries the totals and lists
 * for one such span, built from the records above.
 */
using ElreRia.Domain;

namespace ElreRia.Application;

/// <summary>A span of days, From included and To excluded, with its French label.</summary>
public sealed record ReportPeriod(DateTime From, DateTime To, string Label)
{
    /// <summary>
    /// Every span ends at midnight after its last day, so the last day counts in full. A week
    /// starts on Monday: DayOfWeek is 0 on Sunday, so (0 + 6) % 7 = 6 goes back to Monday, and on
    /// Wednesday (3 + 6) % 7 = 2. Last30Days starts 29 days back, so that today makes 30 days. For
    /// any other kind, a missing bound defaults to today; 'to' is included by adding one day, and
    /// the label shows both dates as given.
    /// </summary>
    public static ReportPeriod For(PeriodKind kind, DateTime now, DateTime? from = null, DateTime? to = null)
    {
        var today = now.Date;
        return kind switch
        {
            PeriodKind.Today => new(today, today.AddDays(1), "Aujourd'hui"),
            PeriodKind.Yesterday => new(today.AddDays(-1), today, "Hier"),
            PeriodKind.Week => new(today.AddDays(-(((int)today.DayOfWeek + 6) % 7)), today.AddDays(1), "Cette semaine"),
            PeriodKind.Month => new(new DateTime(today.Year, today.Month, 1), today.AddDays(1), "Ce mois"),
            PeriodKind.Year => new(new DateTime(today.Year, 1, 1), today.AddDays(1), "Cette année"),
            PeriodKind.Last30Days => new(today.AddDays(-29), today.AddDays(1), "30 derniers jours"),
            _ => new((from ?? today).Date, (to ?? today).Date.AddDays(1),
                $"Du {(from ?? today):dd/MM/yyyy} au {(to ?? today):dd/MM/yyyy}"),
        };
    }
}

public sealed record DayPoint(DateTime Day, decimal Revenue);

public sealed record ProductStat(int ProductId, string Name, decimal Quantity, decimal Revenue, decimal Profit);

public sealed record EmployeeStat(string Name, int SalesCount, decimal Revenue, int Cancellations, int Returns);

/// <summary>
/// The figures for one ReportPeriod; the money amounts and counts are filled by the code that
/// builds the report.
/// </summary>
public sealed class SalesReport
{
    public required ReportPeriod Period { get; init; }
    public int SalesCount { get; init; }
    public decimal GrossSales { get; init; }
    public decimal Discounts { get; init; }
    public decimal Refunds { get; init; }
    public decimal NetRevenue { get; init; }
    /// <summary>Null when the reader may not see costs.</summary>
    public decimal? CostOfGoods { get; init; }
    public decimal? GrossProfit { get; init; }
    public decimal AverageTicket { get; init; }
    public decimal Purchases { get; init; }
    public int ReturnsCount { get; init; }
    public int CancellationsCount { get; init; }
    public decimal StockValue { get; init; }
    public IReadOnlyList<DayPoint> Daily { get; init; } = [];
    public IReadOnlyList<ProductStat> TopProducts { get; init; } = [];
    public IReadOnlyList<ProductStat> LeastSold { get; init; } = [];
    public IReadOnlyList<EmployeeStat> Employees { get; init; } = [];
}

public sealed record Dashboard(decimal TodayRevenue, decimal? TodayProfit, decimal? ChangeVsYesterdayPct, int TodaySales,
    bool OwnSalesOnly, IReadOnlyList<DayPoint> Last7Days, IReadOnlyList<Sale> RecentSales);
