// Stand-in for the host's view library: the base class of the plug-ins' wizard views, and its message boxes.
using System.Windows;
using System.Windows.Controls;

namespace Finkit.ManicTime.Client.Main.Views;

public class ViewControl : UserControl
{
}

public static class ViewHelper
{
    public static MessageBoxResult ShowMessage(Window owner, string message, string caption, MessageButtons buttons) =>
        MessageBox.Show(owner, message, caption, buttons == MessageButtons.Ok ? MessageBoxButton.OK : MessageBoxButton.OKCancel);

    public static void ShowError(object windowHost, Exception error)
    {
        if (error != null)
            MessageBox.Show(windowHost as Window, error.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
    }
}
