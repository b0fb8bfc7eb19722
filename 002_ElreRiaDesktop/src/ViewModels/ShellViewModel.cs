/*
 * Hosts the pages shown once a user is logged in. The side menu is built from a fixed table,
 * filtered by the session's permissions. Every page change goes through GoAsync, which resolves a
 * class by name and passes it to the Navigator. The Navigator's Navigated event then sets
 * CurrentPage and marks the matching menu entry active. InitializeAsync reads the session, so it
 * has to run after login, and logging out hands control back to MainViewModel.
 */
using System.Collections.ObjectModel;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ElreRia.Application;
using ElreRia.Desktop.Services;
using ElreRia.Domain;

namespace ElreRia.Desktop.ViewModels;

/// <summary>Une entrée du menu latéral du shell.</summary>
public sealed partial class NavEntry(string label, string glyph, string viewModel, Permission? permission)
    : ObservableObject
{
    public string Label { get; } = label;
    public string Glyph { get; } = glyph;

    /// <summary>Nom de la page à ouvrir (classe ViewModel dans <see cref="ViewModels"/>).</summary>
    public string ViewModel { get; } = viewModel;

    /// <summary>Permission requise pour afficher l'entrée ; <c>null</c> = toujours visible.</summary>
    public Permission? Permission { get; } = permission;

    /// <summary>
    /// Set only by the Navigated handler: it is true when ViewModel equals the simple type name of
    /// the page just shown.
    /// </summary>
    [ObservableProperty] private bool _isActive;
}

/// <summary>
/// Coquille post-connexion : barre de titre, menu latéral, barre de recherche, pied avec l'état
/// de la licence et l'horloge. Le contenu central est une page placée par le <see cref="Navigator"/>.
/// </summary>
public sealed partial class ShellViewModel : ViewModelBase
{
    /// <summary>
    /// Array order is menu order. Each ViewModel string has to match a class name exactly, because
    /// GoAsync and the active-entry check both compare by name. The employees entry is gated by
    /// IsOwner rather than by its null permission.
    /// </summary>
    private static readonly NavEntry[] AllEntries =
    [
        new("Accueil", "\uE80F", "HomeViewModel", null),
        new("Nouvelle vente", "\uE7BF", "PosViewModel", Permission.Sales),
        new("Articles", "\uE7B8", "ProductsViewModel", Permission.ManageCatalog),
        new("Stock", "\uE8F1", "StockViewModel", Permission.Stock),
        new("Achats", "\uE719", "PurchasesViewModel", Permission.Stock),
        new("Fournisseurs", "\uE806", "SuppliersViewModel", Permission.ManageSuppliers),
        new("Clients", "\uE716", "CustomersViewModel", Permission.ViewCustomers),
        new("Rapports", "\uE9D2", "ReportsViewModel", Permission.ViewReports),
        new("Employés", "\uE77B", "EmployeesViewModel", null),
        new("Historique", "\uE81C", "HistoryViewModel", Permission.SalesHistory),
        new("Caisse", "\uE8C7", "CashRegisterViewModel", Permission.CashManage),
        new("Paramètres", "\uE713", "SettingsViewModel", Permission.Settings),
    ];

    private readonly MainViewModel _main;
    private readonly Navigator _navigator;
    private readonly UserSession _session;
    private readonly SettingsService _settings;
    private readonly LicenseService _license;
    private readonly StockService _stock;
    private readonly DispatcherTimer _clock;

    public ObservableCollection<NavEntry> Menu { get; } = [];
    public ObservableCollection<StockAlert> Alerts { get; } = [];

    [ObservableProperty] private object? _currentPage;
    [ObservableProperty] private DateTime _now = DateTime.Now;
    [ObservableProperty] private string _shopName = "";
    [ObservableProperty] private string _searchText = "";
    [ObservableProperty] private bool _alertsOpen;
    [ObservableProperty] private string _licenseText = "";
    [ObservableProperty] private bool _licenseWarning;

    public ShellViewModel(
        MainViewModel main, Navigator navigator, UserSession session,
        SettingsService settings, LicenseService license, StockService stock)
    {
        _main = main;
        _navigator = navigator;
        _session = session;
        _settings = settings;
        _license = license;
        _stock = stock;

        // The comparison uses the short type name, so the right entry lights up however the page
        // was reached. A page that has no menu entry leaves every entry inactive.
        _navigator.Navigated += vm =>
        {
            CurrentPage = vm;
            var current = vm.GetType().Name;
            foreach (var entry in Menu) entry.IsActive = entry.ViewModel == current;
        };
        _settings.Changed += s => ShopName = s.ShopName;

        // A DispatcherTimer raises Tick on the UI thread, so Now can be assigned directly, once
        // per second.
        _clock = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _clock.Tick += (_, _) => Now = DateTime.Now;
        _clock.Start();
    }

    public string UserName => _session.Current?.DisplayName ?? "";
    /// <summary>
    /// The owner flag wins over any role. A non-owner with no role, or no session at all, shows
    /// "Employé".
    /// </summary>
    public string UserRole => _session.Current is { IsOwner: true }
        ? "Propriétaire"
        : _session.Current?.Role?.Name ?? "Employé";
    public bool IsOwner => _session.Current?.IsOwner ?? false;

    /// <summary>Construit le menu latéral et ouvre l'accueil. Appelé une fois à l'affichage.</summary>
    public async Task InitializeAsync()
    {
        // Clearing first keeps a repeated call from duplicating entries.
        Menu.Clear();
        foreach (var entry in AllEntries)
        {
            // For example, a user holding only Permission.Sales gets Accueil, whose permission is
            // null, and Nouvelle vente. Employés appears only when IsOwner is true.
            var allowed = entry.ViewModel == nameof(EmployeesViewModel)
                ? IsOwner
                : entry.Permission is not { } p || _session.Has(p);
            if (allowed) Menu.Add(entry);
        }

        // These three properties are computed from the session rather than stored, so their change
        // has to be raised by hand once the session is known.
        OnPropertyChanged(nameof(UserName));
        OnPropertyChanged(nameof(UserRole));
        OnPropertyChanged(nameof(IsOwner));

        ShopName = (await _settings.GetAsync()).ShopName;

        // With no current license or no license data, LicenseText stays empty and LicenseWarning
        // stays false.
        var current = _license.Current;
        var data = current?.Data;
        if (current is not null && data is not null)
        {
            // For example, 12 days left on a non-trial, non-lifetime license gives "Licence : 12 j
            // restants" and LicenseWarning true. With 45 days left it gives "Licence active" and
            // no warning.
            var days = current.DaysLeft(DateTime.Now);
            LicenseText = data.IsLifetime
                ? "Licence à vie"
                : data.Edition == "Essai"
                    ? $"Essai : {days} j restants"
                    : days <= 30 ? $"Licence : {days} j restants" : "Licence active";
            LicenseWarning = days <= 30;
        }

        // Alerts are loaded before the home page opens, so the badge data is already there.
        await RefreshAlertsAsync();
        await GoAsync(nameof(HomeViewModel));
    }

    public async Task RefreshAlertsAsync()
    {
        Alerts.Clear();
        foreach (var alert in await _stock.AlertsAsync()) Alerts.Add(alert);
    }

    /// <summary>Ouvre la page <c>{viewModelName}</c> dans le contenu central.</summary>
    public Task GoAsync(string viewModelName, object? parameter = null)
    {
        // The page is looked up by full type name in this assembly, so it must live in the
        // ElreRia.Desktop.ViewModels namespace; an unknown name shows a warning instead of
        // throwing.
        var type = typeof(ShellViewModel).Assembly.GetType("ElreRia.Desktop.ViewModels." + viewModelName);
        if (type is null)
        {
            Toasts.Warning("Ce module n'est pas disponible.");
            return Task.CompletedTask;
        }
        // The Navigator raises Navigated, and the handler set up in the constructor updates
        // CurrentPage and the menu.
        return _navigator.NavigateAsync(type, parameter);
    }

    [RelayCommand]
    private Task NavigateAsync(NavEntry entry) => GoAsync(entry.ViewModel);

    /// <summary>Bouton « Vente » de la barre du haut.</summary>
    [RelayCommand]
    private Task NewSaleAsync() => GoAsync(nameof(PosViewModel));

    /// <summary>Entrée (code-barres ou nom) depuis la barre de recherche.</summary>
    [RelayCommand]
    private Task SearchAsync()
    {
        // The bar is emptied before navigating. Blank or whitespace input does nothing; otherwise
        // the trimmed text is passed to ProductsViewModel as its parameter.
        var text = SearchText.Trim();
        SearchText = "";
        return text.Length == 0 ? Task.CompletedTask : GoAsync(nameof(ProductsViewModel), text);
    }

    [RelayCommand]
    private async Task ToggleAlertsAsync()
    {
        // The list is refreshed only when the panel is about to open, so closing it never queries
        // stock.
        if (!AlertsOpen) await RefreshAlertsAsync();
        AlertsOpen = !AlertsOpen;
    }

    [RelayCommand]
    private Task OpenAlertAsync(StockAlert alert)
    {
        AlertsOpen = false;
        // The product name becomes the StockViewModel parameter. When the variant has no product,
        // null is passed instead.
        return GoAsync(nameof(StockViewModel), alert.Variant.Product?.Name);
    }

    [RelayCommand]
    private void About()
    {
        // The license block is left out when there is no license data, but the machine code is
        // always shown.
        var lic = _license.Current?.Data;
        Dialogs.Alert(
            "À propos de ELRERIA",
            $"ELRERIA — Caisse & Gestion de Stock\n" +
            $"Version {typeof(ShellViewModel).Assembly.GetName().Version?.ToString(3)}\n\n" +
            (lic is not null
                ? $"Licence : {lic.ShopName} ({lic.OwnerName})\n" +
                  $"Valide depuis le {lic.StartDate:dd/MM/yyyy}, {lic.ExpiryLabel}\n"
                : "") +
            $"Code PC : {_license.MachineCode}");
    }

    [RelayCommand]
    private async Task LogoutAsync()
    {
        // Cancelling leaves the session open. Confirming lets MainViewModel hold the POS sale, log
        // out and show the login screen.
        if (!Dialogs.Confirm("Déconnexion", $"Fermer la session de {UserName} ?", "Se déconnecter")) return;
        await _main.ShowLoginAsync();
    }
}
