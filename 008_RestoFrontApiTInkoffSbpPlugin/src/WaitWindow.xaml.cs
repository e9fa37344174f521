/*
 * Code-behind for a WPF window that shows a message in its header. Its close button closes the
 * window through the application dispatcher.
 */
using System.Windows;
using System.Windows.Input;

namespace Resto.Front.Api.TinkoffSBPPlugin
{
    public partial class WaitWindow
    {
        public WaitWindow(string message)
        {
            InitializeComponent();
            txtHeader.Text = message;
        }

        public static readonly RoutedCommand ExitCommand = new RoutedCommand("Exit", typeof(Window));

        private readonly CommandBinding exitCommandBinding =
            new CommandBinding(ExitCommand, (s, e) => { });

        private void closeBtn_Click(object sender, RoutedEventArgs e)
        {
            Application.Current.Dispatcher.Invoke(() => { Close(); });
        }
    }
}
