/*
 * Edits a customer or a supplier in one dialog. LoadCustomer or LoadSupplier sets the mode, the
 * record id and the fields. SaveAsync then checks the name, sends a PartyInput to the matching
 * CatalogService method, and closes with true on success. Before any Load call, the dialog acts as
 * a new supplier.
 */
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ElreRia.Application;
using ElreRia.Domain;

namespace ElreRia.Desktop.ViewModels;

/// <summary>Boîte de dialogue Nom / Téléphone / Adresse / Notes / Actif — client ou fournisseur.</summary>
public sealed partial class PartyEditorViewModel : DialogViewModelBase
{
    private readonly CatalogService _catalog;
    /// <summary>
    /// Null means a new record. The value is passed as is to the save methods and also picks the
    /// title.
    /// </summary>
    private int? _id;
    private bool _isCustomer;

    public PartyEditorViewModel(CatalogService catalog)
    {
        _catalog = catalog;
        _name = "";
        _phone = "";
        _address = "";
        _notes = "";
        _isActive = true;
    }

    /// <summary>
    /// Example: with no id in supplier mode, the title is "Nouveau fournisseur".
    /// </summary>
    public override string Title => (_id == null ? "Nouveau " : "Modifier le ") + (_isCustomer ? "client" : "fournisseur");
    public override double DialogWidth => 520;

    [ObservableProperty] private string _name = "";
    [ObservableProperty] private string _phone = "";
    [ObservableProperty] private string _address = "";
    [ObservableProperty] private string _notes = "";
    [ObservableProperty] private bool _isActive = true;
    [ObservableProperty] private string? _error;

    /// <summary>
    /// A null argument clears the fields and sets active to true, so the dialog edits a new record.
    /// </summary>
    public void LoadSupplier(Supplier? s) => Load(false, s?.Id, s?.Name, s?.Phone, s?.Address, s?.Notes, s?.IsActive ?? true);
    public void LoadCustomer(Customer? c) => Load(true, c?.Id, c?.Name, c?.Phone, c?.Address, c?.Notes, c?.IsActive ?? true);

    private void Load(bool customer, int? id, string? name, string? phone, string? address, string? notes, bool active)
    {
        _isCustomer = customer;
        _id = id;
        Name = name ?? "";
        Phone = phone ?? "";
        Address = address ?? "";
        Notes = notes ?? "";
        IsActive = active;
        // Title is computed, so its change must be raised by hand after the mode or id changes.
        OnPropertyChanged(nameof(Title));
    }

    [RelayCommand]
    private Task SaveAsync() => RunAsync(async () =>
    {
        Error = null;
        // A blank or whitespace-only name stops here, before any service call.
        if (string.IsNullOrWhiteSpace(Name)) { Error = "Le nom est obligatoire."; return; }
        var input = new PartyInput(Name, Phone, Address, Notes, IsActive);
        try
        {
            // On a BusinessException, its message goes to Error and the dialog stays open. Other
            // exceptions are not caught here.
            if (_isCustomer) await _catalog.SaveCustomerAsync(_id, input);
            else await _catalog.SaveSupplierAsync(_id, input);
        }
        catch (BusinessException ex) { Error = ex.Message; return; }
        // Only the toast trims the name. The input gets Name as typed.
        Toasts.Success($"« {Name.Trim()} » enregistré.");
        Close(true);
    });

    [RelayCommand]
    private void Cancel() => Close(false);
}
