/*
 * Sends the QR payload to one of four outputs, chosen by the qr_display_type setting: 1 is
 * Display, 2 is the CustomerQr window fed with an image generated here, 3 is Mertech and 4 is Qr3.
 * Pay calls Show just before it starts polling for payment and calls Hide in its finally block, so
 * each Pay ends by clearing whichever output is configured. Any other value, including the default
 * 0, matches no branch here; for 0, Pay prints a paper slip instead. Both methods read the setting
 * again for each branch, and since it is a single int at most one branch runs.
 */
using System;
using System.Linq;
using System.Windows;

namespace Resto.Front.Api.TinkoffSBPPlugin
{
    public static class Helper
    {
        public static void Hide()
        {
            PluginContext.Log.Info("Hide qr");
            if (Properties.Settings.Default.qr_display_type == 1)
            {
                // A device fault while clearing is logged and shown to the cashier as a warning
                // instead of being thrown, so it does not replace the exception Pay may already be
                // throwing.
                try
                {
                    Display.Instance.Clear();
                }
                catch (Exception ex)
                {
                    PluginContext.Log.Error(ex.ToString());
                    PluginContext.Operations.AddWarningMessage("Telemetron: невозможно подключиться к дисплею", "Tinkoff");
                }
            }
            if (Properties.Settings.Default.qr_display_type == 2)
            {
                // This branch has no try block, so an exception from CustomerQr.Hide reaches the
                // caller.
                CustomerQr.Hide();
            }
            if (Properties.Settings.Default.qr_display_type == 3)
            {
                PluginContext.Log.Info("Hide qr Mertech");
                try
                {
                    Mertech.Instance.Clear();
                }
                catch (Exception ex)
                {
                    PluginContext.Log.Error(ex.ToString());
                    PluginContext.Operations.AddWarningMessage("Mertech: невозможно подключиться к дисплею", "Tinkoff");
                }
            }
            if (Properties.Settings.Default.qr_display_type == 4)
            {
                try
                {
                    // Off runs only if Clear succeeds; if Clear throws, the device is not turned
                    // off.
                    Qr3.Instance.Clear();
                    Qr3.Instance.Off();
                }
                catch (Exception ex)
                {
                    PluginContext.Log.Error(ex.ToString());
                    PluginContext.Operations.AddWarningMessage("Mertech: невозможно подключиться к дисплею", "Tinkoff");
                }
            }
        }

        /// <summary>
        /// One try block covers all the branches, and errors are only logged, so Pay goes on
        /// polling even when the customer sees no QR.
        /// </summary>
        public static void Show(string qr, decimal sum)
        {
            PluginContext.Log.Info($"Показываем qr: {qr} sum {sum}");
            try
            {
                if (Properties.Settings.Default.qr_display_type == 1)
                {
                    Display.Instance.SendQr(qr);
                }
                if (Properties.Settings.Default.qr_display_type == 2)
                {
                    // Encodes qr at error-correction level Q and renders it at 20 pixels per
                    // module. The using declarations dispose each object when the block ends,
                    // after the GIF bytes are copied out.
                    using var gen = new QRCoder.QRCodeGenerator();
                    using var qrCodeData = gen.CreateQrCode(qr, QRCoder.QRCodeGenerator.ECCLevel.Q);
                    using var qrCode = new QRCoder.QRCode(qrCodeData);
                    using var qrCodeImage = qrCode.GetGraphic(20);
                    using var ms = new System.IO.MemoryStream();
                    qrCodeImage.Save(ms, System.Drawing.Imaging.ImageFormat.Gif);
                    byte[] bitmapData = ms.ToArray();
                    // The customer window gets the text from settings, the sum and the GIF image.
                    CustomerQr.Show(Properties.Settings.Default.text, sum, bitmapData);
                }
                if (Properties.Settings.Default.qr_display_type == 3)
                {
                    PluginContext.Log.Info("тип Mertech");
                    Mertech.Instance.SendQr(qr);
                }
                if (Properties.Settings.Default.qr_display_type == 4)
                {
                    Qr3.Instance.SendQr(qr);
                }
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error(ex.ToString());
            }
        }
    }
}
