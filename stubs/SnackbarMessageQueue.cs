// Stand-in for MaterialDesignThemes' snackbar, whose package is not served: a message box.
using System.Windows;

namespace MaterialDesignThemes.Wpf
{
    public interface ISnackbarMessageQueue
    {
        void Enqueue(object content);
    }

    public class SnackbarMessageQueue : ISnackbarMessageQueue
    {
        public void Enqueue(object content)
        {
            MessageBox.Show(content.ToString());
        }
    }
}
