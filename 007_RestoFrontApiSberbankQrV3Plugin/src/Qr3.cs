/*
 * Drives a serial QR display at 9600 baud, 8 data bits, through one lazily created instance on the
 * port from settings. The device speaks a text protocol of bracketed tags ended by CRLF. The
 * constructor opens the port and starts a background reader that logs every incoming line; that
 * log is the only place replies appear. SendQr, Version, Clear and Off each build their command as
 * UTF-8 bytes and pass them to Send, which logs the text, writes and flushes it. Each of the four
 * catches and logs its own errors, so only construction through Instance can throw. Helper hides
 * the code by calling Clear and then Off.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Resto.Front.Api.SberbankQrV3Plugin.Properties;

namespace Resto.Front.Api.SberbankQrV3Plugin
{
    public class Qr3
    {
        private readonly SerialPort sp;

        private static Qr3 _instance;

        private Qr3(String com)
        {
            sp = new SerialPort(com);
            sp.BaudRate = 9600;
            sp.DataBits = 8;
            sp.ReadBufferSize = 4096;
            sp.WriteBufferSize = 4096;
            sp.Open();
            // ReadLine blocks until a newline arrives, and the loop runs until ReadLine throws.
            Task.Run(async () =>
            {
                while (true)
                {
                    PluginContext.Log.Info($"Com read: {sp.ReadLine()}");
                }
            });
        }

        public static Qr3 Instance
        {
            get
            {
                // A failed Open leaves _instance null, so the next access tries to open the port
                // again.
                if (_instance == null)
                {
                    _instance = new Qr3(Settings.Default.qr_display_com);
                }

                return _instance;
            }
        }

        private void Send(byte[] command)
        {
            // Logs every outgoing command as text, including the full QR payload.
            PluginContext.Log.Info(Encoding.UTF8.GetString(command));

            this.sp.Write(command, 0, command.Length);
            this.sp.BaseStream.Flush();
        }

        public void SendQr(string qr)
        {
            try
            {
                List<byte> buffer = new List<byte>();
                // For example, a qr of "abc" is sent as "[QR]abc\r\n".
                buffer.AddRange(Encoding.UTF8.GetBytes("[QR]" + qr + "\r\n"));
                Send(buffer.ToArray());
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error(ex.ToString());
            }
        }
        
        /// <summary>
        /// Nothing is returned here; the device's answer, if any, shows up only in the reader
        /// loop's log.
        /// </summary>
        public void Version()
        {
            try
            {
                List<byte> buffer = new List<byte>();
                buffer.AddRange(Encoding.UTF8.GetBytes("[V]\r\n"));
                Send(buffer.ToArray());
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error(ex.ToString());
            }
        }

        public void Clear()
        {
            try
            {
                List<byte> buffer = new List<byte>();
                buffer.AddRange(Encoding.UTF8.GetBytes("[CQ]\r\n"));
                Send(buffer.ToArray());
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error(ex.ToString());
            }
        }
        
        public void Off()
        {
            try
            {
                List<byte> buffer = new List<byte>();
                buffer.AddRange(Encoding.UTF8.GetBytes("[OFF]\r\n"));
                Send(buffer.ToArray());
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error(ex.ToString());
            }
        }
    }
}
