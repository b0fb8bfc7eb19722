/*
 * Four stock operation kinds, implicitly numbered 0 (Entry) through 3 (Inventory).
 */
namespace ElreRia.Application;

public enum StockOperation
{
    Entry,
    Exit,
    Correction,
    Inventory
}
