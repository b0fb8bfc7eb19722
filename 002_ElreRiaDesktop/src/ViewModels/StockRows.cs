/*
 * Holds the row shapes of the stock screens. StockRow holds one colour's line of size cells, each
 * wrapping a variant that may be missing or inactive. MovementRow adds a direction flag and a
 * French type label to a stock movement.
 */
using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;
using ElreRia.Domain;

namespace ElreRia.Desktop.ViewModels;

public sealed record StockRow(string ColorName, string Hex, IReadOnlyList<StockCell> Cells);

public sealed partial class StockCell : ObservableObject
{
    public StockCell(ProductVariant variant) => Variant = variant;
    public ProductVariant Variant { get; }
    /// <summary>
    /// An inactive variant counts as absent, like a missing one.
    /// </summary>
    public bool Exists => Variant is not null && Variant.IsActive;
    /// <summary>
    /// Absent cells show a dash. Quantities drop trailing zeros, e.g. 5 shows "5" and 2.5 shows
    /// "2.5".
    /// </summary>
    public string Text => Variant is null || !Variant.IsActive ? "—" : Variant.Quantity.ToString("0.###");
    /// <summary>
    /// A missing variant reports InStock rather than failing.
    /// </summary>
    public StockState State => Variant?.State ?? StockState.InStock;
    [ObservableProperty] private bool _isSelected;
}

public sealed record MovementRow(StockMovement Movement)
{
    /// <summary>
    /// A zero quantity counts as an entry.
    /// </summary>
    public bool IsIn => Movement.Quantity >= 0m;
    /// <summary>
    /// A movement type with no label shows its enum name.
    /// </summary>
    public string TypeLabel => Movement.Type switch
    {
        StockMovementType.Sale => "Vente",
        StockMovementType.SaleVoid => "Annulation de vente",
        StockMovementType.SaleReturn => "Retour client",
        StockMovementType.Purchase => "Achat",
        StockMovementType.AdjustmentIn => "Entrée",
        StockMovementType.AdjustmentOut => "Sortie",
        StockMovementType.Correction => "Correction",
        StockMovementType.Inventory => "Inventaire",
        StockMovementType.OpeningStock => "Stock initial",
        _ => Movement.Type.ToString()
    };
}
