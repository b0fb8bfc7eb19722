/*
 * Lists customers matching a search box, inactive ones included, and shows the selected customer's
 * sales history with the total of its completed sales. Each change of SearchText starts a reload
 * and each change of Selected starts a history load. Neither is awaited, so both loads drop
 * results that arrive after the user has moved on. Add, edit and delete go through dialogs and
 * then reload, keeping the edited customer selected where it can.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using ElreRia.Application;
using ElreRia.Domain;
using ElreRia.Desktop.Services;

namespace ElreRia.Desktop.ViewModels;

[RequiresPermission(Permission.ViewCustomers)]
public sealed partial class CustomersViewModel(CatalogService catalog, AdminService admin,
    UserSession session) : ViewModelBase, INavigable
{
    public ObservableCollection<Customer> Items { get; } = [];
    public ObservableCollection<Sale> History { get; } = [];
    /// <summary>
    /// False when no user is signed in.
    /// </summary>
    public bool IsOwner => session.Current?.IsOwner ?? false;

    [ObservableProperty] private string _searchText = "";
    [ObservableProperty] private Customer? _selected;
    [ObservableProperty] private decimal _historyTotal;

    public Task OnNavigatedToAsync(object? parameter) => LoadAsync();

    /// <summary>
    /// keep is the id of a customer to reselect. If it is absent from the new rows, e.g. keep = 7
    /// after that customer was deleted, the first row is selected instead, or null when the list is
    /// empty.
    /// </summary>
    private async Task LoadAsync(int? keep = null)
    {
        var term = SearchText;
        var rows = await catalog.ListCustomersAsync(term, includeInactive: true);
        // A newer keystroke changed the search while this query ran; that keystroke's own load
        // will fill the list, so this stale result is dropped.
        if (term != SearchText) return;
        Items.Clear();
        foreach (var c in rows) Items.Add(c);
        Selected = Items.FirstOrDefault(c => c.Id == keep) ?? Items.FirstOrDefault();
    }

    /// <summary>
    /// Fire-and-forget on every keystroke; SearchAsync catches every failure so a failed search
    /// shows a toast.
    /// </summary>
    partial void OnSearchTextChanged(string value) => _ = SearchAsync();

    private async Task SearchAsync()
    {
        try { await LoadAsync(); }
        catch (BusinessException ex) { Toasts.Error(ex.Message); }
        catch (Exception ex) { Toasts.Error("Recherche impossible : " + ex.Message); }
    }

    partial void OnSelectedChanged(Customer? value) => _ = LoadHistoryAsync(value);

    private async Task LoadHistoryAsync(Customer? c)
    {
        // Cleared before the await so the previous customer's sales never show beside the new
        // selection.
        History.Clear();
        HistoryTotal = 0;
        if (c is null) return;
        try
        {
            var sales = await catalog.CustomerHistoryAsync(c.Id);
            // The selection moved on during the query, so a newer call owns the list.
            if (Selected != c) return;
            // Cleared again here: an earlier load of the same customer may have filled it meanwhile.
            History.Clear();
            foreach (var s in sales) History.Add(s);
            // Only completed sales count: completed sales of 10 and 5 plus another sale of 3 give
            // a total of 15.
            HistoryTotal = sales.Where(s => s.Status == SaleStatus.Completed).Sum(s => s.Total);
        }
        catch (BusinessException ex) { Toasts.Error(ex.Message); }
        catch (Exception ex) { Toasts.Error("Chargement de l'historique impossible : " + ex.Message); }
    }

    [RelayCommand]
    private async Task DeleteSelectedAsync()
    {
        var c = Selected;
        if (c is null) return;
        if (!Dialogs.Confirm("Supprimer le client",
                $"Supprimer définitivement « {c.Name} » ?", confirmText: "Supprimer", danger: true)) return;
        // Reloads only when the deletion succeeded; since no id is kept, the first customer
        // becomes selected.
        if (await RunAsync(() => admin.DeleteCustomerAsync(c.Id), "Client supprimé."))
            await RunAsync(() => LoadAsync());
    }

    [RelayCommand] private Task AddAsync() => EditAsync(null);

    [RelayCommand]
    private async Task EditAsync(Customer? c)
    {
        var dialog = App.Services.GetRequiredService<PartyEditorViewModel>();
        dialog.LoadCustomer(c);
        if (Dialogs.Show(dialog) != true) return;
        await RunAsync(() => LoadAsync(c?.Id));
    }

    [RelayCommand] private Task EditSelectedAsync()
        => Selected is null ? Task.CompletedTask : EditAsync(Selected);
}
