/*
 * Shows one sale with its returns and offers reprint, cancel and return. LoadAsync must run before
 * the commands, which read Sale without a null check. Cancel and return reload the sale and mark
 * Changed, and closing the dialog reports Changed so the caller knows whether to refresh.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using ElreRia.Application;
using ElreRia.Desktop.Services;
using ElreRia.Domain;

namespace ElreRia.Desktop.ViewModels;

/// <summary>Une vente avec ses lignes et ses retours : duplicata, annulation, retour ou échange.</summary>
public sealed partial class SaleDetailViewModel(
    SaleService sales, SettingsService settings, ReceiptPrinter printer, UserSession session) : DialogViewModelBase
{
    /// <summary>
    /// Setting Sale refreshes the title and the status-dependent command flags.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Title), nameof(IsCompleted), nameof(CanCancel), nameof(CanReturn))]
    private Sale? _sale;

    public ObservableCollection<SaleReturn> Returns { get; } = [];

    public override string Title => $"Vente {Sale?.Number}";
    public override double DialogWidth => 760;

    /// <summary>Set once the sale was cancelled or partly returned, so the history reloads.</summary>
    public bool Changed { get; private set; }

    public bool IsCompleted => Sale?.Status == SaleStatus.Completed;
    /// <summary>
    /// A reprint does not depend on the sale's status, so a cancelled sale can still be reprinted.
    /// </summary>
    public bool CanReprint => session.Has(Permission.Reprint);
    public bool CanCancel => IsCompleted && session.Has(Permission.Cancel);
    public bool CanReturn => IsCompleted && session.Has(Permission.Returns);

    /// <summary>
    /// An unknown id throws, and the returns list is rebuilt from scratch on each load.
    /// </summary>
    public async Task LoadAsync(int id)
    {
        Sale = await sales.GetAsync(id) ?? throw new BusinessException("Vente introuvable.");
        Returns.Clear();
        foreach (var r in await sales.ReturnsForSaleAsync(id)) Returns.Add(r);
    }

    [RelayCommand]
    private Task ReprintAsync() => RunAsync(async () =>
    {
        // The reprint is recorded first, and the sale it returns feeds the ticket, which is
        // flagged as a duplicate.
        var sale = await sales.MarkReprintAsync(Sale!.Id) ?? throw new BusinessException("Vente introuvable.");
        await printer.PrintReceiptAsync(Receipt.From(sale, await settings.GetAsync()) with { Duplicate = true });
    });

    [RelayCommand]
    private async Task CancelSaleAsync()
    {
        var id = Sale!.Id;
        var reason = Dialogs.Prompt("Annuler la vente",
            $"La vente {Sale.Number} sera annulée : les articles reviennent en stock et le montant est repris de la caisse.",
            "Motif de l'annulation", multiline: true);
        // A null reason means the prompt was dismissed, so nothing is cancelled.
        if (reason is null) return;
        // When cancellation fails, Changed stays unset and nothing is reloaded.
        if (!await RunAsync(() => sales.CancelAsync(id, reason), "Vente annulée.")) return;
        Changed = true;
        await RunAsync(() => LoadAsync(id));
    }

    [RelayCommand]
    private async Task ReturnAsync()
    {
        var id = Sale!.Id;
        // Dialog view-models are registered as transient, so each return starts from a fresh
        // instance.
        var dialog = App.Services.GetRequiredService<ReturnViewModel>();
        dialog.Load(Sale);
        if (Dialogs.Show(dialog) != true) return;
        Changed = true;
        await RunAsync(() => LoadAsync(id));
    }

    [RelayCommand]
    private void CloseDialog() => Close(Changed);
}
