/*
 * Builds a sales report for a chosen period and exports it as a PDF or Excel file. Changing the
 * period kind always reloads, while changing a custom date reloads only when the kind is Custom.
 * LoadAsync sets Report and fills DailyValues and DailyLabels from the same daily list, so the two
 * stay index-aligned for the sparkline. Export uses whatever Report is current, asks for a save
 * path, builds the summary and the tables, and writes the file on a worker thread inside RunAsync
 * with a confirmation message.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ElreRia.Application;
using ElreRia.Desktop.Services;
using ElreRia.Domain;

namespace ElreRia.Desktop.ViewModels
{
    /// <summary>Sales reports with a chosen period and export.</summary>
    [RequiresPermission(Permission.ViewReports)]
    public sealed partial class ReportsViewModel : ViewModelBase, INavigable
    {
        /// <summary>
        /// Used for day labels and for counts, so they follow French formatting whatever the
        /// machine culture is.
        /// </summary>
        private static readonly CultureInfo Fr = CultureInfo.GetCultureInfo("fr-FR");

        private readonly ReportService _reports;
        private readonly SettingsService _settings;

        [ObservableProperty]
        private PeriodKind _kind;

        [ObservableProperty]
        private DateTime? _customFrom;

        [ObservableProperty]
        private DateTime? _customTo;

        [ObservableProperty]
        private SalesReport? _report;

        /// <summary>Daily revenues for the sparkline.</summary>
        [ObservableProperty]
        private IReadOnlyList<decimal> _dailyValues;

        /// <summary>Daily labels for the tooltips of the sparkline.</summary>
        [ObservableProperty]
        private IReadOnlyList<string> _dailyLabels;

        public ReportsViewModel(ReportService reports, SettingsService settings)
        {
            _reports = reports;
            _settings = settings;
            // Writing the fields directly skips the change handlers, so the constructor triggers
            // no load; the first load comes from OnNavigatedToAsync.
            _kind = PeriodKind.Last30Days;
            // The custom range starts filled in with the last 30 days, so switching to Custom
            // already has a usable range.
            _customFrom = DateTime.Today.AddDays(-30);
            _customTo = DateTime.Today;
            _dailyValues = Array.Empty<decimal>();
            _dailyLabels = Array.Empty<string>();
        }

        public bool IsCustom => Kind == PeriodKind.Custom;

        /// <summary>The report carries profit only for a reader who may see costs.</summary>
        public bool ShowProfit => Report?.GrossProfit is not null;

        public Task OnNavigatedToAsync(object? parameter) => LoadAsync();

        partial void OnKindChanged(PeriodKind value)
        {
            // IsCustom is computed from Kind, so its change must be raised by hand.
            OnPropertyChanged(nameof(IsCustom));
            // The load is started without being awaited.
            _ = LoadAsync();
        }

        partial void OnCustomFromChanged(DateTime? value)
        {
            // Other period kinds ignore the custom dates, so editing them reloads nothing.
            if (IsCustom) _ = LoadAsync();
        }

        partial void OnCustomToChanged(DateTime? value)
        {
            if (IsCustom) _ = LoadAsync();
        }

        [RelayCommand]
        private Task LoadAsync()
            => RunAsync(async () =>
            {
                // A lifted comparison with a null date is false, so a missing date gets past this
                // check and is passed on to ReportPeriod.For.
                if (IsCustom && CustomFrom > CustomTo)
                    throw new BusinessException("La date de début doit précéder la date de fin.");

                // DateTime.Now is the reference from which ReportPeriod.For derives the period.
                var report = await _reports.BuildAsync(ReportPeriod.For(Kind, DateTime.Now, CustomFrom, CustomTo));
                Report = report;
                DailyValues = report.Daily.Select(d => d.Revenue).ToList();
                // A week or less is labelled with the weekday and day number; a longer span such
                // as 30 days uses day/month to keep labels short.
                string fmt = report.Daily.Count <= 7 ? "ddd dd" : "dd/MM";
                DailyLabels = report.Daily.Select(d => d.Day.ToString(fmt, Fr)).ToList();
                // ShowProfit depends on Report and is not raised on its own, so it is raised after
                // Report is replaced.
                OnPropertyChanged(nameof(ShowProfit));
            });

        [RelayCommand]
        private Task ExportExcelAsync() => ExportAsync(pdf: false);

        [RelayCommand]
        private Task ExportPdfAsync() => ExportAsync(pdf: true);

        private async Task ExportAsync(bool pdf)
        {
            var report = Report;
            // Nothing to export until a load has succeeded.
            if (report is null) return;

            // The file name shows the day before Period.To as the last day of the range.
            string name = $"Rapport {report.Period.From:yyyy-MM-dd} au {report.Period.To.AddDays(-1):yyyy-MM-dd}";
            string? path = pdf
                ? Dialogs.SaveFile("Document PDF (*.pdf)|*.pdf", name + ".pdf")
                : Dialogs.SaveFile("Classeur Excel (*.xlsx)|*.xlsx", name + ".xlsx");
            // A cancelled dialog ends the export silently.
            if (path is null) return;

            await RunAsync(async () =>
            {
                string title = "Rapport des ventes — " + report.Period.Label;
                var summary = Summary(report);
                var sections = Sections(report);
                string shop = (await _settings.GetAsync()).ShopName;
                // Only the file writing moves to a worker thread; the data is gathered beforehand.
                await Task.Run(() =>
                {
                    // The shop name is passed only to the PDF export.
                    if (pdf) ExportService.ToPdf(path, shop, title, summary, sections);
                    else ExportService.ToExcel(path, title, summary, sections);
                });
            }, "Rapport exporté.");
        }

        /// <summary>The report's tables for export; amounts stay numbers so a workbook can sum them.</summary>
        private static List<ExportService.Section> Sections(SalesReport r)
        {
            // One flag decides both the profit header and the profit cell, so every product row
            // has as many cells as its headers.
            bool profit = r.GrossProfit is not null;
            var productHeaders = new List<string> { "Article", "Quantité", "Chiffre d'affaires (DA)" };
            if (profit) productHeaders.Add("Bénéfice (DA)");
            List<IReadOnlyList<object?>> Products(IEnumerable<ProductStat> stats) => stats
                .Select(p => (IReadOnlyList<object?>)(profit
                    ? [p.Name, p.Quantity, p.Revenue, p.Profit]
                    : [p.Name, p.Quantity, p.Revenue])).ToList();
            // Four tables in a fixed order: per day, best sellers, least sold, employees.
            return
            [
                new("Ventes par jour", ["Jour", "Chiffre d'affaires (DA)"],
                    r.Daily.Select(d => (IReadOnlyList<object?>)[d.Day.ToString("dd/MM/yyyy"), d.Revenue]).ToList()),
                new("Meilleures ventes", productHeaders, Products(r.TopProducts)),
                new("Moins vendus", productHeaders, Products(r.LeastSold)),
                new("Employés", ["Employé", "Ventes", "Chiffre d'affaires (DA)", "Annulations", "Retours"],
                    r.Employees.Select(e => (IReadOnlyList<object?>)[e.Name, e.SalesCount, e.Revenue, e.Cancellations, e.Returns]).ToList()),
            ];
        }

        private static List<(string Label, string Value)> Summary(SalesReport r)
        {
            var summary = new List<(string, string)>
            {
                ("Période", r.Period.Label),
                ("Chiffre d'affaires net", Money.Format(r.NetRevenue, "DA")),
                ("Ventes brutes", Money.Format(r.GrossSales, "DA")),
                ("Nombre de ventes", r.SalesCount.ToString(Fr)),
                ("Panier moyen", Money.Format(r.AverageTicket, "DA")),
                ("Remises", Money.Format(r.Discounts, "DA")),
                ("Remboursements", Money.Format(r.Refunds, "DA"))
            };
            // Profit and cost of goods appear only when the report carries them.
            if (r.GrossProfit is { } profit) summary.Add(("Bénéfice brut", Money.Format(profit, "DA")));
            if (r.CostOfGoods is { } cogs) summary.Add(("Coût des marchandises", Money.Format(cogs, "DA")));
            summary.Add(("Achats", Money.Format(r.Purchases, "DA")));
            summary.Add(("Retours", r.ReturnsCount.ToString(Fr)));
            summary.Add(("Annulations", r.CancellationsCount.ToString(Fr)));
            summary.Add(("Valeur du stock", Money.Format(r.StockValue, "DA")));
            return summary;
        }
    }
}
