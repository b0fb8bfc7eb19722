/*
 * Registers the application's core services as singletons, together with a singleton factory for
 * SQLite contexts built from the paths' connection string. It then scans the assembly that holds
 * ServiceBase and also registers every concrete ServiceBase subclass that is not already in the
 * collection, so a new service is picked up without being listed here. It returns the same
 * collection so calls can be chained.
 */
using Microsoft.EntityFrameworkCore;
using ElreRia.Infrastructure;
using Microsoft.Extensions.DependencyInjection;

namespace ElreRia.Application;

public static class ServiceCollectionExtensions
{
    public static IServiceCollection AddElreRiaCore(this IServiceCollection services, AppPaths paths,
        TimeProvider? clock = null)
    {
        services.AddSingleton(paths);
        // With no clock given, the system clock is used; passing another TimeProvider changes the
        // time every service sees.
        services.AddSingleton(clock ?? TimeProvider.System);
        // The factory is a singleton so the singleton services can open one short-lived context
        // per operation.
        services.AddDbContextFactory<ElreRiaDbContext>(o => o.UseSqlite(paths.ConnectionString),
            ServiceLifetime.Singleton);
        services.AddSingleton<BackupService>();
        services.AddSingleton<DatabaseInitializer>();
        services.AddSingleton<UserSession>();
        services.AddSingleton<SettingsService>();
        services.AddSingleton<AuthService>();
        services.AddSingleton<CatalogService>();
        services.AddSingleton<StockService>();
        services.AddSingleton<SaleService>();
        services.AddSingleton<PurchaseService>();
        services.AddSingleton<CashService>();
        services.AddSingleton<ReportService>();
        services.AddSingleton<ImportService>();
        services.AddSingleton<LicenseService>();
        foreach (var t in typeof(ServiceBase).Assembly.GetTypes()
                     .Where(t => t is { IsClass: true, IsAbstract: false } && t.IsSubclassOf(typeof(ServiceBase))))
        {
            // The check avoids a second registration of types already added above.
            if (services.All(d => d.ServiceType != t)) services.AddSingleton(t);
        }
        return services;
    }
}
