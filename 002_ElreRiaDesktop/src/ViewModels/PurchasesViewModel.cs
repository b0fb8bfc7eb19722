/*
 * Lists purchases filtered by a date range and a supplier, together with the total for that
 * period. Navigation fills the supplier list, headed by an "all suppliers" entry, and then loads
 * the list. After that, any change to From, To or Supplier reloads it. New and Edit open a
 * PurchaseEditorViewModel dialog taken from the service provider, and Delete asks for confirmation
 * before calling the admin service. Each of these reloads the list only when the dialog returns
 * true or the delete succeeds. Export turns the selected purchase into header pairs and line rows
 * for ExportService.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ElreRia.Application;
using ElreRia.Desktop.Services;
using ElreRia.Domain;
using Microsoft.Extensions.DependencyInjection;

namespace ElreRia.Desktop.ViewModels;

/// <summary>Liste des achats réalisés : nouvel achat, suppression (annulation), export PDF.</summary>
[RequiresPermission(Permission.Stock)]
public sealed partial class PurchasesViewModel(PurchaseService purchases, CatalogService catalog,
    SettingsService settings, AdminService admin, UserSession session) : ViewModelBase, INavigable
{
    private readonly PurchaseService _purchases = purchases;
    private readonly CatalogService _catalog = catalog;
    private readonly SettingsService _settings = settings;
    private readonly AdminService _admin = admin;
    private readonly UserSession _session = session;

    /// <summary>
    /// The default range runs from the first day of the current month through today.
    /// </summary>
    [ObservableProperty] private DateTime? _from = new(DateTime.Today.Year, DateTime.Today.Month, 1);
    [ObservableProperty] private DateTime? _to = DateTime.Today;
    [ObservableProperty] private Supplier? _supplier;
    [ObservableProperty] private Purchase? _selected;
    [ObservableProperty] private decimal _periodTotal;

    public bool IsOwner => _session.Current?.IsOwner == true;

    [RelayCommand]
    private async Task EditAsync()
    {
        var p = Selected;
        if (p is null) { Toasts.Warning("Sélectionnez une facture."); return; }
        var vm = App.Services.GetRequiredService<PurchaseEditorViewModel>();
        // RunAsync reports success as a bool, so the dialog opens only if the editor loaded the
        // purchase.
        if (!await RunAsync(() => vm.LoadForEditAsync(p))) return;
        if (Dialogs.Show(vm) == true)
            await RunAsync(LoadCoreAsync);
    }

    [RelayCommand]
    private async Task DeleteAsync()
    {
        var p = Selected;
        if (p is null) { Toasts.Warning("Sélectionnez une facture."); return; }
        if (!Dialogs.Confirm("Supprimer l'achat",
            $"Supprimer définitivement l'achat {p.Number} ({Money.Format(p.Total, "DA")}) ?\n\n" +
            "Les quantités de cette facture seront retirées du stock.",
            "Supprimer", danger: true)) return;
        // The list is reloaded only when the deletion succeeded.
        if (await RunAsync(() => _admin.DeletePurchaseAsync(p.Id), $"Achat {p.Number} supprimé, stock corrigé."))
            await RunAsync(LoadCoreAsync);
    }

    public ObservableCollection<Supplier> Suppliers { get; } = [];
    public ObservableCollection<Purchase> Items { get; } = [];

    public async Task OnNavigatedToAsync(object? parameter)
    {
        Suppliers.Clear();
        Suppliers.Add(AllSuppliers);
        foreach (var c in await _catalog.ListSuppliersAsync(true)) Suppliers.Add(c);
        // Clearing _ready keeps OnSupplierChanged from starting its own reload while the default
        // supplier is set, so only the explicit LoadCoreAsync below runs.
        _ready = false;
        Supplier = AllSuppliers;
        _ready = true;
        await LoadCoreAsync();
    }

    [RelayCommand] private Task LoadAsync() => RunAsync(LoadCoreAsync);

    private async Task LoadCoreAsync()
    {
        var from = From?.Date ?? DateTime.MinValue;
        // The upper bound is midnight after the chosen day: a To of 15/03 becomes 16/03 00:00. A
        // null bound widens to DateTime.MinValue or DateTime.MaxValue.
        var to = To?.Date.AddDays(1) ?? DateTime.MaxValue;
        // The sentinel supplier has Id 0, so it sends a null supplierId and the list is not
        // filtered by supplier.
        var list = await _purchases.ListAsync(from, to, supplierId: Supplier is { Id: > 0 } s ? s.Id : null);
        Items.Clear();
        foreach (var p in list) Items.Add(p);
        // The total is summed from the fetched list, so it follows the current filters.
        PeriodTotal = list.Sum(p => p.Total);
        // Selects the first purchase, or null when the list is empty.
        Selected = Items.FirstOrDefault();
    }

    [RelayCommand]
    private async Task NewAsync()
    {
        var vm = App.Services.GetRequiredService<PurchaseEditorViewModel>();
        if (!await RunAsync(vm.LoadAsync)) return;
        if (Dialogs.Show(vm) == true)
            await RunAsync(LoadCoreAsync);
    }

    [RelayCommand]
    private async Task ExportPdfAsync()
    {
        var p = Selected;
        if (p is null) { Toasts.Warning("Sélectionnez une facture."); return; }
        var path = Dialogs.SaveFile("Document PDF (*.pdf)|*.pdf", $"Achat {p.Number}.pdf");
        if (path is null) return;
        var shop = (await _settings.GetAsync()).ShopName;
        var info = new List<(string, string)>
        {
            ("N° interne", p.Number), ("Fournisseur", p.Supplier?.Name ?? "—"),
            ("N° facture fournisseur", p.InvoiceNumber ?? "—"), ("Date", p.Date.ToString("dd/MM/yyyy")),
            ("Saisi par", p.User?.DisplayName ?? "—"), ("Total", Money.Format(p.Total, "DA"))
        };
        if (!string.IsNullOrWhiteSpace(p.Notes)) info.Add(("Notes", p.Notes!));
        // Quantities keep up to three decimals, so 2.5 gives "2.5" and 3 gives "3". Unit cost and
        // line total are passed as raw values.
        var rows = p.Lines.Select(l => (IReadOnlyList<object>)[l.ProductName, l.Quantity.ToString("0.###"),
            l.UnitCost, l.LineTotal]).ToList();
        try
        {
            // Only IO and access errors are caught and shown as a toast; any other exception
            // propagates.
            ExportService.ToPdf(path, shop, "Facture d'achat " + p.Number, info,
            [
                new ExportService.Section("Lignes", ["Produit", "Quantité", "Prix unitaire (DA)", "Total (DA)"], rows)
            ]);
            Toasts.Success("PDF enregistré.");
        }
        catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException) { Toasts.Error("Export impossible : " + ex.Message); }
    }

    /// <summary>
    /// These toolkit hooks run after the value changes and start LoadAsync without awaiting it.
    /// Each edit therefore triggers its own reload.
    /// </summary>
    partial void OnFromChanged(DateTime? value) { if (_ready) LoadAsync(); }
    partial void OnToChanged(DateTime? value) { if (_ready) LoadAsync(); }
    partial void OnSupplierChanged(Supplier? value) { if (_ready) LoadAsync(); }

    private bool _ready;
    /// <summary>
    /// A single shared instance is used, so setting Supplier to it selects the same item that was
    /// added to Suppliers.
    /// </summary>
    private static readonly Supplier AllSuppliers = new() { Id = 0, Name = "Tous les fournisseurs" };
}
