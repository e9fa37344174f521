/*
 * Sends QR show and hide requests to the customer display picked by qr_display_type: 1 goes to
 * Display, 2 to CustomerQr, and 3 and 4 to other device singletons; any other value does nothing.
 * Hide and Show are called independently of each other.
 */
using System;
using System.Drawing;
using System.IO;
using QRCoder;
using Resto.Front.Api.PyrusTaskServiceWindowPlugin.Logger;
using Resto.Front.Api.SberbankQrPlugin.Properties;
using QRCode = QRCoder.QRCode;

namespace Resto.Front.Api.SberbankQrPlugin
{
   public static class Helper
   {
      private static readonly PluginLogger _logger = new PluginLogger(nameof(Helper));

      /// <summary>
      /// If a serial device fails to clear, the error is logged and the cashier sees a warning, so
      /// a missing display does not stop cheque printing.
      /// </summary>
      public static void Hide()
      {
         if (Settings.Default.qr_display_type == 1)
         {
            try
            {
               Display.Instance.Clear();
            }
            catch (Exception ex)
            {
               _logger.Error("Error on clear Telemetron display", ex);
               PluginContext.Operations.AddWarningMessage("Telemetron: невозможно подключиться к дисплею", "Tinkoff");
            }
         }

         if (Settings.Default.qr_display_type == 2)
         {
            CustomerQr.Hide();
         }

         if (Settings.Default.qr_display_type == 3)
         {
            try
            {
               Mertech.Instance.Clear();
            }
            catch (Exception ex)
            {
               _logger.Error("Error on clear Mertech display", ex);
               PluginContext.Operations.AddWarningMessage("Mertech: невозможно подключиться к дисплею", "Tinkoff");
            }
         }
         if (Settings.Default.qr_display_type == 4)
         {
            try
            {
               // For type 4 the display is cleared and then switched off.
               Qr3.Instance.Clear();
               Qr3.Instance.Off();
            }
            catch (Exception ex)
            {
               _logger.Error("Error on clear Qr3 display", ex);
               PluginContext.Operations.AddWarningMessage("Mertech: невозможно подключиться к дисплею", "Tinkoff");
            }
         }
      }

      /// <summary>
      /// A failure on any device here is only logged; no warning reaches the cashier.
      /// </summary>
      public static void Show(string qr, decimal sum)
      {
         try
         {
            if (Settings.Default.qr_display_type == 1)
            {
               Display.Instance.SendQr(qr);
            }
            if (Settings.Default.qr_display_type == 2)
            {
               byte[] bmp;

               // Type 2 receives an image rather than text: the link is rendered with error
               // correction level Q at 20 pixels per module and passed on as GIF bytes, together
               // with the label and sum.
               using (QRCodeGenerator qrGenerator = new QRCodeGenerator())
               using (QRCodeData qrCodeData = qrGenerator.CreateQrCode(qr, QRCodeGenerator.ECCLevel.Q))
               using (QRCode qrCode = new QRCode(qrCodeData))
               using (Bitmap qrCodeImage = qrCode.GetGraphic(20))
               using (MemoryStream ms = new MemoryStream())
               {
                  qrCodeImage.Save(ms, System.Drawing.Imaging.ImageFormat.Gif);
                  bmp = ms.ToArray();
               }
               CustomerQr.Show("СБП", sum, bmp);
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
            _logger.Error("Error on show QR code", ex);
         }
      }
   }
}
