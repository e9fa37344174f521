/*
 * Talks to a serial QR display at 9600 baud using text commands in square brackets, each ended by
 * CR LF. One instance owns the port and is created on first access with the qr_display_com port. A
 * background task logs every line the device sends back. Each command method logs the text it
 * writes and catches its own write errors.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace Resto.Front.Api.TalviZa
{
    public class Qr3
    {
        private System.IO.Ports.SerialPort sp;
        private static Qr3 _instance;

        private Qr3(string com)
        {
            sp = new System.IO.Ports.SerialPort(com);
            sp.BaudRate = 9600;
            sp.DataBits = 8;
            sp.ReadBufferSize = 4096;
            sp.WriteBufferSize = 4096;
            sp.Open();
            // No read timeout is set, so ReadLine blocks until the device sends a newline. Replies
            // to commands such as Version appear only in this log.
            Task.Run(() => {
                while (true)
                {
                    PluginContext.Log.Info("Com read: " + sp.ReadLine());
                }
            });
        }

        public static Qr3 Instance
        {
            get
            {
                // A failed open throws out of the constructor and leaves _instance null, so the
                // next access tries again.
                if (_instance == null)
                    _instance = new Qr3(Properties.Settings.Default.qr_display_com);
                return _instance;
            }
        }

        private void Send(byte[] command)
        {
            // Logs the command as UTF-8 text, including its trailing CR LF.
            PluginContext.Log.Info(System.Text.Encoding.UTF8.GetString(command));
            sp.Write(command, 0, command.Length);
            sp.BaseStream.Flush();
        }

        public void SendQr(string qr)
        {
            try
            {
                Send(Encoding.UTF8.GetBytes("[QR]" + qr + "\r\n"));
            }
            catch (Exception sendException)
            {
                PluginContext.Log.Error(sendException.ToString());
            }
        }

        public void Version()
        {
            try
            {
                Send(Encoding.UTF8.GetBytes("[V]\r\n"));
            }
            catch (Exception sendException)
            {
                PluginContext.Log.Error(sendException.ToString());
            }
        }

        public void Clear()
        {
            try
            {
                Send(Encoding.UTF8.GetBytes("[CQ]\r\n"));
            }
            catch (Exception sendException)
            {
                PluginContext.Log.Error(sendException.ToString());
            }
        }

        public void Off()
        {
            try
            {
                Send(Encoding.UTF8.GetBytes("[OFF]\r\n"));
            }
            catch (Exception sendException)
            {
                PluginContext.Log.Error(sendException.ToString());
            }
        }
    }
}
