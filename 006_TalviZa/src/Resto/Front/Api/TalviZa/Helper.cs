/*
 * Routes QR show and hide requests to the display chosen by qr_display_type. Value 1 is the
 * Display serial device, 2 the HTTP customer screen fed a rendered image, 3 Mertech and 4 Qr3; any
 * other value, including the default 0, does nothing. Each value has its own branch, so at most
 * one runs. Hide reports failures to the operator as warnings, while Show only logs them.
 */
using QRCoder;
using System;
using System.IO;
using System.Linq;

namespace Resto.Front.Api.TalviZa
{
    public static class Helper
    {

        public static void Hide()
        {
            if (Properties.Settings.Default.qr_display_type == 1)
            {
                try
                {
                    Display.Instance.Clear();
                }
                catch (Exception e)
                {
                    PluginContext.Log.Error(e.ToString());
                    PluginContext.Operations.AddWarningMessage("Telemetron: невозможно подключиться к дисплею", TalviZa.PluginName);
                }
            }
            // There is no try here because CustomerQr.Hide logs its own errors and never throws.
            if (Properties.Settings.Default.qr_display_type == 2)
            {
                CustomerQr.Hide();
            }
            // Mertech.Clear catches its own send errors, so this catch mostly sees Instance
            // failing to open the port. _instance then stays null, and the next call tries again.
            if (Properties.Settings.Default.qr_display_type == 3)
            {
                try
                {
                    Mertech.Instance.Clear();
                }
                catch (Exception e)
                {
                    PluginContext.Log.Error(e.ToString());
                    PluginContext.Operations.AddWarningMessage("Mertech: невозможно подключиться к дисплею", TalviZa.PluginName);
                }
            }
            // Clears the code and then sends the off command; each of these logs its own send
            // error.
            if (Properties.Settings.Default.qr_display_type == 4)
            {
                try
                {
                    Qr3.Instance.Clear();
                    Qr3.Instance.Off();
                }
                catch (Exception e)
                {
                    PluginContext.Log.Error(e.ToString());
                    PluginContext.Operations.AddWarningMessage("Mertech: невозможно подключиться к дисплею", "Tinkoff");
                }
            }
        }

        public static void Show(string qr, decimal sum)
        {
            PluginContext.Log.Info(String.Format("Show on display qr {0}, qr_display_type = {1}", qr, Properties.Settings.Default.qr_display_type));
            try
            {
                if (Properties.Settings.Default.qr_display_type == 1)
                {
                    Display.Instance.SendQr(qr);
                }
                // Renders the QR locally at ECC level Q with 20 pixels per module, saves it as GIF
                // bytes and posts them together with before_qr_text and the sum.
                if (Properties.Settings.Default.qr_display_type == 2)
                {
                    using QRCodeGenerator qrGenerator = new QRCodeGenerator();
                    using QRCodeData qrCodeData = qrGenerator.CreateQrCode(qr, QRCodeGenerator.ECCLevel.Q);
                    using QRCode qrCode = new QRCode(qrCodeData);
                    using System.Drawing.Bitmap bitmap = qrCode.GetGraphic(20);

                    using MemoryStream ms = new MemoryStream();
                    bitmap.Save(ms, System.Drawing.Imaging.ImageFormat.Gif);

                    byte[] img = ms.ToArray();
                    CustomerQr.Show(Properties.Settings.Default.before_qr_text, sum, img);
                }

                if (Properties.Settings.Default.qr_display_type == 3)
                {
                    Mertech.Instance.SendQr(qr);
                }
                if (Properties.Settings.Default.qr_display_type == 4)
                {
                    Qr3.Instance.SendQr(qr);
                }
            }
            catch (Exception e)
            {
                PluginContext.Log.Error(e.ToString());
            }

        }
    }
}
