/*
 * Edits four reference lists (size grids, colors, brands and collections), each with a list, a
 * selected item and form fields. Navigating here loads all four lists through CatalogService,
 * inactive entries included. Selecting an item copies its values into the form through the
 * generated On…Changed hooks, and a null selection resets the form to defaults, which is all the
 * New commands do. Each save sends the form to the service. If RunAsync reports success, it
 * reloads every list and reselects the saved item by its trimmed name.
 */
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ElreRia.Application;
using ElreRia.Desktop.Services;
using ElreRia.Domain;

namespace ElreRia.Desktop.ViewModels;

[RequiresPermission(Permission.ManageCatalog)]
public sealed partial class ReferencesViewModel : ViewModelBase, INavigable
{
    private readonly CatalogService _catalog;

    public ReferencesViewModel(CatalogService catalog)
    {
        _catalog = catalog;
        Grids = new ObservableCollection<SizeGrid>();
        Colors = new ObservableCollection<Color>();
        Brands = new ObservableCollection<Brand>();
        Collections = new ObservableCollection<Collection>();
        _gridName = "";
        // The first kind option is the default, and the same fallback is used when a selection is
        // cleared.
        _gridKind = GridKindOption.All[0];
        _gridSizes = "";
        _gridActive = true;
        _colorName = "";
        // This default hex must match the one restored in OnSelectedColorChanged.
        _colorHex = "#64748B";
        _colorActive = true;
        _brandName = "";
        _brandActive = true;
        _collectionName = "";
        _collectionActive = true;
    }

    public ObservableCollection<SizeGrid> Grids { get; }
    public ObservableCollection<Color> Colors { get; }
    public ObservableCollection<Brand> Brands { get; }
    public ObservableCollection<Collection> Collections { get; }

    public IReadOnlyList<GridKindOption> Kinds => GridKindOption.All;

    public Task OnNavigatedToAsync(object? parameter) => RunAsync(LoadAsync);

    private async Task LoadAsync()
    {
        // includeInactive is true so that deactivated entries still appear and can be reactivated
        // from the form.
        Fill(Grids, await _catalog.ListSizeGridsAsync(includeInactive: true));
        Fill(Colors, await _catalog.ListColorsAsync(includeInactive: true));
        Fill(Brands, await _catalog.ListBrandsAsync(includeInactive: true));
        Fill(Collections, await _catalog.ListCollectionsAsync(includeInactive: true));
    }

    /// <summary>
    /// Clears and refills the existing instance rather than replacing it, because the collection
    /// properties are get-only and bound views hold these instances.
    /// </summary>
    private static void Fill<T>(ObservableCollection<T> target, IEnumerable<T> items)
    {
        target.Clear();
        foreach (var item in items)
            target.Add(item);
    }

    [ObservableProperty] private int _tabIndex;

    partial void OnSelectedGridChanged(SizeGrid? value)
    {
        GridName = value?.Name ?? "";
        // Falls back to Kinds[0] when nothing is selected or the grid's Kind matches no option.
        GridKind = Kinds.FirstOrDefault(k => k.Value == value?.Kind) ?? Kinds[0];
        // Sizes are listed one per line in ascending SortOrder; labels S with order 2 and M with
        // order 1 give "M" then "S".
        GridSizes = value is null
            ? ""
            : string.Join(Environment.NewLine, value.Sizes.OrderBy(s => s.SortOrder).Select(s => s.Label));
        GridActive = value?.IsActive ?? true;
    }

    partial void OnSelectedColorChanged(Color? value)
    {
        ColorName = value?.Name ?? "";
        ColorHex = value?.Hex ?? "#64748B";
        ColorActive = value?.IsActive ?? true;
    }

    partial void OnSelectedBrandChanged(Brand? value)
    {
        BrandName = value?.Name ?? "";
        BrandActive = value?.IsActive ?? true;
    }

    partial void OnSelectedCollectionChanged(Collection? value)
    {
        CollectionName = value?.Name ?? "";
        CollectionStart = value?.StartDate;
        CollectionEnd = value?.EndDate;
        CollectionActive = value?.IsActive ?? true;
    }

    // ── Size grids ───────────────────────────────────────────────────

    [ObservableProperty] private SizeGrid? _selectedGrid;
    [ObservableProperty, NotNull] private string? _gridName;
    [ObservableProperty, NotNull] private GridKindOption? _gridKind;
    [ObservableProperty, NotNull] private string? _gridSizes;
    [ObservableProperty] private bool _gridActive;

    [RelayCommand]
    private void NewGrid() => SelectedGrid = null;

    [RelayCommand]
    private async Task SaveGridAsync()
    {
        // Newlines and semicolons both separate sizes, and entries empty after trimming are
        // dropped, so "S; M\r\n\r\nL" yields S, M and L.
        var labels = GridSizes.Split(new[] { '\r', '\n', ';' }, StringSplitOptions.RemoveEmptyEntries
            | StringSplitOptions.TrimEntries);
        // Id is null when no grid is selected, as after NewGrid.
        var id = SelectedGrid?.Id;
        var ok = await RunAsync(() => _catalog.SaveSizeGridAsync(
            id, GridName, GridKind!.Value, labels, GridActive), "Grille enregistrée.");
        if (ok)
        {
            await RunAsync(LoadAsync);
            // Matches by trimmed name because the list was rebuilt and holds new instances; if
            // nothing matches, the selection becomes null and the form resets.
            SelectedGrid = Grids.FirstOrDefault(g => g.Name == GridName.Trim());
        }
    }

    // ── Colors ───────────────────────────────────────────────────────

    [ObservableProperty] private Color? _selectedColor;
    [ObservableProperty, NotNull] private string? _colorName;
    [ObservableProperty, NotNull] private string? _colorHex;
    [ObservableProperty] private bool _colorActive;

    [RelayCommand]
    private void NewColor() => SelectedColor = null;

    [RelayCommand]
    private async Task SaveColorAsync()
    {
        var id = SelectedColor?.Id;
        var ok = await RunAsync(() => _catalog.SaveColorAsync(id, ColorName, ColorHex, ColorActive),
            "Couleur enregistrée.");
        if (ok)
        {
            await RunAsync(LoadAsync);
            // Reselecting raises OnSelectedColorChanged, which rewrites the form fields from the
            // reloaded color.
            SelectedColor = Colors.FirstOrDefault(c => c.Name == ColorName.Trim());
        }
    }

    // ── Brands ───────────────────────────────────────────────────────

    [ObservableProperty] private Brand? _selectedBrand;
    [ObservableProperty, NotNull] private string? _brandName;
    [ObservableProperty] private bool _brandActive;

    [RelayCommand]
    private void NewBrand() => SelectedBrand = null;

    [RelayCommand]
    private async Task SaveBrandAsync()
    {
        var id = SelectedBrand?.Id;
        // Brands carry only a name and an active flag, so the save sends just those with the id.
        var ok = await RunAsync(() => _catalog.SaveBrandAsync(id, BrandName, BrandActive), "Marque enregistrée.");
        if (ok)
        {
            await RunAsync(LoadAsync);
            SelectedBrand = Brands.FirstOrDefault(b => b.Name == BrandName.Trim());
        }
    }

    // ── Collections ──────────────────────────────────────────────────

    [ObservableProperty] private Collection? _selectedCollection;
    [ObservableProperty, NotNull] private string? _collectionName;
    [ObservableProperty] private DateTime? _collectionStart;
    [ObservableProperty] private DateTime? _collectionEnd;
    [ObservableProperty] private bool _collectionActive;

    [RelayCommand]
    private void NewCollection() => SelectedCollection = null;

    [RelayCommand]
    private async Task SaveCollectionAsync()
    {
        var id = SelectedCollection?.Id;
        // Start and end dates may be null; a cleared selection sets both to null.
        var ok = await RunAsync(() => _catalog.SaveCollectionAsync(
            id, CollectionName, CollectionStart, CollectionEnd, CollectionActive), "Collection enregistrée.");
        if (ok)
        {
            await RunAsync(LoadAsync);
            // As with the other tabs, the saved collection is found again by its trimmed name
            // after the reload.
            SelectedCollection = Collections.FirstOrDefault(c => c.Name == CollectionName.Trim());
        }
    }
}
