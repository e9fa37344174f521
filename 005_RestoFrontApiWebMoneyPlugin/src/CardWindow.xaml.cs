/*
 * Reads a card track typed into the window as text input, or lets a bound Exit command close it
 * while recording whether to switch to card input. Callers read Track or SwitchToCardInput after
 * the window closes. Track stays null if the window closes before a full track arrives.
 */
using System.Windows;
using System.Windows.Input;
using System.Text;
using System;

namespace Resto.Front.Api.WebMoneyPlugin
{
    /// <summary>
    /// Логика взаимодействия для CardWindow.xaml
    /// </summary>
    public partial class CardWindow : Window
    {
        public static readonly RoutedCommand ExitCommand = new RoutedCommand("Exit", typeof(Window));
        public bool SwitchToCardInput = false;
        public string Track { get; private set; }
        private readonly CommandBinding exitCommandBinding = new CommandBinding(ExitCommand, (s, e) => { });
        private readonly StringBuilder buffer = new StringBuilder();
        private bool started = false;

        private static readonly string end = Environment.NewLine;
        public CardWindow()
        {
			InitializeComponent();
        }

        /// <summary>
        /// The first text event only clears the buffer and arms capture, so its character is
        /// dropped. Later characters collect until one equals the first character of
        /// Environment.NewLine. For example, input ";123=45?" followed by a carriage return gives
        /// Track "123=45?".
        /// </summary>
        private void OnTextInput(object sender, TextCompositionEventArgs args)
        {
            PluginContext.Log.Info("Text:" + args.Text);
            if (!started)
            {
                started = true;
                buffer.Clear();
                return;
            }

            if (args.Text == end[0].ToString())
            {
                started = false;
                Track = buffer.ToString();
                PluginContext.Log.InfoFormat("Track '{0}'", Track);
                // Closing goes through the application dispatcher, so it runs on the UI thread.
                Application.Current.Dispatcher.Invoke(new Action(this.Close));
                return;
            }
            buffer.Append(args.Text);
        }

        private void ExitOnExecuted(object sender, ExecutedRoutedEventArgs args)
        {
            // The command parameter must be a boxed bool, or the cast throws.
            this.SwitchToCardInput = (bool)args.Parameter;
            this.Close();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
		}
        
		private void Window_LostFocus(object sender, RoutedEventArgs e)
		{
		}

		private void button_Click(object sender, RoutedEventArgs e)
		{
            this.Close();
		}
	}
}
