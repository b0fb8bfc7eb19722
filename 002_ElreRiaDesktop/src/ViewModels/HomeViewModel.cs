/*
 * Builds the home screen's state: a greeting, the top-level category tiles not hidden in settings,
 * today's sales figures with a seven-day revenue series and recent sales, and stock alert counts
 * by kind. Everything is loaded in OnNavigatedToAsync, one step after another, each step awaited.
 * The commands only ask the shell to navigate elsewhere, some passing a parameter.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ElreRia.Application;
using ElreRia.Desktop.Services;
using ElreRia.Domain;

namespace ElreRia.Desktop.ViewModels;

/// <summary>Accueil = Dashboard + zone de vente actuelle dans le même écran.</summary>
public sealed partial class HomeViewModel : ViewModelBase, INavigable
{
    private readonly ShellViewModel _shell;
    private readonly CatalogService _catalog;
    private readonly ReportService _reports;
    private readonly StockService _stock;
    private readonly UserSession _session;
    private readonly SettingsService _settings;

    public HomeViewModel(ShellViewModel shell, CatalogService catalog, ReportService reports,
        StockService stock, UserSession session, SettingsService settings)
    { _shell = shell; _catalog = catalog; _reports = reports; _stock = stock; _session = session; _settings = settings; }

    // ── Catégories ──
    public ObservableCollection<Category> Categories { get; } = new();

    // ── Dashboard ──
    [ObservableProperty] private decimal _todayRevenue;
    [ObservableProperty] private decimal? _todayProfit;
    [ObservableProperty] private decimal? _change;
    [ObservableProperty] private int _todaySales;
    [ObservableProperty] private bool _ownSalesOnly;
    [ObservableProperty] private IReadOnlyList<decimal> _week = Array.Empty<decimal>();
    [ObservableProperty] private IReadOnlyList<string> _weekLabels = Array.Empty<string>();
    public ObservableCollection<Sale> RecentSales { get; } = new();
    [ObservableProperty] private int _outOfStock;
    [ObservableProperty] private int _lowStock;
    [ObservableProperty] private int _expiring;

    [ObservableProperty] private string _greeting = "";

    /// <summary>
    /// These flags query the session on every read, and nothing here raises change notifications
    /// for them.
    /// </summary>
    public bool CanSell => _session.Has(Permission.Sales);
    public bool CanSeeProducts => _session.Has(Permission.ViewCatalog);
    public bool CanSeeStock => _session.Has(Permission.Stock);
    public bool CanSeeReports => _session.Has(Permission.ViewReports);
    public string RevenueTitle => OwnSalesOnly ? "Mes ventes du jour" : "Ventes du jour";

    public async Task OnNavigatedToAsync(object? parameter)
    {
        // Hours before 18 give "Bonjour", later ones "Bonsoir": 17:59 gives Bonjour, 18:00 gives
        // Bonsoir. With no current user, the name is null and interpolates as empty.
        var h = DateTime.Now.Hour;
        var salutation = h < 18 ? "Bonjour" : "Bonsoir";
        var name = _session.Current?.DisplayName;
        var settings = await _settings.GetAsync();
        Greeting = $"{salutation} {name}, bienvenue chez {settings.ShopName}";

        // The collection is cleared first so that coming back to this screen does not add the
        // tiles again. Only root categories (null ParentId) whose id is not in the hidden list are
        // kept.
        Categories.Clear();
        var hidden = (await _settings.GetAsync()).HiddenHomeCategoryIds;
        foreach (var c in (await _catalog.ListCategoriesAsync(false)).Where(c => c.ParentId == null && !hidden.Contains(c.Id)))
            Categories.Add(c);

        var d = await _reports.DashboardAsync();
        TodayRevenue = d.TodayRevenue;
        TodayProfit = d.TodayProfit;
        Change = d.ChangeVsYesterdayPct;
        TodaySales = d.TodaySales;
        OwnSalesOnly = d.OwnSalesOnly;
        Week = d.Last7Days.Select(x => x.Revenue).ToList();
        // Each label is the French abbreviated weekday cut to three characters, so "lun." becomes
        // "lun".
        WeekLabels = d.Last7Days.Select(x => x.Day.ToString("ddd", new System.Globalization.CultureInfo("fr-FR")).Substring(0, 3)).ToList();
        RecentSales.Clear();
        foreach (var s in d.RecentSales) RecentSales.Add(s);

        var alerts = await _stock.AlertsAsync();
        // Alerts are counted by their Kind text, so a kind other than these three is not counted
        // anywhere.
        OutOfStock = alerts.Count(a => a.Kind == "Rupture");
        LowStock = alerts.Count(a => a.Kind == "Faible");
        Expiring = alerts.Count(a => a.Kind == "Péremption");

        OnPropertyChanged("ShowProfit");
        // RevenueTitle is computed from OwnSalesOnly, so its change must be raised by hand after
        // OwnSalesOnly is set.
        OnPropertyChanged(nameof(RevenueTitle));
        // Runs after the local counts are set, letting the shell update its own alert display.
        await _shell.RefreshAlertsAsync();
    }

    [RelayCommand] private Task NewSaleAsync() => _shell.GoAsync(nameof(PosViewModel), null);
    [RelayCommand] private Task OpenCategoryAsync(Category? c) => _shell.GoAsync(nameof(ProductsViewModel), c);
    [RelayCommand] private Task OpenStockAsync() => _shell.GoAsync(nameof(StockViewModel), null);
    [RelayCommand] private Task OpenReportsAsync() => _shell.GoAsync(nameof(ReportsViewModel), null);
    [RelayCommand] private Task OpenHistoryAsync() => _shell.GoAsync(nameof(HistoryViewModel), null);
    /// <summary>
    /// Same target as OpenStockAsync, but passes "alerts" instead of null.
    /// </summary>
    [RelayCommand] private Task OpenAlertsAsync() => _shell.GoAsync(nameof(StockViewModel), "alerts");
}
