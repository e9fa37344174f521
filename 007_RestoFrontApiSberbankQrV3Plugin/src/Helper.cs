/*
 * Routes QR show and hide requests to one of four outputs, chosen by
 * Settings.Default.qr_display_type. Type 1 uses the serial Display, 2 the HTTP customer screen
 * through CustomerQr, 3 Mertech and 4 Qr3, and any other value does nothing. For type 2 only, Show
 * renders the QR image itself; the serial devices receive the raw QR text. Hide catches errors
 * separately for each branch and also warns the cashier. Show catches once and only logs, so a
 * payment goes on even when nothing could be displayed.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using QRCoder;
using Resto.Front.Api.Data.Cheques;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.SberbankQrV3Plugin.Properties;

namespace Resto.Front.Api.SberbankQrV3Plugin
{
    public static class Helper
    {
        public static void Hide()
        {
		                                // Each device Instance getter opens its port on first use,
		                                // so a missing or busy port shows up as an exception
		                                // inside these branches.
		                                if (Settings.Default.qr_display_type == 1)
                {
                    try
                    {
                        Display.Instance.Clear();
                    }
                    catch (Exception ex)
                    {
                        PluginContext.Log.Error(ex.ToString());
                        // Besides logging, a warning is shown in the front UI so the cashier knows
                        // the display did not clear.
                        PluginContext.Operations.AddWarningMessage("Telemetron: невозможно подключиться к дисплею", "Sberbank");
                    }
                }
                if (Settings.Default.qr_display_type == 2)
                {
                    // CustomerQr.Hide catches its own errors, so this branch needs no try block.
                    CustomerQr.Hide();
                }
                if (Settings.Default.qr_display_type == 3)
                {
                    try
                    {
                        // Mertech.Clear catches its own write errors, so this catch only sees
                        // failures from creating the instance.
                        Mertech.Instance.Clear();
                    }
                    catch (Exception ex)
                    {
                        PluginContext.Log.Error(ex.ToString());
                        PluginContext.Operations.AddWarningMessage("Mertech: невозможно подключиться к дисплею", "Sberbank");
                    }
                }
                if (Settings.Default.qr_display_type == 4)
                {
                    try
                    {
                        // Clear and Off each catch their own errors, so this catch only sees
                        // failures from creating the instance. Both commands are sent even if the
                        // first write fails.
                        Qr3.Instance.Clear();
                        Qr3.Instance.Off();
                    }
                    catch (Exception ex)
                    {
                        PluginContext.Log.Error(ex.ToString());
                        PluginContext.Operations.AddWarningMessage("Mertech: невозможно подключиться к дисплею", "Sberbank");
                    }
                }
        }

        public static void Show(string qr, decimal sum)
        {
            try
            {
                if (Settings.Default.qr_display_type == 1)
                {
                    // Display.SendQr does not catch anything, so a port failure lands in the catch
                    // at the end of this method.
                    Display.Instance.SendQr(qr);
                }
                if (Settings.Default.qr_display_type == 2)
                {
                    QRCodeGenerator qrGenerator = new QRCodeGenerator();
                    // ECC level Q lets the code survive some damage or covering. GetGraphic(20)
                    // draws 20 pixels per module.
                    var qrCodeData = qrGenerator.CreateQrCode(qr, QRCodeGenerator.ECCLevel.Q);
                    using (Bitmap bitmap = new QRCode(qrCodeData).GetGraphic(20))
                    using (var ms = new MemoryStream())
                    {
                        // GIF is saved because CustomerQr.Show labels the bytes as image/gif.
                        bitmap.Save(ms, ImageFormat.Gif);
                        var bytes = ms.ToArray();
                        CustomerQr.Show("СБП", sum, bytes);
                    }
                }
                
                if (Settings.Default.qr_display_type == 3)
                {
                    Mertech.Instance.SendQr(qr);
                }
                
                if (Settings.Default.qr_display_type == 4)
                {
                    Qr3.Instance.SendQr(qr);
                }
            }
            catch (Exception ex)
            {
                // Errors are only logged, so the payment flow that called Show goes on without a
                // visible QR.
                PluginContext.Log.Error(ex.ToString());
            }
        }
    }
}
