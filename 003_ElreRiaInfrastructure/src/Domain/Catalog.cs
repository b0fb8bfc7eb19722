namespace ElreRia.Domain;

public sealed class Category
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public string? Description { get; set; }
    public int? ParentId { get; set; }
    public Category? Parent { get; set; }
    public string? Icon { get; set; }
    public string? Color { get; set; }
    public bool IsActive { get; set; } = true;
    public int SortOrder { get; set; }
    public int? DefaultSizeGridId { get; set; }
}

public sealed class SizeGrid
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public SizeGridKind Kind { get; set; }
    public bool IsActive { get; set; } = true;
    public int SortOrder { get; set; }
    public List<Size> Sizes { get; set; } = new();
}

public sealed class Size
{
    public int Id { get; set; }
    public int SizeGridId { get; set; }
    public string Label { get; set; } = "";
    public int SortOrder { get; set; }
}

public sealed class Color
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public string Hex { get; set; } = "#000000";
    public bool IsActive { get; set; } = true;
    public int SortOrder { get; set; }
}

public sealed class Brand
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public bool IsActive { get; set; } = true;
}

public sealed class Collection
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public DateTime? StartDate { get; set; }
    public DateTime? EndDate { get; set; }
    public bool IsActive { get; set; } = true;
}

public sealed class Product
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public string? Reference { get; set; }
    public string? Description { get; set; }
    public int? CategoryId { get; set; }
    public Category? Category { get; set; }
    public int? SubCategoryId { get; set; }
    public Category? SubCategory { get; set; }
    public int? BrandId { get; set; }
    public Brand? Brand { get; set; }
    public int? CollectionId { get; set; }
    public Collection? Collection { get; set; }
    public int SizeGridId { get; set; }
    public SizeGrid SizeGrid { get; set; } = null!;
    public int? SupplierId { get; set; }
    public Supplier? Supplier { get; set; }
    public Gender Gender { get; set; }
    public decimal PurchasePrice { get; set; }
    public decimal SalePrice { get; set; }
    public decimal MinStock { get; set; }
    public string? PhotoPath { get; set; }
    public bool IsActive { get; set; } = true;
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
    public List<ProductVariant> Variants { get; set; } = new();

    public decimal StockValue => Variants.Where(v => v.IsActive).Sum(v => v.StockValue);
    /// <summary>The worst state of its active variants (the enum runs from best to worst).</summary>
    public StockState State => Variants.Where(v => v.IsActive).Select(v => v.State).DefaultIfEmpty(StockState.InStock).Max();
}

public sealed class ProductVariant
{
    public int Id { get; set; }
    public int ProductId { get; set; }
    public Product Product { get; set; } = null!;
    public int SizeId { get; set; }
    public Size Size { get; set; } = null!;
    public int? ColorId { get; set; }
    public Color? Color { get; set; }
    public string Sku { get; set; } = "";
    public string? Barcode { get; set; }
    /// <summary>Null: the product's price applies.</summary>
    public decimal? SalePrice { get; set; }
    public decimal? PurchasePrice { get; set; }
    public decimal? MinStock { get; set; }
    public decimal Quantity { get; set; }
    public decimal ReservedQuantity { get; set; }
    public bool IsActive { get; set; } = true;
    public DateTime UpdatedAt { get; set; }

    public decimal Price => SalePrice ?? Product.SalePrice;
    public decimal Cost => PurchasePrice ?? Product.PurchasePrice;
    public decimal Min => MinStock ?? Product.MinStock;
    public decimal Available => Quantity - ReservedQuantity;
    public string Label => Color is null ? Size?.Label ?? "" : $"{Size?.Label} / {Color.Name}";
    public string FullName => $"{Product?.Name} — {Label}";
    public decimal StockValue => Quantity > 0 ? Quantity * Cost : 0;
    public StockState State => Quantity <= 0 ? StockState.OutOfStock : Quantity <= Min ? StockState.Low : StockState.InStock;
}

public sealed class Supplier
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public string? Phone { get; set; }
    public string? Address { get; set; }
    public string? Notes { get; set; }
    public bool IsActive { get; set; } = true;
    public DateTime CreatedAt { get; set; }
}

public sealed class Customer
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public string? Phone { get; set; }
    public string? Address { get; set; }
    public string? Notes { get; set; }
    public bool IsActive { get; set; } = true;
    public DateTime CreatedAt { get; set; }
}
