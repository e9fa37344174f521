using System.Windows;
using QRCoder;

namespace Resto.Front.Api.PyrusTaskServiceWindowPlugin
{
    /// <summary>
    /// The QR code of the helpdesk link, placed and sized in percent of the screen, with the
    /// bottom text under it.
    /// </summary>
    public partial class QRWindow : Window
    {
        public QRWindow()
        {
            InitializeComponent();

            var settings = Properties.Settings.Default;
            Left = SystemParameters.PrimaryScreenWidth * settings.window_left_percent / 100;
            Top = SystemParameters.PrimaryScreenHeight * settings.window_top_percent / 100;
            Width = SystemParameters.PrimaryScreenWidth * settings.window_width_percent / 100;
            Height = SystemParameters.PrimaryScreenHeight * settings.window_height_percent / 100;

            txtBottom.Text = settings.bottom_text;
            txtBottom.FontSize = settings.bottom_font_size;
        }

        /// <summary>
        /// Shows the QR image of the link; no link leaves the image empty.
        /// </summary>
        public void ShowQR(string link)
        {
            if (string.IsNullOrEmpty(link))
            {
                qrImage.Source = null;
                return;
            }

            using (var generator = new QRCodeGenerator())
            using (var data = generator.CreateQrCode(link, QRCodeGenerator.ECCLevel.Q))
            {
                qrImage.Source = new XamlQRCode(data).GetGraphic(20);
            }
        }

        private void OnAnyPress(object sender, RoutedEventArgs e)
        {
            if (Properties.Settings.Default.hide_by_any_press)
                Hide();
        }
    }
}
