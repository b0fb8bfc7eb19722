using System.IO;
using System.Windows;
using System.Windows.Markup;
using System.Windows.Threading;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using ElreRia.Application;
using ElreRia.Desktop.Services;
using ElreRia.Desktop.ViewModels;
using ElreRia.Infrastructure;

namespace ElreRia.Desktop;

/// <summary>Builds the services, prepares the database, shows the main window and keeps the automatic backups.</summary>
public partial class App : System.Windows.Application
{
    /// <summary>The built provider every view-model reads.</summary>
    public static IServiceProvider Services { get; private set; } = null!;

    private DispatcherTimer? _backupTimer;

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // Bindings format dates and numbers in French.
        FrameworkElement.LanguageProperty.OverrideMetadata(typeof(FrameworkElement),
            new FrameworkPropertyMetadata(XmlLanguage.GetLanguage("fr-FR")));
        Services = BuildServices();
        try
        {
            await Services.GetRequiredService<DatabaseInitializer>().InitializeAsync();
            var main = Services.GetRequiredService<MainViewModel>();
            MainWindow = new MainWindow { DataContext = main };
            MainWindow.Show();
            await main.StartAsync();
        }
        catch (Exception ex) when (ex is SqliteException or IOException or InvalidOperationException or UnauthorizedAccessException)
        {
            Services.GetRequiredService<ILogger<App>>().LogCritical(ex, "Démarrage impossible");
            MessageBox.Show("ELRERIA n'a pas pu démarrer :\n\n" + ex.Message, "ELRERIA", MessageBoxButton.OK, MessageBoxImage.Error);
            Shutdown(1);
            return;
        }

        await AutoBackupAsync();
        _backupTimer = new DispatcherTimer { Interval = TimeSpan.FromHours(1) };
        _backupTimer.Tick += async (_, _) => await AutoBackupAsync();
        _backupTimer.Start();
    }

    private static ServiceProvider BuildServices()
    {
        var paths = new AppPaths();
        // EF Core logs every command at Information; only its warnings reach the file.
        var services = new ServiceCollection().AddElreRiaCore(paths)
            .AddLogging(b => b.AddProvider(new FileLoggerProvider(paths.LogsDir)).AddFilter("Microsoft", LogLevel.Warning));
        services.AddSingleton<Toasts>();
        services.AddSingleton<DialogService>();
        services.AddSingleton<Navigator>();
        services.AddSingleton<ReceiptPrinter>();
        services.AddSingleton<LabelPrinter>();
        services.AddSingleton<MainViewModel>();
        services.AddSingleton<ShellViewModel>();
        services.AddTransient<LoginViewModel>();
        services.AddTransient<SetupViewModel>();
        // Pages are singletons so the till keeps its cart between visits; dialogs are new each
        // time. Message and prompt dialogs are built by DialogService with their texts.
        foreach (var t in typeof(App).Assembly.GetTypes().Where(t => t is { IsClass: true, IsAbstract: false }))
        {
            if (typeof(INavigable).IsAssignableFrom(t)) services.AddSingleton(t);
            else if (t.IsSubclassOf(typeof(DialogViewModelBase)) && t != typeof(MessageDialogViewModel) && t != typeof(PromptDialogViewModel))
                services.AddTransient(t);
        }
        return services.BuildServiceProvider();
    }

    /// <summary>
    /// Backs up when enabled and AutoBackupHours have passed since the last backup (or there was
    /// none), into the chosen folder, then keeps the newest BackupKeepCount copies.
    /// </summary>
    private static async Task AutoBackupAsync()
    {
        var settings = Services.GetRequiredService<SettingsService>();
        var s = await settings.GetAsync();
        if (!s.AutoBackupEnabled || s.LastBackupAt is { } last && DateTime.Now - last < TimeSpan.FromHours(s.AutoBackupHours))
            return;
        var backups = Services.GetRequiredService<BackupService>();
        try
        {
            await backups.CreateBackupAsync("auto", s.BackupFolder);
            backups.Prune(s.BackupKeepCount, s.BackupFolder);
            s.LastBackupAt = DateTime.Now;
            await settings.SaveInternalAsync(s);
        }
        catch (Exception ex) when (ex is SqliteException or IOException or InvalidOperationException or UnauthorizedAccessException)
        {
            Services.GetRequiredService<ILogger<App>>().LogError(ex, "Sauvegarde automatique impossible");
            Services.GetRequiredService<Toasts>().Warning("Sauvegarde automatique impossible : " + ex.Message);
        }
    }
}
