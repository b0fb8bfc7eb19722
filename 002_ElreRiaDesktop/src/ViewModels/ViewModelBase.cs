using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using ElreRia.Desktop.Services;
using ElreRia.Domain;

namespace ElreRia.Desktop.ViewModels;

/// <summary>Base des view-models : état occupé + exécution sûre des opérations async.</summary>
public abstract partial class ViewModelBase : ObservableObject
{
    [ObservableProperty]
    private bool _isBusy;

    /// <summary>Retours utilisateurs (toasts).</summary>
    protected static Toasts Toasts => App.Services.GetRequiredService<Toasts>();

    protected static DialogService Dialogs => App.Services.GetRequiredService<DialogService>();




    /// <summary>Exécute <paramref name="action"/> et sort le verrou occupé dans tous les cas :
    /// <see cref="BusinessException"/> → toast d'erreur avec le message ;
    /// autre exception → journalisée puis signalée par une alerte.
    /// Retourne <c>true</c> si l'action s'est terminée sans erreur.</summary>
    protected async Task<bool> RunAsync(Func<Task> action, string? successMessage = null)
    {
        // Re-entry guard: a second call while busy does nothing and returns false, which looks the
        // same as a failure to the caller.
        if (IsBusy)
        {
            return false;
        }

        IsBusy = true;
        try
        {
            await action();
            // The success toast appears only after the action completes without throwing.
            if (successMessage is not null)
            {
                Toasts.Success(successMessage);
            }
            return true;
        }
        catch (BusinessException ex)
        {
            // Business errors are expected messages, so they get a toast and are not logged.
            Toasts.Error(ex.Message);
            return false;
        }
        catch (Exception ex)
        {
            // Unexpected errors are logged with the concrete view-model name before the alert is
            // shown.
            var log = App.Services.GetRequiredService<ILogger<ViewModelBase>>();
            log.LogError(ex, "Erreur inattendue dans {Vm}", GetType().Name);
            Dialogs.Alert("Erreur inattendue", $"L'opération n'a pas pu aboutir.\n\n{ex.Message}", MessageKind.Danger);
            return false;
        }
        finally
        {
            // Cleared on every path, including exceptions, so the screen never stays locked.
            IsBusy = false;
        }
    }
}
