using CommunityToolkit.Mvvm.ComponentModel;
using ElreRia.Application;
using ElreRia.Domain;

namespace ElreRia.Desktop.ViewModels;

/// <summary>One editable purchase line: quantity, unit cost, computed total.</summary>
public sealed partial class PurchaseLineItem : ObservableObject
{
    private readonly Action _changed;

    [ObservableProperty] private string _quantityText = "1";
    [ObservableProperty] private string _costText;

    public PurchaseLineItem(ProductVariant variant, Action changed)
    {
        Variant = variant;
        _changed = changed;
        // The starting text keeps at most two decimals, so a cost with more decimals is shown
        // rounded.
        _costText = variant.Cost.ToString("0.##");
    }

    public ProductVariant Variant { get; }

    /// <summary>Parsed quantity (null until a valid whole number &gt; 0 is entered).</summary>
    public decimal? Quantity =>
        ImportService.TryParseDecimal(QuantityText, out var q) && q > 0 && q == decimal.Truncate(q)
            ? q : null;

    /// <summary>Parsed unit cost (null until a valid non-negative number is entered).</summary>
    public decimal? Cost =>
        ImportService.TryParseDecimal(CostText, out var c) && c >= 0 ? c : null;

    /// <summary>
    /// Any unparsed field counts as 0, so an invalid line totals 0 rather than failing; for example
    /// "3" and "2.5" give 7.5 before rounding.
    /// </summary>
    public decimal Total => Money.Round((Quantity ?? 0) * (Cost ?? 0));

    /// <summary>Scan helper: bump the quantity by one.</summary>
    public void Increment() => QuantityText = ((Quantity ?? 0) + 1).ToString("0");

    /// <summary>
    /// Total is computed rather than stored, so it has to be raised by hand whenever either text
    /// changes; the owner callback then updates its own totals.
    /// </summary>
    private void Refresh()
    {
        OnPropertyChanged(nameof(Total));
        _changed();
    }

    partial void OnQuantityTextChanged(string value) => Refresh();
    partial void OnCostTextChanged(string value) => Refresh();
}
