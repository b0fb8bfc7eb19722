using Microsoft.EntityFrameworkCore;
using ElreRia.Domain;

namespace ElreRia.Infrastructure;

public sealed class ElreRiaDbContext(DbContextOptions<ElreRiaDbContext> options) : DbContext(options)
{
    public DbSet<User> Users => Set<User>();
    public DbSet<Role> Roles => Set<Role>();
    public DbSet<Category> Categories => Set<Category>();
    public DbSet<SizeGrid> SizeGrids => Set<SizeGrid>();
    public DbSet<Size> Sizes => Set<Size>();
    public DbSet<Color> Colors => Set<Color>();
    public DbSet<Brand> Brands => Set<Brand>();
    public DbSet<Collection> Collections => Set<Collection>();
    public DbSet<Product> Products => Set<Product>();
    public DbSet<ProductVariant> ProductVariants => Set<ProductVariant>();
    public DbSet<Supplier> Suppliers => Set<Supplier>();
    public DbSet<Customer> Customers => Set<Customer>();
    public DbSet<Sale> Sales => Set<Sale>();
    public DbSet<SaleLine> SaleLines => Set<SaleLine>();
    public DbSet<SaleReturn> SaleReturns => Set<SaleReturn>();
    public DbSet<SaleReturnLine> SaleReturnLines => Set<SaleReturnLine>();
    public DbSet<PaymentMethod> PaymentMethods => Set<PaymentMethod>();
    public DbSet<Purchase> Purchases => Set<Purchase>();
    public DbSet<PurchaseLine> PurchaseLines => Set<PurchaseLine>();
    public DbSet<StockMovement> StockMovements => Set<StockMovement>();
    public DbSet<CashSession> CashSessions => Set<CashSession>();
    public DbSet<CashExpense> CashExpenses => Set<CashExpense>();
    public DbSet<AuditEntry> AuditEntries => Set<AuditEntry>();
    public DbSet<Counter> Counters => Set<Counter>();
    public DbSet<AppSetting> Settings => Set<AppSetting>();

    protected override void OnModelCreating(ModelBuilder b)
    {
        b.Entity<Counter>().HasKey(x => x.Name);
        b.Entity<AppSetting>().HasKey(x => x.Key);
        b.Entity<User>().HasIndex(x => x.Username).IsUnique();
        b.Entity<User>().HasOne(x => x.Role).WithMany().OnDelete(DeleteBehavior.Restrict);
        b.Entity<Category>().HasOne(x => x.Parent).WithMany().HasForeignKey(x => x.ParentId).OnDelete(DeleteBehavior.Restrict);
        b.Entity<Product>().HasOne(x => x.Category).WithMany().HasForeignKey(x => x.CategoryId).OnDelete(DeleteBehavior.Restrict);
        b.Entity<Product>().HasOne(x => x.SubCategory).WithMany().HasForeignKey(x => x.SubCategoryId).OnDelete(DeleteBehavior.Restrict);
        b.Entity<Product>().HasOne(x => x.SizeGrid).WithMany().OnDelete(DeleteBehavior.Restrict);
        b.Entity<ProductVariant>().HasIndex(x => x.Barcode);
        b.Entity<ProductVariant>().HasIndex(x => x.Sku);
        b.Entity<ProductVariant>().HasOne(x => x.Size).WithMany().OnDelete(DeleteBehavior.Restrict);
        b.Entity<Sale>().HasIndex(x => x.Guid);
        b.Entity<Sale>().HasOne(x => x.User).WithMany().HasForeignKey(x => x.UserId).OnDelete(DeleteBehavior.Restrict);
        b.Entity<Sale>().HasOne(x => x.CancelledBy).WithMany().HasForeignKey(x => x.CancelledById).OnDelete(DeleteBehavior.Restrict);
        b.Entity<Sale>().HasOne<CashSession>().WithMany().HasForeignKey(x => x.CashSessionId).OnDelete(DeleteBehavior.Restrict);
        b.Entity<SaleLine>().HasOne<ProductVariant>().WithMany().HasForeignKey(x => x.VariantId).OnDelete(DeleteBehavior.Restrict);
        b.Entity<SaleReturnLine>().HasOne<SaleLine>().WithMany().HasForeignKey(x => x.SaleLineId).OnDelete(DeleteBehavior.Restrict);
        b.Entity<SaleReturn>().HasOne<CashSession>().WithMany().HasForeignKey(x => x.CashSessionId).OnDelete(DeleteBehavior.Restrict);
        b.Entity<PurchaseLine>().HasOne(x => x.Variant).WithMany().OnDelete(DeleteBehavior.Restrict);
        b.Entity<CashSession>().HasOne(x => x.OpenedBy).WithMany().HasForeignKey(x => x.OpenedById).OnDelete(DeleteBehavior.Restrict);
        b.Entity<CashSession>().HasOne(x => x.ClosedBy).WithMany().HasForeignKey(x => x.ClosedById).OnDelete(DeleteBehavior.Restrict);
        b.Entity<CashSession>().HasMany(x => x.ExpensesList).WithOne().HasForeignKey(x => x.CashSessionId);
        b.Entity<StockMovement>().HasIndex(x => x.CreatedAt);
    }
}
