/*
 * Lets users manage catalog categories as a two-level tree of root categories and their direct
 * sub-categories, backed by CatalogService. The list view model loads every category, groups each
 * root with its children into Roots, and reloads after each successful change. To add or edit, it
 * gets a CategoryEditorViewModel from App.Services and calls Init with the flat list before
 * showing it as a dialog. The editor saves through the service and closes with true only on
 * success, which is what triggers the reload.
 */
using System.Collections.ObjectModel;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using ElreRia.Application;
using ElreRia.Desktop.Services;
using ElreRia.Desktop.Views;
using ElreRia.Domain;

namespace ElreRia.Desktop.ViewModels;

/// <summary>
/// Administration des catégories, organisées en arbre à deux niveaux : les rayons
/// principaux (catégories racines) et leurs sous-catégories. Permission
/// <see cref="Permission.ManageCatalog"/> (le vendeur ne gère pas le catalogue).
/// </summary>
[RequiresPermission(Permission.ManageCatalog)]
public sealed partial class CategoriesViewModel : ViewModelBase, INavigable
{
    /// <summary>
    /// Used only by BackAsync to navigate back to the products screen.
    /// </summary>
    private readonly ShellViewModel _shell;
    private readonly CatalogService _catalog;

    public CategoriesViewModel(ShellViewModel shell, CatalogService catalog)
    {
        _shell = shell;
        _catalog = catalog;
        Roots = new ObservableCollection<CategoryNode>();
    }

    public ObservableCollection<CategoryNode> Roots { get; }

    /// <summary>
    /// Flat list from the last reload, replaced on each reload; it builds the tree and is passed to
    /// the editor to fill the parent choices.
    /// </summary>
    private List<Category> _all = [];

    public Task OnNavigatedToAsync(object? parameter) => ReloadAsync();

    /// <summary>
    /// Roots is cleared first so items are not duplicated, and only direct children of roots are
    /// attached. For example, A(1, no parent), B(2, parent 1) and C(3, no parent) give two nodes: A
    /// with [B] and C with no children.
    /// </summary>
    private async Task ReloadAsync()
    {
        _all = await _catalog.ListCategoriesAsync(true);
        Roots.Clear();
        foreach (var root in _all.Where(c => c.ParentId is null))
            Roots.Add(new CategoryNode(root, _all.Where(c => c.ParentId == root.Id).ToList()));
    }

    [RelayCommand]
    private Task AddAsync() => EditAsync(null, null);

    [RelayCommand]
    private Task AddSubAsync(Category parent) => EditAsync(null, parent.Id);

    [RelayCommand]
    private Task EditCategoryAsync(Category category) => EditAsync(category, category.ParentId);

    /// <summary>
    /// Reloads only when the dialog returns true, so cancelling or closing the dialog leaves the
    /// tree unchanged.
    /// </summary>
    private async Task EditAsync(Category? category, int? parentId)
    {
        var vm = App.Services.GetRequiredService<CategoryEditorViewModel>();
        vm.Init(category, parentId, _all);
        if (Dialogs.Show(vm) == true)
            await RunAsync(ReloadAsync);
    }

    [RelayCommand]
    private async Task ToggleActiveAsync(Category category)
    {
        // Only deactivation asks for confirmation; reactivation runs directly, and the success
        // message matches the new state.
        var activate = !category.IsActive;
        if (!activate && !Dialogs.Confirm("Désactiver la catégorie",
                $"Désactiver « {category.Name} » ? Elle ne sera plus proposée sur l'accueil ni dans les fiches produits. " +
                "Les produits existants sont conservés.", "Désactiver", danger: true))
            return;

        await RunAsync(async () =>
        {
            await _catalog.SetCategoryActiveAsync(category.Id, activate);
            await ReloadAsync();
        }, activate ? "Catégorie réactivée." : "Catégorie désactivée.");
    }

    [RelayCommand]
    private Task MoveUpAsync(Category category) => MoveAsync(category, -1);

    [RelayCommand]
    private Task MoveDownAsync(Category category) => MoveAsync(category, +1);

    /// <summary>
    /// The direction is -1 for up and +1 for down; the list is reloaded afterwards so the new order
    /// shows.
    /// </summary>
    private Task MoveAsync(Category category, int direction) => RunAsync(async () =>
    {
        await _catalog.MoveCategoryAsync(category.Id, direction);
        await ReloadAsync();
    });

    [RelayCommand]
    private Task BackAsync() => _shell.GoAsync(nameof(ProductsViewModel));
}

public sealed partial class CategoryEditorViewModel : DialogViewModelBase
{
    private readonly CatalogService _catalog;
    /// <summary>
    /// Null means a new category. It selects the title and is passed to SaveCategoryAsync.
    /// </summary>
    private int? _id;

    /// <summary>
    /// Defaults for a new category: box icon, blue colour, active, and a parent that can be
    /// changed.
    /// </summary>
    public CategoryEditorViewModel(CatalogService catalog)
    {
        _catalog = catalog;
        Parents = [];
        _name = "";
        _description = "";
        _icon = "📦";
        _color = "#3B82F6";
        _isActive = true;
        CanChangeParent = true;
    }

    /// <summary>
    /// Editing takes priority, so editing a sub-category still shows the edit title; otherwise the
    /// selected parent decides.
    /// </summary>
    public override string Title => _id is not null ? "Modifier la catégorie"
                                  : ParentId is not null ? "Nouvelle sous-catégorie"
                                  : "Nouvelle catégorie";

    public override double DialogWidth => 720;

    [ObservableProperty] private string _name;
    [ObservableProperty] private string _description;
    [ObservableProperty] private CategoryOption? _parent;
    [ObservableProperty] private string _icon;
    [ObservableProperty] private string _color;
    [ObservableProperty] private bool _isActive;
    [ObservableProperty] private string? _error;

    /// <summary>
    /// For a new category, the title depends on the parent choice, so the view has to re-read it.
    /// </summary>
    partial void OnParentChanged(CategoryOption? value) => OnPropertyChanged(nameof(Title));

    public static IReadOnlyList<string> Icons { get; } =
    [
        "💄", "🛒", "🧴", "🚬", "🧼", "🏠", "🥤", "📦", "👕", "👟", "👜", "🎧", "📱", "💻", "🔌",
        "🍞", "🥛", "🧃", "🍫", "🍬", "🧀", "🥩", "🐟", "🍎", "🥫", "☕", "🧂", "🧻", "🧽", "🧹",
        "🪥", "💊", "🍼", "🧸", "✏️", "🔋", "🎁", "🥖", "🍝", "🍚", "🫒", "🍯", "🥚", "🧈", "🍵",
        "💧", "🌸", "🧷", "💡", "🔧", "🪒", "🐾",
    ];

    public static IReadOnlyList<string> Colors { get; } =
    [
        "#EC4899", "#22C55E", "#3B82F6", "#F97316", "#06B6D4", "#8B5CF6", "#10B981", "#64748B",
        "#EF4444", "#EAB308", "#14B8A6", "#A855F7",
    ];

    public List<CategoryOption> Parents { get; }

    /// <summary>
    /// The first option has a null id, so choosing it makes the category a root.
    /// </summary>
    private int? ParentId => Parent?.Id;

    public bool CanChangeParent { get; private set; }

    public void Init(Category? category, int? parentId, IReadOnlyList<Category> all)
    {
        _id = category?.Id;
        // Un rayon qui a déjà des sous-catégories reste un rayon principal.
        CanChangeParent = category is null || all.All(c => c.ParentId != category.Id);

        // When the parent cannot change, this option is the only one, so a category that has
        // children stays a root. Otherwise the candidates are the other roots, with inactive ones
        // labelled.
        Parents.Add(new CategoryOption(null, "Aucune (catégorie principale)"));
        if (CanChangeParent)
        {
            foreach (var c in all.Where(c => c.ParentId is null && c.Id != category?.Id))
                Parents.Add(new CategoryOption(c.Id, c.IsActive ? c.Name : c.Name + " (désactivée)"));
        }
        // Falls back to the root option when parentId matches no option. For example, a parent
        // that is itself a sub-category is not listed.
        Parent = Parents.FirstOrDefault(p => p.Id == parentId) ?? Parents[0];

        if (category is not null)
        {
            Name = category.Name;
            Description = category.Description ?? "";
            // An icon outside Icons is replaced by the box, so the picker always has a matching
            // item.
            Icon = Icons.Contains(category.Icon) ? category.Icon : "📦";
            Color = category.Color;
            IsActive = category.IsActive;
        }
        else if (parentId is int pid && all.FirstOrDefault(c => c.Id == pid) is { } parentCat)
        {
            // Sous-catégorie : on part des couleur/icône du rayon parent, modifiables ensuite.
            Icon = Icons.Contains(parentCat.Icon) ? parentCat.Icon : Icon;
            Color = parentCat.Color;
        }

        // _id and CanChangeParent are not observable, so their change is raised by hand after
        // Init.
        OnPropertyChanged(nameof(Title));
        OnPropertyChanged(nameof(CanChangeParent));
    }

    [RelayCommand]
    private Task SaveAsync() => RunAsync(async () =>
    {
        // The error is cleared before each attempt. A BusinessException message is shown inline
        // and the dialog stays open for correction.
        Error = null;
        try
        {
            await _catalog.SaveCategoryAsync(_id, Name, Description, ParentId, Icon, Color, IsActive);
        }
        catch (BusinessException ex)
        {
            Error = ex.Message;
            return;
        }
        // The toast shows the trimmed name.
        Toasts.Success($"Catégorie « {Name.Trim()} » enregistrée.");
        Close(true);
    });

    [RelayCommand]
    private void Cancel() => Close(false);
}
