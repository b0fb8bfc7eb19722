/*
 * Opens pages by view-model type. It checks an optional permission attribute against the user
 * session, resolves the view-model from the service provider, records it as Current, raises
 * Navigated for the shell and then lets the view-model load its parameter. A denied permission
 * ends navigation with an error toast and leaves Current unchanged.
 */
using System.Windows;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using ElreRia.Application;
using ElreRia.Domain;

namespace ElreRia.Desktop.Services;

/// <summary>
/// Resolves page view-models from the DI container and raises <see cref="Navigated"/> so
/// the shell can swap its content; pages only know view-model types.
/// </summary>
public sealed class Navigator
{
    private readonly IServiceProvider _services;
    private readonly UserSession _session;
    private readonly Toasts _toasts;

    public Navigator(IServiceProvider services, UserSession session, Toasts toasts)
    {
        _services = services;
        _session = session;
        _toasts = toasts;
    }

    public event Action<object>? Navigated;

    public object? Current { get; private set; }

    public Task NavigateAsync<TViewModel>(object? parameter = null) where TViewModel : class
        => NavigateAsync(typeof(TViewModel), parameter);

    public async Task NavigateAsync(Type viewModelType, object? parameter = null)
    {
        // Page-level permission gate.
        if (viewModelType
                .GetCustomAttributes(typeof(RequiresPermissionAttribute), false)
                .FirstOrDefault() is RequiresPermissionAttribute requirement
            && !_session.Has(requirement.Permission))
        {
            _toasts.Error("Accès refusé : vous n'avez pas le droit d'ouvrir cette page.");
            return;
        }

        var logger = _services.GetRequiredService<ILogger<Navigator>>();
        logger.LogInformation("Navigation → {Page} ({Parameter})", viewModelType.Name, parameter);

        // GetRequiredService throws when the type is not registered, before Current or Navigated
        // change.
        var vm = _services.GetRequiredService(viewModelType);
        // Current and Navigated change before OnNavigatedToAsync runs, so the shell shows the page
        // while it is still loading; only business exceptions from loading become toasts, and any
        // other exception reaches the caller.
        Current = vm;
        Navigated?.Invoke(vm);
        if (vm is INavigable navigable)
        {
            try
            {
                await navigable.OnNavigatedToAsync(parameter);
            }
            catch (BusinessException ex)
            {
                _toasts.Error(ex.Message);
            }
        }
    }
}
