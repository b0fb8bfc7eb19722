/*
 * Lists suppliers with a text filter and shows the selected supplier's purchases with their total.
 * LoadAsync fetches the full list into _all, ApplyFilter copies the matching subset into Items,
 * and setting Selected starts LoadPurchasesAsync through OnSelectedChanged. Adding, editing and
 * deleting each go through a dialog and then a reload, while a new SearchText only refilters the
 * cached list.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using ElreRia.Application;
using ElreRia.Desktop.Services;
using ElreRia.Domain;

namespace ElreRia.Desktop.ViewModels;

/// <summary>Fournisseurs CRUD (liste, recherche, détails + achats).</summary>
[RequiresPermission(Permission.ManageSuppliers)]
public sealed partial class SuppliersViewModel : ViewModelBase, INavigable
{
    private readonly CatalogService _catalog;
    private readonly StockLookupService _lookup;
    private readonly AdminService _admin;
    private readonly UserSession _session;

    /// <summary>
    /// Unfiltered copy of the last fetched list; ApplyFilter reads only from here, so typing never
    /// calls the service.
    /// </summary>
    private List<Supplier> _all = new List<Supplier>();

    [ObservableProperty]
    private string _searchText = "";

    [ObservableProperty]
    private Supplier? _selected;

    [ObservableProperty]
    private decimal _purchasesTotal;
    public SuppliersViewModel(CatalogService catalog, StockLookupService lookup, AdminService admin, UserSession session)
    {
        _catalog = catalog;
        _lookup = lookup;
        _admin = admin;
        _session = session;
        _all = new List<Supplier>();
        Items = new ObservableCollection<Supplier>();
        Purchases = new ObservableCollection<Purchase>();
        _searchText = "";
    }

    public bool IsOwner => _session.Current?.IsOwner ?? false;

    [RelayCommand]
    private async Task DeleteSelectedAsync()
    {
        Supplier? supplier = Selected;
        if (supplier == null)
        {
            return;
        }

        if (!Dialogs.Confirm("Supprimer le fournisseur", $"Supprimer définitivement « {supplier.Name} » ?", "Supprimer", danger: true))
        {
            return;
        }

        // The reload starts after the delete's RunAsync has returned and reset IsBusy in its
        // finally block, so the second RunAsync is not refused as busy.
        if (await RunAsync(() => _admin.DeleteSupplierAsync(supplier.Id), "Fournisseur supprimé."))
        {
            await RunAsync(() => LoadAsync());
        }
    }

        public ObservableCollection<Supplier> Items { get; }

        public ObservableCollection<Purchase> Purchases { get; }

        public Task OnNavigatedToAsync(object? parameter)
        {
            return LoadAsync();
        }

        private async Task LoadAsync(int? keep = null)
        {
            _all = await _catalog.ListSuppliersAsync(true);
            ApplyFilter();
            // Restores the supplier whose id is keep if it is still listed, otherwise the first
            // item, or null when the list is empty.
            Selected = Items.FirstOrDefault((Supplier s) => s.Id == keep) ?? Items.FirstOrDefault();
        }

        private void ApplyFilter()
        {
            // A blank search keeps every supplier. Name matching ignores case, phone matching is
            // case-sensitive, and a null phone never matches; searching " dup " finds "Dupont".
            string t = SearchText.Trim();
            Items.Clear();
            foreach (Supplier item in _all.Where((Supplier s) =>
                     t.Length == 0
                     || s.Name.Contains(t, StringComparison.CurrentCultureIgnoreCase)
                     || (s.Phone?.Contains(t) ?? false)))
            {
                Items.Add(item);
            }
        }

        private async Task LoadPurchasesAsync(Supplier? s)
        {
            Purchases.Clear();
            PurchasesTotal = 0m;
            if (s == null)
            {
                return;
            }

            try
            {
                List<Purchase> list = await _lookup.SupplierPurchasesAsync(s.Id);
                // The selection may have changed while the fetch awaited; a result for an earlier
                // supplier is dropped so it cannot overwrite the newer one.
                if (Selected != s)
                {
                    return;
                }

                foreach (Purchase item in list)
                {
                    Purchases.Add(item);
                }

                PurchasesTotal = list.Sum((Purchase p) => p.Total);
            }
            catch (BusinessException ex)
            {
                Toasts.Error(ex.Message);
            }
        }

        [RelayCommand]
        private Task AddAsync()
        {
            return EditAsync(null);
        }

        [RelayCommand]
        private async Task EditAsync(Supplier? s)
        {
            PartyEditorViewModel vm = App.Services.GetRequiredService<PartyEditorViewModel>();
            vm.LoadSupplier(s);
            if (!Dialogs.Show(vm).GetValueOrDefault())
            {
                return;
            }

            // Reloads only when the dialog returned true. Passing the edited id keeps that
            // supplier selected, while a new one (s null) falls back to the first item.
            await RunAsync(() => LoadAsync(s?.Id));
        }

        [RelayCommand]
        private Task EditSelectedAsync()
        {
            if (Selected == null)
            {
                return Task.CompletedTask;
            }

            return EditAsync(Selected);
        }

        partial void OnSearchTextChanged(string value)
        {
            ApplyFilter();
        }

        partial void OnSelectedChanged(Supplier? value)
        {
            // The returned task is discarded; LoadPurchasesAsync reports BusinessException itself
            // with a toast.
            _ = LoadPurchasesAsync(value);
        }
    }
