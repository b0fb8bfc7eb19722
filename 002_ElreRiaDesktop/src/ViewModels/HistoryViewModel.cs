/*
 * Shows a list of sales filtered by period, search text and, for the owner, by employee. Changing
 * the period kind or the employee reloads the list through LoadAsync, and so do custom dates while
 * the custom period is selected. LoadAsync refills Sales and recomputes Total and PeriodLabel.
 * Navigation builds the employee list once and then loads. Opening a sale shows its detail dialog
 * and reloads if the dialog reports a change.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using ElreRia.Application;
using ElreRia.Desktop.Services;
using ElreRia.Domain;

namespace ElreRia.Desktop.ViewModels;

/// Employee filter (Id null for "all").
public sealed record EmployeeFilter(int? Id, string Name);

[RequiresPermission(Permission.SalesHistory)]
public sealed partial class HistoryViewModel(
    SaleService sales, AuthService auth, UserSession session) : ViewModelBase, INavigable
{
    public ObservableCollection<Sale> Sales { get; } = [];
    public ObservableCollection<EmployeeFilter> Employees { get; } = [];

    [ObservableProperty]
    private PeriodKind _kind;

    [ObservableProperty]
    private DateTime? _customFrom = DateTime.Today.AddDays(-7);

    [ObservableProperty]
    private DateTime? _customTo = DateTime.Today;

    [ObservableProperty]
    private string _searchText = "";

    [ObservableProperty]
    private EmployeeFilter? _employee;

    [ObservableProperty]
    private Sale? _selectedSale;

    [ObservableProperty]
    private decimal _total;

    [ObservableProperty]
    private string _periodLabel = "";

    /// Only the owner filters by employee.
    public bool IsOwner => session.Current?.IsOwner ?? false;

    public bool IsCustom => Kind == PeriodKind.Custom;

    partial void OnKindChanged(PeriodKind value)
    {
        // IsCustom is computed from Kind, so its change must be raised by hand.
        OnPropertyChanged(nameof(IsCustom));
        _ = LoadAsync();
    }

    partial void OnCustomFromChanged(DateTime? value)
    {
        // Custom dates only affect the query in custom mode, so other periods skip the reload.
        if (IsCustom) _ = LoadAsync();
    }

    partial void OnCustomToChanged(DateTime? value)
    {
        if (IsCustom) _ = LoadAsync();
    }

    /// <summary>Changing Employee triggers the search.</summary>
    partial void OnEmployeeChanged(EmployeeFilter? value) => _ = LoadAsync();

    public async Task OnNavigatedToAsync(object? parameter)
    {
        // The count check builds the employee list only once per view model instance.
        if (IsOwner && Employees.Count == 0)
        {
            Employees.Add(new EmployeeFilter(null, "Tous les employés"));
            foreach (var u in await auth.ListUsersAsync())
                Employees.Add(new EmployeeFilter(u.Id, u.DisplayName));
            // Setting the field directly skips OnEmployeeChanged, so no extra load starts before
            // the one below.
            _employee = Employees[0];
            OnPropertyChanged(nameof(Employee));
        }
        await LoadAsync();
    }

    [RelayCommand]
    private Task LoadAsync() => RunAsync(async () =>
    {
        if (IsCustom && CustomFrom > CustomTo)
            throw new BusinessException("La date de début doit précéder la date de fin.");

        var period = ReportPeriod.For(Kind, DateTime.Now, CustomFrom, CustomTo);
        // Non-owners always pass a null employee id, whatever is selected.
        var rows = await sales.SearchAsync(
            period.From, period.To, SearchText, IsOwner ? Employee?.Id : null);

        Sales.Clear();
        foreach (var s in rows) Sales.Add(s);
        // Only completed sales count. A completed sale of 20 and a sale of 5 with another status
        // give a total of 20.
        Total = rows.Where(s => s.Status == SaleStatus.Completed).Sum(s => s.Total);
        PeriodLabel = period.Label;
    });

    [RelayCommand]
    private async Task OpenAsync(Sale? sale)
    {
        if (sale is null) return;
        var vm = App.Services.GetRequiredService<SaleDetailViewModel>();
        // The dialog opens only when RunAsync reports that the detail loaded.
        if (!await RunAsync(() => vm.LoadAsync(sale.Id))) return;

        Dialogs.Show(vm);
        if (vm.Changed) await LoadAsync();
    }
}
