using System.Windows;
using System.Windows.Controls;

namespace ElreRia.Desktop.Ui;

/// <summary>
/// PasswordBox.Password is not a dependency property, so it cannot be bound; this attached
/// property carries it both ways (the view-model clears it after a sign-in attempt).
/// </summary>
public static class PasswordBinding
{
    // The null default makes the first bound value ("") raise the change that hooks the box.
    public static readonly DependencyProperty PasswordProperty = DependencyProperty.RegisterAttached(
        "Password", typeof(string), typeof(PasswordBinding),
        new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnPasswordChanged));

    public static string GetPassword(DependencyObject d) => (string)d.GetValue(PasswordProperty);
    public static void SetPassword(DependencyObject d, string value) => d.SetValue(PasswordProperty, value);

    private static void OnPasswordChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not PasswordBox box) return;
        box.PasswordChanged -= BoxChanged;
        if (box.Password != (string?)e.NewValue) box.Password = (string?)e.NewValue ?? "";
        box.PasswordChanged += BoxChanged;
    }

    private static void BoxChanged(object sender, RoutedEventArgs e)
    {
        var box = (PasswordBox)sender;
        SetPassword(box, box.Password);
    }
}
