using System.Windows;
using System.Windows.Controls;

namespace ElreRia.Desktop.Services;

/// <summary>Contrat pour les ViewModels qui veulent réagir à la navigation.</summary>
public interface INavigable
{
    /// <summary>
    /// Called when the screen is shown; parameter is whatever the caller passed, possibly null.
    /// </summary>
    Task OnNavigatedToAsync(object? parameter);
}
