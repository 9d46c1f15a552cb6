// Stand-in for the Dazzle host's message box (namespace Dazzle.CustomMessageBox). WPF: it compiles here, it is not run.
using System.Windows;

namespace Dazzle.CustomMessageBox
{
    public static class MessageBoxProvider
    {
        public static MessageBoxResult Show(string message, MessageBoxButton button, MessageBoxImage image)
        {
            return MessageBox.Show(message, string.Empty, button, image);
        }
    }
}
