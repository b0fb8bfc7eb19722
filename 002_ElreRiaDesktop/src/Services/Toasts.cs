/*
 * Keeps the shell's list of visible notifications. Show adds a toast on the UI thread and keeps at
 * most four by dropping the oldest. Each toast is removed when its own timer fires.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Threading;

namespace ElreRia.Desktop.Services;


/// <summary>A transient notification shown in the shell's toast stack.</summary>
public sealed record Toast(string Message, ToastKind Kind)
{
    /// <summary>
    /// Any kind not listed, including the default Info, falls back to the last glyph, and the Color
    /// switch below does the same.
    /// </summary>
    public string Glyph => Kind switch
    {
        ToastKind.Success => "\uE73E",
        ToastKind.Warning => "\uE7BA",
        ToastKind.Error => "\uE783",
        _ => "\uE946",
    };

    public string Color => Kind switch
    {
        ToastKind.Success => "#16A34A",
        ToastKind.Warning => "#F59E0B",
        ToastKind.Error => "#E11D48",
        _ => "#1E6BFF",
    };
}

/// <summary>
/// Auto-dismissing toast collection. Each toast gets its own timer.
/// </summary>
public sealed class Toasts
{
    public ObservableCollection<Toast> Items { get; } = new();

    public void Show(string message, ToastKind kind = ToastKind.Info)
    {
        var ui = System.Windows.Application.Current?.Dispatcher;
        // Calls from other threads are re-run synchronously on the dispatcher, so the collection
        // is only changed on the UI thread; with no running application the caller's thread is
        // used.
        if (ui is not null && !ui.CheckAccess())
        {
            ui.Invoke(() => Show(message, kind));
            return;
        }

        var toast = new Toast(message, kind);
        Items.Add(toast);
        while (Items.Count > 4) Items.RemoveAt(0);

        // Errors stay 6 seconds and other kinds 3.5; if the four-item cap has already evicted the
        // toast, Remove does nothing.
        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(kind == ToastKind.Error ? 6 : 3.5) };
        timer.Tick += (_, _) =>
        {
            timer.Stop();
            Items.Remove(toast);
        };
        timer.Start();
    }

    public void Success(string m) => Show(m, ToastKind.Success);
    public void Warning(string m) => Show(m, ToastKind.Warning);
    public void Error(string m) => Show(m, ToastKind.Error);
}
