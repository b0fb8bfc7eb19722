/*
 * Models one cell of the size×colour grid: a size, an optional colour and the variant already
 * stored for that pair, if any, along with display text and the check box and quantity fields the
 * view binds to.
 */
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ElreRia.Application;
using ElreRia.Domain;

namespace ElreRia.Desktop.ViewModels;

public sealed partial class MatrixCell : ObservableObject
{
    public MatrixCell(Size size, Color? color, ProductVariant? existing)
    {
        Size = size;
        Color = color;
        Existing = existing;
        _quantityText = "";
        AllowQuantity = true;
    }

    public Size Size { get; }
    public Color? Color { get; }
    public ProductVariant? Existing { get; }
    public bool IsNew => Existing is null;
    public decimal Stock => Existing?.Quantity ?? 0m;
    public string AutomationName => $"{Size.Label} {Color?.Name ?? "sans couleur"}";
    public string ToolTipText => Existing is null ? $"{Size.Label} — nouvelle variante" : $"{Size.Label} — stock {Stock:0.###} · {Existing.Barcode}";
    public bool AllowQuantity { get; set; }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowQuantity))]
    private bool _isChecked;

    [ObservableProperty]
    private string _quantityText;

    /// <summary>
    /// The quantity box shows only for a checked cell that has no stored variant. AllowQuantity has
    /// a plain setter, so changing it alone raises no notification.
    /// </summary>
    public bool ShowQuantity => IsChecked && IsNew && AllowQuantity;
}
