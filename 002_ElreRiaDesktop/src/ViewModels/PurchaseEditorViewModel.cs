/*
 * Backs a purchase dialog: it builds a list of lines from scanned codes or search picks, then
 * sends them as one request that either creates a new purchase or updates an existing one.
 * LoadAsync or LoadForEditAsync must run first. LoadAsync fills the supplier list.
 * LoadForEditAsync also restores a stored purchase's supplier, header fields and lines, and sets
 * _editing, which later decides between create and update. Each line gets a callback that raises
 * Total's change notification. A BusinessException thrown while saving is shown in Error and the
 * dialog stays open.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using ElreRia.Application;
using ElreRia.Domain;

namespace ElreRia.Desktop.ViewModels;

/// <summary>
/// Dialog used to record a purchase : pick a supplier, scan items (unknown codes branch into
/// the product creator), then validate.
/// </summary>
public sealed partial class PurchaseEditorViewModel(
    PurchaseService purchases, CatalogService catalog, StockLookupService lookup, AdminService admin) : DialogViewModelBase
{
    private readonly PurchaseService _purchases = purchases;
    private readonly CatalogService _catalog = catalog;
    private readonly StockLookupService _lookup = lookup;
    private readonly AdminService _admin = admin;
    /// <summary>
    /// Null for a new purchase and set only by LoadForEditAsync. It drives both Title and the
    /// choice of service in ValidateAsync.
    /// </summary>
    private Purchase? _editing;

    public override string Title => _editing is null ? "Nouvel achat" : $"Modifier l'achat {_editing.Number}";
    public override double DialogWidth => 1000;

    public ObservableCollection<Supplier> Suppliers { get; } = [];
    public ObservableCollection<PurchaseLineItem> Lines { get; } = [];
    public ObservableCollection<ProductVariant> SearchResults { get; } = [];

    [ObservableProperty] private Supplier? _supplier;
    [ObservableProperty] private string _invoiceNumber = "";
    [ObservableProperty] private DateTime? _date = DateTime.Today;
    [ObservableProperty] private string _notes = "";
    [ObservableProperty] private string _scanText = "";
    [ObservableProperty] private string _searchText = "";
    [ObservableProperty] private string? _error;

    /// <summary>
    /// Recomputed from the lines on every read and never stored, so each change to Lines raises the
    /// notification by hand.
    /// </summary>
    public decimal Total => Lines.Sum(l => l.Total);

    public Purchase? Saved { get; private set; }

    public async Task LoadAsync()
    {
        // Suppliers is only appended to and never cleared, so loading twice would list each
        // supplier twice.
        foreach (var s in await _catalog.ListSuppliersAsync(false)) Suppliers.Add(s);
    }

    /// <summary>Loads an existing purchase so it can be corrected.</summary>
    public async Task LoadForEditAsync(Purchase purchase)
    {
        await LoadAsync();
        _editing = purchase;
        // An inactive supplier is added back so the edit keeps it.
        if (purchase.Supplier is { IsActive: false } old) Suppliers.Add(old);
        // The selection is looked up by Id inside Suppliers so it refers to an item in the list.
        // It stays null when nothing matches.
        Supplier = Suppliers.FirstOrDefault(s => s.Id == purchase.SupplierId);
        InvoiceNumber = purchase.InvoiceNumber ?? "";
        Date = purchase.Date;
        Notes = purchase.Notes ?? "";
        // The stored unit cost is fed back as the line cost to keep it unchanged.
        var variants = (await _lookup.VariantsAsync(purchase.Lines.Select(l => l.VariantId))).ToDictionary(v => v.Id);
        foreach (var pl in purchase.Lines)
        {
            // One missing variant stops the whole load, and the lines already added stay in the
            // list.
            if (!variants.TryGetValue(pl.VariantId, out var v)) throw new BusinessException($"Article introuvable : {pl.ProductName}.");
            // The quantity is shown without decimals, and the cost with up to four decimals and no
            // trailing zeros: 12.5 shows as "12.5" and 3 as "3".
            Lines.Add(new PurchaseLineItem(v, () => OnPropertyChanged(nameof(Total))) { QuantityText = pl.Quantity.ToString("0"), CostText = pl.UnitCost.ToString("0.####") });
        }
        // Title reads _editing, which raises no notification of its own, so the change is
        // announced here.
        OnPropertyChanged(nameof(Title));
        OnPropertyChanged(nameof(Total));
    }

    private void Add(ProductVariant v)
    {
        // Scanning or picking the same variant again increments its existing line rather than
        // adding a second row.
        var existing = Lines.FirstOrDefault(l => l.Variant.Id == v.Id);
        if (existing is not null) existing.Increment();
        else Lines.Add(new PurchaseLineItem(v, () => OnPropertyChanged(nameof(Total))));
        OnPropertyChanged(nameof(Total));
    }

    [RelayCommand]
    private Task ScanAsync() => RunAsync(async () =>
    {
        // The box is cleared before the lookup so the next scan starts empty even if the lookup
        // throws. A code that normalizes to empty is ignored.
        var code = Barcodes.NormalizeScan(ScanText.Trim());
        ScanText = "";
        if (code.Length == 0) return;
        var v = await _lookup.FindForPurchaseAsync(code);
        // A variant is added only when both it and its product are active. A found but inactive
        // one only produces a warning.
        if (v is not null && v.IsActive && v.Product.IsActive)
        {
            Add(v);
            return;
        }

        if (v is not null)
        {
            Toasts.Warning($"« {v.FullName} » est désactivé : réactivez-le dans Articles.");
            return;
        }

        // Unknown code → offer to create the product for this barcode.
        if (!Dialogs.Confirm("Code inconnu", $"Aucun article ne porte le code {code}.\nCréer cet article maintenant ?", "Créer l'article")) return;
        // The product editor is opened with initial quantity disabled and the scanned code passed
        // in. If it returns true, the code is looked up again to add the newly stored variant, and
        // nothing is added if it still isn't found.
        var editor = App.Services.GetRequiredService<ProductEditorViewModel>();
        editor.AllowInitialQuantity = false;
        await editor.LoadAsync(null, code);
        if (Dialogs.Show(editor) == true)
        {
            var created = await _lookup.FindForPurchaseAsync(code);
            if (created is not null)
                Add(created);
        }
    });

    /// <summary>
    /// Fire-and-forget: each keystroke starts a search; every failure is reported inside
    /// SearchAsync, as none can reach a caller.
    /// </summary>
    partial void OnSearchTextChanged(string value) => _ = SearchAsync(value);

    private async Task SearchAsync(string text)
    {
        try
        {
            var results = await _lookup.SearchForPurchaseAsync(text, 12);
            if (text != SearchText) return; // a newer query superseded this one
            SearchResults.Clear();
            foreach (var v in results) SearchResults.Add(v);
        }
        catch (BusinessException ex)
        {
            Toasts.Error(ex.Message);
        }
        catch (Exception ex) { Toasts.Error("Recherche impossible : " + ex.Message); }
    }

    [RelayCommand]
    private void Pick(ProductVariant v)
    {
        Add(v);
        // Clearing the text fires OnSearchTextChanged, which starts one more search with empty
        // text.
        SearchText = "";
    }

    [RelayCommand]
    private void RemoveLine(PurchaseLineItem line)
    {
        Lines.Remove(line);
        OnPropertyChanged(nameof(Total));
    }

    [RelayCommand]
    private Task ValidateAsync() => RunAsync(async () =>
    {
        Error = null;

        if (Lines.Count == 0)
        {
            Error = "Ajoutez au moins un article.";
            return;
        }

        // Quantity or Cost is null when its text didn't parse, and only the first such line is
        // named in the message.
        var bad = Lines.FirstOrDefault(l => l.Quantity is not { } || l.Cost is not { });
        if (bad is not null)
        {
            Error = $"Quantité (pièces entières) ou prix invalide pour « {bad.Variant.FullName} ».";
            return;
        }

        // A missing date falls back to today, and a missing supplier is sent as a null Id. The
        // checks above ensure every quantity and cost has a value here.
        var request = new PurchaseRequest(Supplier?.Id, InvoiceNumber, Date ?? DateTime.Today, Notes,
            Lines.Select(l => new PurchaseRequestLine(l.Variant.Id, l.Quantity!.Value, l.Cost!.Value)).ToList());
        try
        {
            // A new purchase goes through PurchaseService, and an edited one goes through
            // AdminService with the stored Id.
            Saved = _editing is null
                ? await _purchases.CreateAsync(request)
                : await _admin.UpdatePurchaseAsync(_editing.Id, request);
        }
        catch (BusinessException ex)
        {
            Error = ex.Message;
            return;
        }

        Toasts.Success(_editing is null
            ? $"Achat {Saved.Number} enregistré, stock mis à jour."
            : $"Achat {Saved.Number} modifié, stock corrigé.");
        // Reached only after a successful save, so a caller that sees true can read Saved.
        Close(true);
    });

    [RelayCommand]
    private void Cancel() => Close(false);
}
