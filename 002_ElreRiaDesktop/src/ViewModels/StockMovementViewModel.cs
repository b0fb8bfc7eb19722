/*
 * Backs a stock movement dialog for one product variant. Init sets the variant and the operation,
 * and these drive the title, the labels, whether a reason is required and a live preview of the
 * resulting quantity. Confirm parses the typed quantity, checks the reason and hands the movement
 * to the stock service. On success it closes the dialog with true.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ElreRia.Application;
using ElreRia.Domain;

namespace ElreRia.Desktop.ViewModels;

/// <summary>Saisie d'un mouvement de stock (entrée, sortie, correction, inventaire).</summary>
public sealed partial class StockMovementViewModel : DialogViewModelBase
{
    private readonly StockService _stock;
    /// <summary>
    /// Starts as an empty variant until Init supplies the real one, so the display properties have
    /// something to read before that.
    /// </summary>
    private ProductVariant _variant = new();

    [ObservableProperty] private string _quantityText = "";
    [ObservableProperty] private string _reason = "";
    [ObservableProperty] private string? _error;

    public StockMovementViewModel(StockService stock)
    {
        _stock = stock;
    }

    public StockOperation Operation { get; private set; }

    public override string Title => Operation switch
    {
        StockOperation.Entry => "Entrée de stock",
        StockOperation.Exit => "Sortie de stock",
        StockOperation.Correction => "Correction de stock",
        _ => "Inventaire"
    };

    public override double DialogWidth => 500;

    public string ProductName => _variant.FullName;
    public decimal CurrentQuantity => _variant.Quantity;
    public bool ReasonRequired => Operation != StockOperation.Entry;
    public string QuantityLabel => Operation switch
    {
        StockOperation.Entry => "Quantité ajoutée",
        StockOperation.Exit => "Quantité retirée",
        StockOperation.Correction => "Variation (+ ou −, ex. -2)",
        _ => "Quantité comptée"
    };

    public string ReasonLabel => ReasonRequired ? "Motif *" : "Motif (facultatif)";

    public void Init(ProductVariant variant, StockOperation op)
    {
        _variant = variant;
        Operation = op;
        // An empty property name raises change notification for every property, since all the
        // labels depend on the operation and the variant.
        OnPropertyChanged(string.Empty);
    }

    private bool TryQuantity(out decimal q)
    {
        // Maps the typographic minus sign to an ASCII hyphen, so an input like −2 parses as
        // negative.
        var text = QuantityText.Trim().Replace('−', '-');
        return ImportService.TryParseDecimal(text, out q);
    }

    public decimal? NewQuantity
    {
        get
        {
            if (!TryQuantity(out var q))
            {
                return null;
            }

            // Example with a current quantity of 10 and a typed 3: an entry gives 13, an exit
            // gives 7, a correction gives 13 (a typed −3 would give 7), and an inventory gives 3
            // as the counted total.
            return Operation switch
            {
                StockOperation.Entry => CurrentQuantity + q,
                StockOperation.Exit => CurrentQuantity - q,
                StockOperation.Correction => CurrentQuantity + q,
                _ => q
            };
        }
    }

    /// <summary>
    /// Recomputes the preview on every keystroke; NewQuantity returns null while the text does not
    /// parse.
    /// </summary>
    partial void OnQuantityTextChanged(string value)
    {
        OnPropertyChanged(nameof(NewQuantity));
        OnPropertyChanged("HasPreview");
    }

    [RelayCommand]
    private Task ConfirmAsync() => RunAsync(async () =>
    {
        Error = null;
        if (!TryQuantity(out var qty))
        {
            Error = "Saisissez une quantité valide.";
            return;
        }

        // Only an entry may omit the reason.
        if (ReasonRequired && string.IsNullOrWhiteSpace(Reason))
        {
            Error = "Le motif est obligatoire.";
            return;
        }

        try
        {
            await _stock.AdjustAsync(_variant.Id, Operation, qty, Reason);
        }
        catch (BusinessException ex)
        {
            Error = ex.Message;
            return;
        }

        Toasts.Success("Stock de « " + _variant.FullName + " » mis à jour.");
        Close(true);
    });

    [RelayCommand]
    private void Cancel()
    {
        Close(false);
    }
}
