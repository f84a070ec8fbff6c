using System.Windows;

namespace Norrelio.Services;

/// <summary>
/// Shows messages to the user from view models.
/// </summary>
public static class DialogService
{
    public static Task ShowAlertAsync(string title, string message)
    {
        MessageBox.Show(message, title, MessageBoxButton.OK, MessageBoxImage.Warning);
        return Task.CompletedTask;
    }
}
