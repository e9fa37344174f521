using System;
using System.Drawing;
using System.Linq;

namespace Resto.Front.Api.SberbankQrPlugin
{
    public static class Helper
    {

        /// <summary>
        /// Clears whichever display qr_display_type selects (1 serial, 2 HTTP, 3 Mertech, 4 Qr3);
        /// connection failures become operator warnings and are not thrown.
        /// </summary>
        public static void Hide()
        {
            if (Properties.Settings.Default.qr_display_type == 1)
                try
                {
                    Display.Instance.Clear();
                }
                catch (Exception ex)
                {
                    PluginContext.Log.Error(ex.ToString());
                    PluginContext.Operations.AddWarningMessage("Telemetron: невозможно подключиться к дисплею", "Tinkoff");
                }
            if (Properties.Settings.Default.qr_display_type == 2)
                CustomerQr.Hide();
            if (Properties.Settings.Default.qr_display_type == 3)
                try
               {
                    Mertech.Instance.Clear();
                }
                catch (Exception ex)
                {
                    PluginContext.Log.Error(ex.ToString());
                    PluginContext.Operations.AddWarningMessage("Mertech: невозможно подключиться к дисплею", "Tinkoff");
                }
            if (Properties.Settings.Default.qr_display_type == 4)
                try
                {
                    Qr3.Instance.Clear();
                    // This device needs an explicit off command after clearing.
                    Qr3.Instance.Off();
                }
                catch (Exception ex)
                {
                    PluginContext.Log.Error(ex.ToString());
                    PluginContext.Operations.AddWarningMessage("Mertech: невозможно подключиться к дисплею", "Tinkoff");
                }
        }
        /// <summary>
        /// Shows the QR URL on the configured display; errors are only logged so bill printing
        /// continues.
        /// </summary>
        public static void Show(string qr, decimal sum)
        {
            try
            {
                if (Properties.Settings.Default.qr_display_type == 1)
                    Display.Instance.SendQr(qr);
                if (Properties.Settings.Default.qr_display_type == 2)
                {
                    // Type 2 receives a rendered GIF image, not the URL; ECC level Q at 20 pixels
                    // per module.
                    Bitmap qrCodeImage = new QRCoder.QRCode(new QRCoder.QRCodeGenerator().CreateQrCode(qr, QRCoder.QRCodeGenerator.ECCLevel.Q)).GetGraphic(20);
                    System.IO.MemoryStream qrms = new System.IO.MemoryStream();
                    qrCodeImage.Save(qrms, System.Drawing.Imaging.ImageFormat.Gif);
                    var result = qrms.ToArray();
                    CustomerQr.Show("СБП", sum, result);
                }
                if (Properties.Settings.Default.qr_display_type == 3)
                    Mertech.Instance.SendQr(qr);
                if (Properties.Settings.Default.qr_display_type == 4)
                    Qr3.Instance.SendQr(qr);
            }
            catch (Exception e)
            {
                PluginContext.Log.Error(e.ToString());
            }
            
        }
    }
}
