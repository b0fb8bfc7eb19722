/*
 * Backs a stock screen. It loads every product into a private list, filters that list into the
 * visible product list, and draws a size × colour grid for the selected product so the user can
 * pick a variant. Stock movements are entered through a dialog or reversed by an admin call, and
 * the history of movements can be filtered by date. After any change, the screen reloads the stock
 * and then the history; the reload puts back the previous selection by matching ids. The filtered
 * list, with its totals, can be exported to an Excel file.
 */
using System.Collections.ObjectModel;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Win32;
using ElreRia.Application;
using ElreRia.Domain;
using ElreRia.Desktop.Services;
using ElreRia.Desktop.Views;

namespace ElreRia.Desktop.ViewModels;

[RequiresPermission(Permission.Stock)]
public sealed partial class StockViewModel(StockLookupService lookup, StockService stock, UserSession session,
    AdminService admin) : ViewModelBase, INavigable
{
    /// <summary>
    /// False when no user is signed in.
    /// </summary>
    public bool IsOwner => session.Current?.IsOwner ?? false;

    [RelayCommand]
    private async Task ReverseMovementAsync()
    {
        if (SelectedMovement is not { } row)
        {
            Toasts.Warning("Sélectionnez un mouvement.");
            return;
        }
        if (!Dialogs.Confirm("Annuler le mouvement",
            $"Annuler ce mouvement ({row.Movement.Quantity:+0.###;-0.###} sur « {row.Movement.Variant?.FullName} ») ?\n" +
            "Un mouvement inverse sera enregistré.", "Annuler le mouvement", true))
            return;
        // Reloads only when the reversal succeeds. The history is reloaded too, so the new inverse
        // movement appears.
        if (await RunAsync(() => admin.ReverseStockMovementAsync(row.Movement.Id), "Mouvement annulé, stock corrigé."))
            await RunAsync(async () => { await LoadAsync(); await LoadHistoryCoreAsync(); });
    }

    [ObservableProperty] private MovementRow? _selectedMovement;

    public ObservableCollection<Product> Items { get; } = [];
    public ObservableCollection<MovementRow> Movements { get; } = [];
    public ObservableCollection<string> MatrixSizes { get; } = [];
    public ObservableCollection<StockRow> MatrixRows { get; } = [];

    public bool ShowCost => session.Has(Permission.SeeCost);
    public bool CanEdit => session.Has(Permission.Stock);

    /// <summary>
    /// Unfiltered result of the last load. ApplyFilter always rebuilds Items from this list, never
    /// from Items itself.
    /// </summary>
    private List<Product> _all = [];

    [ObservableProperty] private string _searchText = "";
    [ObservableProperty] private StockFilter _filter = StockFilter.All;
    [ObservableProperty] private Product? _selected;
    [ObservableProperty] private ProductVariant? _selectedVariant;
    [ObservableProperty] private decimal _stockValue;
    [ObservableProperty] private int _productCount, _lowCount, _outCount;
    [ObservableProperty] private int _tabIndex;
    [ObservableProperty] private DateTime? _historyFrom = DateTime.Today.AddDays(-30), _historyTo = DateTime.Today;
    [ObservableProperty] private bool _historySelectedOnly;

    public async Task OnNavigatedToAsync(object? parameter)
    {
        // "alerts" switches the filter and any other string becomes the search text. Each
        // assignment runs ApplyFilter through its change hook, over the list from the previous
        // load.
        if (parameter is "alerts") Filter = StockFilter.Alerts;
        else if (parameter is string search) SearchText = search;
        await LoadAsync();
        await LoadHistoryCoreAsync();
    }

    private async Task LoadAsync()
    {
        // The ids are captured first because the reload brings new Product instances. Setting
        // Selected also clears SelectedVariant, so the variant id must be saved before that
        // happens.
        var keep = Selected?.Id;
        var keepVariant = SelectedVariant?.Id;
        _all = await lookup.StockListAsync();
        // The low and out-of-stock counters use active variants only. ProductCount and StockValue
        // cover the whole list, whatever the filter.
        var variants = _all.SelectMany(p => p.Variants.Where(v => v.IsActive)).ToList();
        StockValue = _all.Sum(p => p.StockValue);
        ProductCount = _all.Count;
        LowCount = variants.Count(v => v.State == StockState.Low);
        OutCount = variants.Count(v => v.State == StockState.OutOfStock);
        ApplyFilter();
        // If the product is gone or filtered out, the selection becomes null.
        Selected = Items.FirstOrDefault(p => p.Id == keep);
        if (keepVariant.HasValue)
            SelectCell(MatrixRows.SelectMany(r => r.Cells).FirstOrDefault(c => c.Variant?.Id == keepVariant));
    }

    private void ApplyFilter()
    {
        var q = SearchText.Trim();
        // Low and Out look at active variants. Alerts uses the product-level state instead, and
        // any other filter keeps every product.
        IEnumerable<Product> query = _all.Where(p => Filter switch
        {
            StockFilter.Low => p.Variants.Any(v => v.IsActive && v.State == StockState.Low),
            StockFilter.Out => p.Variants.Any(v => v.IsActive && v.State == StockState.OutOfStock),
            StockFilter.Alerts => p.State != StockState.InStock,
            _ => true
        });
        // Barcodes must match exactly, including case. The SKU ignores case, and a missing brand
        // or category never matches.
        if (q.Length > 0)
            query = query.Where(p => p.Name.Contains(q, StringComparison.CurrentCultureIgnoreCase)
                || (p.Reference?.Contains(q, StringComparison.CurrentCultureIgnoreCase) ?? false)
                || (p.Brand?.Name.Contains(q, StringComparison.CurrentCultureIgnoreCase) ?? false)
                || (p.Category?.Name.Contains(q, StringComparison.CurrentCultureIgnoreCase) ?? false)
                || p.Variants.Any(v => v.Barcode.Contains(q) || v.Sku.Contains(q, StringComparison.OrdinalIgnoreCase)));
        Items.Clear();
        foreach (var p in query) Items.Add(p);
    }

    private void BuildMatrix(Product? p)
    {
        MatrixSizes.Clear();
        MatrixRows.Clear();
        if (p is null) return;
        // Variants without a size are left out of the grid. Columns are distinct sizes ordered by
        // SortOrder, and there is one row per distinct colour. Variants with no colour share a
        // single row, which sorts first with order -1.
        var variants = p.Variants.Where(v => v.Size is not null).ToList();
        var sizes = variants.Select(v => v.Size!).DistinctBy(s => s.Id).OrderBy(s => s.SortOrder).ToList();
        foreach (var s in sizes) MatrixSizes.Add(s.Label);
        foreach (var color in variants.Select(v => v.Color).DistinctBy(c => c?.Id).OrderBy(c => c?.SortOrder ?? -1))
        {
            // One cell per size column, matched on both size and colour ids. For example, with
            // sizes S and M where red exists only in S, the red row holds a cell with the S
            // variant and a cell with no variant.
            var cells = sizes.Select(s => new StockCell(variants.FirstOrDefault(v => v.SizeId == s.Id && v.ColorId == color?.Id))).ToList();
            MatrixRows.Add(new StockRow(color?.Name ?? "Sans couleur", color?.Hex ?? "#FFFFFF", cells));
        }
    }

    [RelayCommand]
    private void SelectCell(StockCell? cell)
    {
        // Null or empty cells are ignored, so the current selection stays.
        if (cell is null || !cell.Exists) return;
        // Compares by reference, so exactly one cell ends up highlighted.
        foreach (var c in MatrixRows.SelectMany(r => r.Cells)) c.IsSelected = ReferenceEquals(c, cell);
        SelectedVariant = cell.Variant;
    }

    [RelayCommand]
    private Task LoadHistoryAsync() => RunAsync(LoadHistoryCoreAsync);

    private async Task LoadHistoryCoreAsync()
    {
        // One day is added to the end date so the whole "to" day is included. For example, a "to"
        // date of the 10th gives an upper bound of the 11th at midnight. When the history is
        // limited to the selected product but none is selected, -1 is passed as the product id. At
        // most 1000 rows are requested.
        var rows = await stock.HistoryAsync(null, HistoryFrom?.Date, HistoryTo?.Date.AddDays(1), 1000,
            HistorySelectedOnly ? Selected?.Id ?? -1 : null);
        Movements.Clear();
        foreach (var r in rows) Movements.Add(new MovementRow(r));
    }

    [RelayCommand]
    private async Task MoveAsync(string operation)
    {
        if (SelectedVariant is null) { Toasts.Warning("Sélectionnez un article puis une case taille × couleur dans la matrice."); return; }
        var dialog = App.Services.GetRequiredService<StockMovementViewModel>();
        // The operation comes from the command parameter. Enum.Parse throws if it is not a
        // StockOperation member name.
        dialog.Init(SelectedVariant, Enum.Parse<StockOperation>(operation));
        // Only a confirmed dialog (true) triggers a reload.
        if (Dialogs.Show(dialog) is not true) return;
        await RunAsync(async () => { await LoadAsync(); await LoadHistoryCoreAsync(); });
    }

    [RelayCommand]
    private Task RefreshAsync() => RunAsync(async () => { await LoadAsync(); await LoadHistoryCoreAsync(); });

    [RelayCommand]
    private void Export()
    {
        var file = Dialogs.SaveFile("Classeur Excel (*.xlsx)|*.xlsx", $"Stock {DateTime.Now:yyyy-MM-dd}.xlsx");
        if (file is null) return;
        var headers = new List<string> { "Article", "Taille", "Couleur", "Code-barres", "Catégorie", "Quantité" };
        // The cost columns appear only with the cost permission. The header order must match the
        // order in which row values are concatenated below.
        if (ShowCost) headers.Add("Prix d'achat");
        headers.Add("Prix de vente");
        if (ShowCost) headers.Add("Valeur du stock");
        headers.AddRange(["Stock minimum", "État"]);
        // Exports what is currently filtered into Items, one row per active variant, ordered by
        // colour and then by size.
        var rows = Items.SelectMany(p => p.Variants.Where(v => v.IsActive)
            .OrderBy(v => v.Color?.SortOrder).ThenBy(v => v.Size?.SortOrder)
            .Select(v => new List<object?> { p.Name, v.Size?.Label, v.Color?.Name, v.Barcode, p.Category?.Name, v.Quantity }
                .Concat(ShowCost ? [(object?)v.Cost] : [])
                .Concat([v.Price])
                .Concat(ShowCost ? [(object?)v.StockValue] : [])
                .Concat([v.Min, v.State == StockState.Low ? "Stock faible" : v.State == StockState.OutOfStock ? "Rupture" : "En stock"])
                .ToList())).ToList();
        // These counters come from the whole list, not from the filtered rows.
        var sums = new List<(string, string)>
        {
            ("Articles", $"{ProductCount}"),
            ("Variantes en stock faible", $"{LowCount}"),
            ("Variantes en rupture", $"{OutCount}")
        };
        // When cost is visible, the stock value becomes the first summary line.
        if (ShowCost) sums.Insert(0, ("Valeur du stock (prix d'achat)", Money.Format(StockValue, "DA")));
        try
        {
            ExportService.ToExcel(file, "État du stock", sums,
                [new ExportService.Section("Stock", headers, rows)]);
            Toasts.Success("Export Excel enregistré.");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Toasts.Error($"Export impossible : {ex.Message}");
        }
    }

    partial void OnSearchTextChanged(string value) => ApplyFilter();
    partial void OnFilterChanged(StockFilter value) => ApplyFilter();
    /// <summary>
    /// Changing the product rebuilds the grid and drops the variant choice. If exactly one cell
    /// holds a variant, that cell is selected automatically.
    /// </summary>
    partial void OnSelectedChanged(Product? value)
    {
        BuildMatrix(value);
        SelectedVariant = null;
        var cells = MatrixRows.SelectMany(r => r.Cells).Where(c => c.Exists).ToList();
        if (cells.Count == 1) SelectCell(cells[0]);
        // The history depends on the product only when it is limited to the selected product.
        if (HistorySelectedOnly) LoadHistoryAsync();
    }

    /// <summary>
    /// Any change to the history filters reloads the movements.
    /// </summary>
    partial void OnHistoryFromChanged(DateTime? value) => LoadHistoryAsync();
    partial void OnHistoryToChanged(DateTime? value) => LoadHistoryAsync();
    partial void OnHistorySelectedOnlyChanged(bool value) => LoadHistoryAsync();
}
