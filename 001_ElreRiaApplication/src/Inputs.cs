using ElreRia.Domain;

namespace ElreRia.Application;

/// <summary>A supplier's or a customer's details as the editor sends them.</summary>
public sealed record PartyInput(string Name, string? Phone, string? Address, string? Notes, bool IsActive);

/// <summary>An article as the editor sends it, with the ticked cells of its size x colour matrix.</summary>
public sealed class ProductInput
{
    public string Name { get; init; } = "";
    public string? Reference { get; init; }
    public string? Description { get; init; }
    public decimal PurchasePrice { get; init; }
    public decimal SalePrice { get; init; }
    public decimal MinStock { get; init; }
    public int? CategoryId { get; init; }
    public int? SubCategoryId { get; init; }
    public int? BrandId { get; init; }
    public int? CollectionId { get; init; }
    public Gender Gender { get; init; }
    public int SizeGridId { get; init; }
    public int? SupplierId { get; init; }
    public string? PhotoPath { get; init; }
    public bool IsActive { get; init; } = true;
    public IReadOnlyList<VariantInput> Variants { get; init; } = [];
}

/// <summary>One line of an import file, with what the preview found.</summary>
public sealed class ImportRow
{
    public int Line { get; init; }
    public string Name { get; init; } = "";
    public string? Size { get; init; }
    public string? Color { get; init; }
    public string? Barcode { get; init; }
    public string? Reference { get; init; }
    public string? Category { get; init; }
    public string? Brand { get; init; }
    public decimal PurchasePrice { get; init; }
    public decimal SalePrice { get; init; }
    public decimal Quantity { get; init; }
    public decimal MinStock { get; init; }
    public ImportRowStatus Status { get; set; }
    public string? Message { get; set; }
}
