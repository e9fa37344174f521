/*
 * A window that shows a message in txtHeader and closes from its button. Pay treats any close of
 * this window as a cancel, through its Closing handler.
 */
using System.Windows;
using System.Windows.Input;

namespace Resto.Front.Api.SberbankQrV3Plugin
{
    /// <summary>
    /// Логика взаимодействия для WaitWindow.xaml
    /// </summary>
    public partial class WaitWindow : Window
    {
        public static readonly RoutedCommand ExitCommand = new RoutedCommand("Exit", typeof(Window));
        /// <summary>
        /// The binding's handler does nothing when the command runs.
        /// </summary>
        private readonly CommandBinding exitCommandBinding = new CommandBinding(ExitCommand, (s, e) => { });
        public WaitWindow(string message)
        {
            InitializeComponent();

            txtHeader.Text = message;
        }
        
        private void closeBtn_Click(object sender, RoutedEventArgs e)
        {
            // Dispatcher.Invoke runs the close on the UI thread and waits for it. When called from
            // the UI thread, as a click handler is, it runs directly.
            System.Windows.Application.Current.Dispatcher.Invoke(new System.Action(() =>
            {
                this.Close();
            }));
        }
    }
}
