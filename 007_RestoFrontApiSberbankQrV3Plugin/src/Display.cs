/*
 * Drives a serial-port QR display at 2400 baud through one lazily created instance on the port
 * named in settings. The constructor opens the port and starts a background loop that logs each
 * line the device sends. Send waits for that loop to drain pending input, then writes a
 * newline-terminated text command. SendQr and Clear only format their commands, and neither of
 * them catches errors.
 */
using System;
using System.IO.Ports;
using System.Threading.Tasks;
using QRCoder;
using Resto.Front.Api.SberbankQrV3Plugin.Properties;

namespace Resto.Front.Api.SberbankQrV3Plugin
{
    public class Display
    {
        private readonly SerialPort sp;

        private static Display _instance;

        /// <summary>
        /// Open throws if the port is missing or busy, so the exception reaches whoever first
        /// touched Instance.
        /// </summary>
        private Display(String com)
        {
            sp = new SerialPort(com);
            sp.BaudRate = 2400;
            sp.Open();
            // ReadLine blocks until the device sends a newline, so the loop idles between lines
            // and ends only if ReadLine throws.
            Task.Run(async () =>
            {
                while (true)
                {
                    PluginContext.Log.Info($"Com read: {sp.ReadLine()}");
                }
            });
        }

        public static Display Instance
        {
            get
            {
                // If construction throws, _instance stays null and the next access tries to open
                // the port again.
                if (_instance == null)
                {
                    _instance = new Display(Settings.Default.qr_display_com);
                }

                return _instance;
            }
        }

        private void Send(string command)
        {

            // Waits until incoming bytes are drained by the reader loop before writing, for at most
            // a second, so a display that keeps sending does not hold the send.
            var until = System.DateTime.Now.AddSeconds(1);
            while (sp.BytesToRead > 0 && System.DateTime.Now < until)
            {
                System.Threading.Thread.Sleep(100);
            }

            PluginContext.Log.Info($"Com write: {command}");

            sp.Write(command + "\n");
        }
        
        public void SendQr(string qr)
        {
            // The QR text follows "qr=" unchanged, so a payload such as "abc" goes out as "qr=abc"
            // plus the newline added in Send.
            Send($"qr={qr}");
        }

        public void Clear()
        {
            Send("img=\n");
        }
    }
}
