namespace ElreRia.Application;

/// <summary>
/// Kind of stock movement: receipt, removal, correction, or stocktake count.
/// </summary>
public enum StockOperation
{
    Entry,
    In = Entry,
    Exit,
    Out = Exit,
    Correction,
    Adjust = Correction,
    Inventory
}
