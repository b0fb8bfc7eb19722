/*
 * Drives the catalog product list: it builds the category choices, keeps the list in step with the
 * search text, category and status filters, and opens editor, label and import dialogs that
 * trigger a reload when they succeed. On navigation, the category options are built while _loading
 * is set, so the property-change handlers skip reloading until one ReloadAsync runs at the end.
 * Every filter change goes through Refresh, which catches and toasts errors. ReloadAsync uses the
 * _seq counter so that only the latest request fills Products. Several commands check CanManage
 * before acting.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using ElreRia.Application;
using ElreRia.Desktop.Services;
using ElreRia.Domain;

namespace ElreRia.Desktop.ViewModels;

/// <summary>A category entry for the filter combo (Id = null means all categories).</summary>
public sealed record CategoryOption(int? Id, string Label);

/// <summary>Plain catalog products: search, filters, and owner-level actions.</summary>
[RequiresPermission(Permission.ManageCatalog)]
public sealed partial class ProductsViewModel(
    ShellViewModel shell, CatalogService catalog, UserSession session, AdminService admin)
    : ViewModelBase, INavigable
{
    private ShellViewModel _shell = shell;
    private CatalogService _catalog = catalog;
    private UserSession _session = session;
    private AdminService _admin = admin;
    private bool _loading;
    /// <summary>
    /// Reload counter: each ReloadAsync takes the next number, and a reload whose number is no
    /// longer current when its search returns drops its rows.
    /// </summary>
    private int _seq;

    [ObservableProperty] private string _searchText = "";
    [ObservableProperty] private CategoryOption? _selectedCategory;
    /// <summary>
    /// "Active" searches without inactive products, and any other value includes them. "Inactive"
    /// then keeps only the inactive rows, so another value such as "All" shows both.
    /// </summary>
    [ObservableProperty] private string _statusFilter = "Active";
    [ObservableProperty] private Product? _selected;
    [ObservableProperty] private int _count;

    public ObservableCollection<Product> Products { get; } = [];
    public ObservableCollection<CategoryOption> CategoryOptions { get; } = [];

    /// <summary>
    /// False when there is no current user as well as for non-owners.
    /// </summary>
    public bool IsOwner => _session.Current?.IsOwner == true;
    public bool CanManage => _session.Has(Permission.ManageCatalog);

    /// <summary>Purchase price (cost) — shown with the report rights.</summary>
    public bool ShowPurchasePrice => _session.Has(Permission.ViewReports);

    public async Task OnNavigatedToAsync(object? parameter)
    {
        // Setting SelectedCategory and SearchText below fires the change handlers; while this flag
        // is set they skip reloading, so one reload runs at the end.
        // Categories are read first, so a failed read cannot leave the flag set.
        var cats = await _catalog.ListCategoriesAsync(includeInactive: true);
        _loading = true;
        CategoryOptions.Clear();
        CategoryOptions.Add(new CategoryOption(null, "Toutes les catégories"));
        // Each root category followed by its sub-categories.
        foreach (var root in cats.Where(c => c.ParentId is null))
        {
            CategoryOptions.Add(new CategoryOption(root.Id, root.Name));
            foreach (var child in cats.Where(c => c.ParentId == root.Id))
                CategoryOptions.Add(new CategoryOption(child.Id, "    › " + child.Name));
        }
        // Optional category handed over as the navigation parameter.
        var cat = parameter as Category;
        // Falls back to the "all categories" entry when no parameter category is given or its Id
        // is not among the options.
        SelectedCategory = cat is null
            ? CategoryOptions[0]
            : (CategoryOptions.FirstOrDefault(o => o.Id == cat.Id) ?? CategoryOptions[0]);
        // A string parameter is taken as the initial search text instead of a category.
        if (parameter is string s) SearchText = s;
        _loading = false;
        await ReloadAsync();
    }

    partial void OnSearchTextChanged(string value) => Refresh();
    partial void OnSelectedCategoryChanged(CategoryOption? value) => Refresh();
    partial void OnStatusFilterChanged(string value) => Refresh();

    /// <summary>
    /// This is async void because the synchronous partial change handlers call it, and nothing
    /// awaits it, so every exception must be caught here.
    /// </summary>
    private async void Refresh()
    {
        if (_loading) return;
        try { await ReloadAsync(); }
        catch (BusinessException ex) { Toasts.Error(ex.Message); }
        catch (Exception ex) { Toasts.Error("Chargement des articles impossible : " + ex.Message); }
    }

    private async Task ReloadAsync()
    {
        // Example: two quick keystrokes start reloads 5 and 6. If reload 5 finishes after 6 has
        // begun, 5 != 6 and it returns without touching the list.
        var seq = ++_seq;
        var rows = await _catalog.SearchProductsAsync(
            SearchText, SelectedCategory?.Id,
            includeInactive: StatusFilter != "Active", int.MaxValue);
        if (seq != _seq) return;
        // The search only includes or excludes inactive products, so the "Inactive" view is
        // narrowed here on the client.
        if (StatusFilter == "Inactive") rows = rows.Where(p => !p.IsActive).ToList();

        // The selection is restored by Id because the list is refilled with the new rows. If the
        // product is gone, Selected becomes null.
        var selectedId = Selected?.Id;
        Products.Clear();
        foreach (var p in rows) Products.Add(p);
        Selected = Products.FirstOrDefault(p => p.Id == selectedId);
        Count = Products.Count;
    }

    [RelayCommand]
    private async Task NewProductAsync()
    {
        if (!CanManage) return;
        var vm = App.Services.GetRequiredService<ProductEditorViewModel>();
        // Stops when RunAsync reports false, so no dialog opens on a failed load.
        if (!await RunAsync(() => vm.LoadAsync(null))) return;
        // Only an explicit true result counts as saved; false or null leave the list as is.
        if (Dialogs.Show(vm) != true) return;
        await ReloadAsync();
        // Offer barcode labels for the product just created.
        if (CanPrintLabels && vm.Saved is { } saved
            && Dialogs.Confirm("Étiquettes",
                $"Imprimer maintenant les étiquettes code-barres de « {saved.Name} » ?", "Imprimer les étiquettes"))
            await OpenLabelsAsync(saved.Id);
    }

    public bool CanPrintLabels => _session.Has(Permission.SellAndDiscount);

    [RelayCommand]
    private Task LabelsAsync(Product? product)
    {
        // When the command is invoked without an argument, the current selection is used.
        if (product is null) product = Selected;
        if (product is null) return Task.CompletedTask;
        return OpenLabelsAsync(product.Id);
    }

    private async Task OpenLabelsAsync(int productId)
    {
        var vm = App.Services.GetRequiredService<LabelsViewModel>();
        if (await RunAsync(() => vm.LoadAsync(productId)))
            Dialogs.Show(vm);
    }

    [RelayCommand]
    private Task OpenReferencesAsync() => _shell.GoAsync("ReferencesViewModel");

    [RelayCommand]
    private async Task EditAsync(Product? product)
    {
        product ??= Selected;
        if (product is null || !CanManage) return;
        var vm = App.Services.GetRequiredService<ProductEditorViewModel>();
        if (!await RunAsync(() => vm.LoadAsync(product.Id))) return;
        if (Dialogs.Show(vm) == true) await ReloadAsync();
    }

    [RelayCommand]
    private async Task DeleteAsync(Product product)
    {
        // There is no fallback to Selected here, so a null argument does nothing.
        if (product is null) return;
        if (!Dialogs.Confirm("Supprimer l'article", $"Supprimer définitivement « {product.Name} » ?", "Supprimer", true)) return;
        if (await RunAsync(() => _admin.DeleteProductAsync(product.Id), "Article supprimé.")) await ReloadAsync();
    }

    [RelayCommand]
    private async Task ToggleActiveAsync(Product? product)
    {
        product ??= Selected;
        if (product is null || !CanManage) return;
        // Worked out before confirming, because it picks both the dialog wording and the success
        // message.
        var activate = !product.IsActive;
        if (!(activate
            ? Dialogs.Confirm("Réactiver l'article", $"Réactiver « {product.Name} » ? Il sera de nouveau proposé à la vente.", "Réactiver")
            : Dialogs.Confirm("Désactiver l'article", $"Désactiver « {product.Name} » ? Il ne sera plus proposé à la vente (l'historique est conservé).", "Désactiver", true)))
            return;
        // The reload runs inside RunAsync alongside the state change, so a failed reload is
        // handled the same way as a failed toggle.
        await RunAsync(async () =>
        {
            await _catalog.SetProductActiveAsync(product.Id, activate);
            await ReloadAsync();
        }, activate ? "Article réactivé." : "Article désactivé.");
    }

    [RelayCommand]
    private Task OpenCategoriesAsync() => _shell.GoAsync("CategoriesViewModel");

    [RelayCommand]
    private async Task ImportAsync()
    {
        if (!CanManage) return;
        var vm = App.Services.GetRequiredService<ImportProductsViewModel>();
        // The import dialog is shown without a separate load step, and the list reloads only on a
        // true result.
        if (Dialogs.Show(vm) == true) await ReloadAsync();
    }
}
