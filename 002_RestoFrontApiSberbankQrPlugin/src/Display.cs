/*
 * Drives a serial customer display. Instance opens the port named in settings at 2400 baud on
 * first use and keeps it open. A background task logs every line the device sends. Each command is
 * sent as newline-terminated text, written once the incoming buffer is empty, or after a second.
 */
using System.IO.Ports;
using System.Threading.Tasks;
using Resto.Front.Api.PyrusTaskServiceWindowPlugin.Logger;
using Resto.Front.Api.SberbankQrPlugin.Properties;

namespace Resto.Front.Api.SberbankQrPlugin
{
   public class Display
   {
      private static readonly PluginLogger _logger = new PluginLogger(nameof(Display));
      private SerialPort sp;
      private static Display _instance;

      private Display(string com)
      {
         sp = new SerialPort(com);
         sp.BaudRate = 2400;
         sp.Open();
         Task.Run(() =>
         {
            while (true)
            {
               _logger.Info("Com read: " + sp.ReadLine());
            }
         });
      }

      public static Display Instance => _instance ?? (_instance = new Display(Settings.Default.qr_display_com));

      private void Send(string command)
      {
         // Checks every 100 ms until no received bytes remain unread, for at most a second, so a
         // device that keeps talking or sends a line with no end does not hold the send.
         var until = System.DateTime.Now.AddSeconds(1);
         while (sp.BytesToRead > 0 && System.DateTime.Now < until)
         {
            System.Threading.Thread.Sleep(100);
         }
         
         _logger.Info($"Com write: {command}");
         sp.Write($"{command}\n");
      }

      public void SendQr(string qr)
      {
         Send("qr=" + qr);
      }

      public void Clear()
      {
         Send("img=\n");
      }
   }
}
