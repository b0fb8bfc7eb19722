/*
 * Backs the dialog that creates or edits one product: its general fields plus a matrix of
 * variants, with one row per selected color and one column per size of the chosen grid. LoadAsync
 * must run first. It fills the lookup lists, copies the product into the bound properties while
 * _loading holds back matrix rebuilds, and then builds the matrix once. Matrix cells live in
 * _cells, keyed by size and color, so a checked state survives switching colors or grids on and
 * off. SaveAsync checks the input, turns the checked cells into VariantInput items and calls
 * update or create, closing with true on success.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ElreRia.Application;
using ElreRia.Domain;
using ElreRia.Infrastructure;
using System.Collections.ObjectModel;
using System.IO;

namespace ElreRia.Desktop.ViewModels;

/// <summary>
/// Fiche détaillée d'un article (données générales + matrice des variantes), avec code-barres scanné.
/// </summary>
public sealed partial class ProductEditorViewModel : DialogViewModelBase
{
    private readonly CatalogService _catalog;
    private readonly UserSession _session;
    private readonly AppPaths _paths;

    /// <summary>
    /// Null means creation; this decides Title, IsNew, CanEditPrices and whether SaveAsync calls
    /// create or update.
    /// </summary>
    private int? _id;
    private List<Category> _allCategories = [];
    /// <summary>
    /// Trimmed scanned code, or null when blank; on save it goes only to a new checked cell.
    /// </summary>
    private string? _pendingBarcode;

    public ProductEditorViewModel(CatalogService catalog, UserSession session, AppPaths paths)
    {
        _catalog = catalog;
        _session = session;
        _paths = paths;
    }

    public override string Title => _id is null ? "Nouvel article" : "Modifier l'article";
    public override double DialogWidth => 980;

    public ObservableCollection<Category> Categories { get; } = [];
    public ObservableCollection<Category> SubCategories { get; } = [];
    public ObservableCollection<Brand> Brands { get; } = [];
    public ObservableCollection<Collection> Collections { get; } = [];
    public ObservableCollection<Supplier> Suppliers { get; } = [];
    public ObservableCollection<SizeGrid> Grids { get; } = [];
    public ObservableCollection<ColorOption> ColorOptions { get; } = [];
    public ObservableCollection<Size> Sizes { get; } = [];
    public ObservableCollection<MatrixRow> Rows { get; } = [];
    public IReadOnlyList<GenderOption> Genders => GenderOption.All;

    /// <summary>Indique si une quantité initiale peut être saisie.</summary>
    public bool AllowInitialQuantity { get; set; } = true;
    public bool IsNew => _id is null;
    /// <summary>
    /// For an existing product, prices can be edited only when the current user is owner; no
    /// current user gives false.
    /// </summary>
    public bool CanEditPrices => IsNew || _session.Current?.IsOwner == true;
    public string? PendingBarcodeInfo => _pendingBarcode is null
        ? null : $"Le code scanné {_pendingBarcode} sera attribué à la case cochée.";

    public Product? Saved { get; private set; }

    [ObservableProperty] private string _name = "";
    [ObservableProperty] private string _reference = "";
    [ObservableProperty] private string _description = "";
    [ObservableProperty] private string _purchasePriceText = "0";
    [ObservableProperty] private string _salePriceText = "0";
    [ObservableProperty] private string _minStockText = "0";
    [ObservableProperty] private Category? _category;
    [ObservableProperty] private Category? _subCategory;
    [ObservableProperty] private Brand? _brand;
    [ObservableProperty] private Collection? _collection;
    [ObservableProperty] private GenderOption _gender = GenderOption.All[0];
    [ObservableProperty] private SizeGrid? _grid;
    [ObservableProperty] private Supplier? _supplier;
    [ObservableProperty] private string? _photoPath;
    [ObservableProperty] private bool _isActive = true;
    [ObservableProperty] private string? _error;
    /// <summary>
    /// Counts only cells in the visible Rows, so checked cells of colors that are not selected are
    /// left out.
    /// </summary>
    [ObservableProperty] private int _checkedCount;

    public async Task LoadAsync(int? productId, string? barcode = null)
    {
        // While true, RebuildMatrix returns at once, so setting Grid or selecting colors during
        // the load builds nothing until the single rebuild at the end.
        _loading = true;
        _id = productId;
        _pendingBarcode = string.IsNullOrWhiteSpace(barcode) ? null : barcode.Trim();
        _allCategories = await _catalog.ListCategoriesAsync(true);

        var product = productId is int id ? await _catalog.GetProductAsync(id) : null;

        // Only top-level categories are listed; an inactive one is kept only when it is the
        // product's current category, so the edit does not lose it. The lists below follow the
        // same rule.
        foreach (var c in _allCategories.Where(c => c.ParentId is null && (c.IsActive || c.Id == product?.CategoryId)))
            Categories.Add(c);
        foreach (var b in await _catalog.ListBrandsAsync(true))
            if (b.IsActive || b.Id == product?.BrandId) Brands.Add(b);
        foreach (var c in await _catalog.ListCollectionsAsync(true))
            if (c.IsActive || c.Id == product?.CollectionId) Collections.Add(c);
        foreach (var s in await _catalog.ListSuppliersAsync(true))
            if (s.IsActive || s.Id == product?.SupplierId) Suppliers.Add(s);
        foreach (var g in await _catalog.ListSizeGridsAsync(true))
            if (g.IsActive || g.Id == product?.SizeGridId) Grids.Add(g);

        // The first option carries a null color, which gives a row for variants without a color;
        // each option gets RebuildMatrix as its callback.
        ColorOptions.Add(new ColorOption(null, RebuildMatrix));
        foreach (var c in await _catalog.ListColorsAsync(true))
            if (c.IsActive || product?.Variants.Any(v => v.ColorId == c.Id) == true)
                ColorOptions.Add(new ColorOption(c, RebuildMatrix));

        if (product is null)
        {
            // Default grid for a new product: the first Clothing grid, else the first grid, else
            // null, which leaves the matrix empty.
            Grid = Grids.FirstOrDefault(g => g.Kind == SizeGridKind.Clothing) ?? Grids.FirstOrDefault();
            ColorOptions[0].IsSelected = true;
        }
        else
        {
            Name = product.Name;
            Reference = product.Reference ?? "";
            Description = product.Description ?? "";
            PurchasePriceText = product.PurchasePrice.ToString("0.##");
            SalePriceText = product.SalePrice.ToString("0.##");
            MinStockText = product.MinStock.ToString("0.###");
            // Setting Category runs OnCategoryChanged, which refills SubCategories; since _loading
            // is true, the category's default grid is not applied here.
            Category = Categories.FirstOrDefault(c => c.Id == product.CategoryId);
            // SubCategories was just filled by OnCategoryChanged on the previous line with the
            // active ones; an inactive current sub-category is added back so the edit keeps it.
            var sub = _allCategories.FirstOrDefault(c => c.Id == product.SubCategoryId && c.ParentId == product.CategoryId);
            if (sub is { IsActive: false }) SubCategories.Add(sub);
            SubCategory = sub;
            Brand = Brands.FirstOrDefault(b => b.Id == product.BrandId);
            Collection = Collections.FirstOrDefault(c => c.Id == product.CollectionId);
            // Expects product.Gender to match one entry of GenderOption.All; First throws if none
            // does.
            Gender = GenderOption.All.First(g => g.Value == product.Gender);
            Supplier = Suppliers.FirstOrDefault(s => s.Id == product.SupplierId);
            PhotoPath = product.PhotoPath;
            IsActive = product.IsActive;
            Grid = Grids.FirstOrDefault(g => g.Id == product.SizeGridId);
            foreach (var v in product.Variants)
            {
                // Cells are seeded from the stored variants, checked when the variant is active,
                // so the rebuild reuses them instead of creating blank ones.
                var cell = new MatrixCell(v.Size, v.Color, v) { IsChecked = v.IsActive };
                cell.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(MatrixCell.IsChecked)) CountChecked(); };
                _cells[(v.SizeId, v.ColorId)] = cell;
            }
            // A color is selected when some variant uses it; the null option is selected when a
            // variant has no ColorId, because null equals null.
            foreach (var o in ColorOptions)
                o.IsSelected = product.Variants.Any(v => v.ColorId == o.Color?.Id);
        }
        _loading = false;
        RebuildMatrix();
        // These properties are computed from fields rather than generated, so their change must be
        // raised by hand.
        OnPropertyChanged(nameof(Title));
        OnPropertyChanged(nameof(IsNew));
        OnPropertyChanged(nameof(CanEditPrices));
        OnPropertyChanged(nameof(PendingBarcodeInfo));
    }

    // Matrice : clé = (sizeId, colorId) → on conserve les cellules déjà chargées/cochées.
    private readonly Dictionary<(int, int?), MatrixCell> _cells = [];
    private bool _loading;

    /// <summary>
    /// Lists only the active children of the new category; a null category leaves the list empty.
    /// </summary>
    partial void OnCategoryChanged(Category? value)
    {
        SubCategories.Clear();
        if (value is null) return;
        foreach (var sub in _allCategories.Where(c => c.ParentId == value.Id && c.IsActive))
            SubCategories.Add(sub);
        // Matrice par défaut de la catégorie à la création.
        if (!_loading && IsNew && value.DefaultSizeGridId is int gid)
        {
            var grid = Grids.FirstOrDefault(g => g.Id == gid);
            if (grid is not null) Grid = grid;
        }
    }

    partial void OnGridChanged(SizeGrid? value) => RebuildMatrix();

    /// <summary>
    /// Rows follow the order of ColorOptions and cells follow Grid.Sizes, so each row lines up with
    /// the Sizes header.
    /// </summary>
    private void RebuildMatrix()
    {
        if (_loading) return;
        Sizes.Clear();
        Rows.Clear();
        if (Grid is null) return;
        foreach (var s in Grid.Sizes) Sizes.Add(s);

        var selectedColors = ColorOptions.Where(o => o.IsSelected).ToList();
        foreach (var option in selectedColors)
        {
            var cells = Grid.Sizes.Select(s =>
            {
                // The color part of the key is null for the no-color row.
                var key = (s.Id, option.Color?.Id);
                if (!_cells.TryGetValue(key, out var cell))
                {
                    // AllowInitialQuantity is read only when a cell is created; changing it later
                    // leaves existing cells as they are.
                    cell = new MatrixCell(s, option.Color, null) { AllowQuantity = AllowInitialQuantity };
                    cell.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(MatrixCell.IsChecked)) CountChecked(); };
                    _cells[key] = cell;
                }
                return cell;
            }).ToList();
            Rows.Add(new MatrixRow(option, cells));
        }
        CountChecked();
    }

    private void CountChecked() => CheckedCount = Rows.SelectMany(r => r.Cells).Count(c => c.IsChecked);

    [RelayCommand]
    private void ToggleRow(MatrixRow row)
    {
        // If any cell of the row is unchecked, all become checked; if all are checked, all become
        // unchecked.
        var check = row.Cells.Any(c => !c.IsChecked);
        foreach (var c in row.Cells) c.IsChecked = check;
    }

    [RelayCommand]
    private void BrowsePhoto()
    {
        var path = Dialogs.OpenFile("Images (*.png;*.jpg;*.jpeg)|*.png;*.jpg;*.jpeg", "Photo de l'article");
        if (path is null) return;
        // The copy gets a new GUID name with the source extension, so two picks of the same file
        // give two separate stored files.
        var stored = Path.Combine(_paths.ImagesDir, $"{Guid.NewGuid():N}{Path.GetExtension(path)}");
        File.Copy(path, stored);
        PhotoPath = stored;
    }

    [RelayCommand]
    private void ClearPhoto() => PhotoPath = null;

    [RelayCommand]
    private Task SaveAsync() => RunAsync(async () =>
    {
        Error = null;
        // Checks run in order: grid, then numbers (the first bad one sets Error), then at least
        // one checked cell, then the barcode rule.
        if (Grid is null) { Error = "Choisissez une grille de tailles."; return; }
        if (!TryNum(PurchasePriceText, "Prix d'achat", out var buy) ||
            !TryNum(SalePriceText, "Prix de vente", out var sell) ||
            !TryNum(MinStockText, "Stock minimum", out var min)) return;

        var checkedCells = Rows.SelectMany(r => r.Cells).Where(c => c.IsChecked).ToList();
        if (checkedCells.Count == 0)
        {
            Error = "Cochez au moins une taille dans la matrice.";
            return;
        }
        // Un code-barres scanné ne doit désigner qu'une seule variante : on exige donc
        // une seule nouvelle case cochée pour le lui attribuer.
        var newCells = checkedCells.Where(c => c.IsNew).ToList();
        // With a scanned code, zero new checked cells fail as well as two or more, for example
        // when only existing variants are checked.
        if (_pendingBarcode is not null && newCells.Count != 1)
        {
            Error = $"Cochez une seule nouvelle case pour lui attribuer le code scanné {_pendingBarcode}.";
            return;
        }

        var variants = new List<VariantInput>();
        foreach (var cell in checkedCells)
        {
            decimal qty = 0;
            // Quantity is read only when the cell shows it and is 0 otherwise; one bad quantity
            // stops the whole save.
            if (cell.ShowQuantity && !TryNum(cell.QuantityText, "Quantité " + cell.Size.Label, out qty)) return;
            // Only new cells get the scanned code; existing cells send their own stored prices and
            // minimum stock, and new cells send null for these.
            variants.Add(new VariantInput(cell.Size.Id, cell.Color?.Id,
                cell.IsNew ? _pendingBarcode : null, cell.Existing?.SalePrice,
                cell.Existing?.PurchasePrice, cell.Existing?.MinStock,
                qty, true));
        }

        // This warning comes after all checks pass; answering no stops the save without setting
        // Error.
        if (sell < buy && !Dialogs.Confirm("Prix de vente",
            "Le prix de vente est inférieur au prix d'achat. Enregistrer quand même ?", "Confirmer", false)) return;

        var input = new ProductInput
        {
            Name = Name,
            Reference = Reference,
            Description = Description,
            PurchasePrice = buy,
            SalePrice = sell,
            MinStock = min,
            CategoryId = Category?.Id,
            SubCategoryId = SubCategory?.Id,
            BrandId = Brand?.Id,
            CollectionId = Collection?.Id,
            Gender = Gender.Value,
            SizeGridId = Grid.Id,
            SupplierId = Supplier?.Id,
            PhotoPath = PhotoPath,
            IsActive = IsActive,
            Variants = variants,
        };
        try
        {
            Saved = _id is int id
                ? await _catalog.UpdateProductAsync(id, input)
                : await _catalog.CreateProductAsync(input);
        }
        catch (BusinessException ex)
        {
            Error = ex.Message;
            return;
        }
        // The count shown in the toast is the number of checked cells sent, not of variants
        // created.
        Toasts.Success($"Article « {Saved.Name} » enregistré ({checkedCells.Count} variante(s)).");
        Close(true);
    });

    [RelayCommand]
    private void Cancel() => Close(false);

    /// <summary>
    /// Blank text counts as 0 and passes; text that does not parse, or a negative value such as
    /// "-3", sets Error with the field name and returns false.
    /// </summary>
    private bool TryNum(string text, string field, out decimal value)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            value = 0;
            return true;
        }
        if (ImportService.TryParseDecimal(text, out value) && value >= 0) return true;
        Error = $"« {field} » : valeur invalide.";
        return false;
    }
}
