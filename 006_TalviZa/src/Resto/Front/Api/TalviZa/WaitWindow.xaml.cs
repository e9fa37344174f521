/*
 * Code-behind for a window that shows a message and lets the operator cancel a wait.
 */
using System.Windows;
using System.Windows.Input;

namespace Resto.Front.Api.TalviZa
{
    public partial class WaitWindow : Window
    {
        public static readonly RoutedCommand ExitCommand = new RoutedCommand("Exit", typeof(Window));
        private readonly CommandBinding exitCommandBinding =
            new CommandBinding(ExitCommand, (s, e) => { });

        public WaitWindow(string message)
        {
            InitializeComponent();
            txtHeader.Text = message;
        }
        private void closeBtn_Click(object sender, RoutedEventArgs e)
        {
            // Sets the static cancel flag on AlronorPaymentProcessor before closing; Close runs
            // through the application dispatcher.
            AlronorPaymentProcessor.cancel = true;
            Application.Current.Dispatcher.Invoke(() =>
            {
                Close();
            });
        }
    }
}
