/*
 * Confirm and Info show the same ConfirmDialog modally, owned by the window the user is looking
 * at, or centred on screen when none is visible.
 */
using System.Windows;
using Quavefen.App.Windows;

namespace Quavefen.App;

// small german replacements for MessageBox, in the app's own visual language
public static class Dialogs
{
    static Window? ActiveOwner()
    {
        // Prefers the active window and falls back to the main window, but only a visible one is
        // used as owner.
        var w = Application.Current?.Windows.OfType<Window>().FirstOrDefault(x => x.IsActive)
            ?? Application.Current?.MainWindow;
        return w is { IsVisible: true } ? w : null;
    }

    public static bool Confirm(string title, string message, string ok,
        bool danger = false, string? cancel = "Abbrechen")
    {
        var dialog = new ConfirmDialog(title, message, ok, cancel, danger) { Owner = ActiveOwner() };
        if (dialog.Owner == null) dialog.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        // ShowDialog returns a nullable bool; cancel or closing the window both give false.
        return dialog.ShowDialog() == true;
    }

    public static void Info(string title, string message)
    {
        var dialog = new ConfirmDialog(title, message, "OK", null, false) { Owner = ActiveOwner() };
        if (dialog.Owner == null) dialog.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        dialog.ShowDialog();
    }
}
