using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ElreRia.Application;
using ElreRia.Domain;

namespace ElreRia.Desktop.ViewModels;

/// <summary>Retour ou échange d'une partie d'une vente : quantités par ligne, remise en stock, motif.</summary>
public sealed partial class ReturnViewModel(SaleService sales) : DialogViewModelBase
{
    private Sale? _sale;

    public override string Title => $"Retour / échange — vente {_sale?.Number}";
    public override double DialogWidth => 760;

    public ObservableCollection<ReturnLineItem> Lines { get; } = [];

    public IReadOnlyList<KeyValuePair<PaymentKind, string>> RefundKinds { get; } =
    [
        new(PaymentKind.Cash, "Espèces"), new(PaymentKind.Card, "Carte"), new(PaymentKind.Other, "Autre"),
    ];

    [ObservableProperty] private bool _isExchange;
    [ObservableProperty] private PaymentKind _refundKind;
    [ObservableProperty] private string _reason = "";
    [ObservableProperty] private string? _error;

    /// <summary>What goes back to the customer for the quantities entered.</summary>
    public decimal Total => Lines.Sum(l => l.Amount);

    public void Load(Sale sale)
    {
        _sale = sale;
        // The refund goes back the way the sale was paid unless the cashier picks another kind.
        RefundKind = sale.PaymentMethod?.Kind ?? PaymentKind.Cash;
        Lines.Clear();
        foreach (var line in sale.Lines)
        {
            var item = new ReturnLineItem(line);
            item.PropertyChanged += (_, _) => OnPropertyChanged(nameof(Total));
            Lines.Add(item);
        }
        OnPropertyChanged(nameof(Title));
        OnPropertyChanged(nameof(Total));
    }

    /// <summary>Fills in what remains of one line, or of every line when none is given.</summary>
    [RelayCommand]
    private void ReturnAll(ReturnLineItem? line)
    {
        foreach (var item in line is null ? Lines : [line]) item.ReturnAll();
    }

    [RelayCommand]
    private Task ConfirmAsync() => RunAsync(async () =>
    {
        Error = null;
        if (Lines.Any(l => l.IsInvalid)) { Error = "Quantité invalide : entre 0 et la quantité restante."; return; }
        var lines = Lines.Where(l => l.Quantity > 0)
            .Select(l => new ReturnRequestLine(l.Line.Id, l.Quantity!.Value, l.Restock)).ToList();
        try
        {
            await sales.ReturnAsync(new ReturnRequest(_sale!.Id, lines,
                IsExchange ? ReturnType.Exchange : ReturnType.Refund, Reason, RefundKind));
        }
        catch (BusinessException ex) { Error = ex.Message; return; }
        Toasts.Success(IsExchange ? "Échange enregistré." : "Retour enregistré.");
        Close(true);
    });

    [RelayCommand]
    private void Cancel() => Close(false);
}
