/*
 * Controls a serial QR display that takes text commands, through one lazily created instance. On
 * first access to Instance it opens the port named by qr_display_com at 9600 baud. Each public
 * method builds a bracketed tag ([QR] with the text, [V], [CQ] or [OFF]), ends it with CR LF and
 * passes it to Send. Send logs and writes the command without catching, so its errors land in the
 * caller's catch and are logged there. A background loop logs every line the device sends back.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Text;
using System.Threading.Tasks;

namespace Resto.Front.Api.TinkoffSBPPlugin
{
    public class Qr3
    {
        private SerialPort sp;

        private Qr3(in string com)
        {
            sp = new SerialPort(com);
            sp.BaudRate = 9600;
            sp.DataBits = 8;
            sp.ReadBufferSize = 4096;
            sp.WriteBufferSize = 4096;
            sp.Open();
            // No read timeout is set, so ReadLine blocks until a newline arrives. The loop has no
            // exit and keeps running for as long as reads succeed.
            Task.Run(() => { while (true) PluginContext.Log.Info("Com read: " + sp.ReadLine()); });
        }


        private static Qr3 _instance = null;

        public static Qr3 Instance
        {
            get
            {
                if (_instance == null) _instance = new Qr3(Properties.Settings.Default.qr_display_com);
                return _instance;
            }
        }


        /// <summary>
        /// Logs the command as UTF-8 text, then writes and flushes it.
        /// </summary>
        private void Send(byte[] command)
        {
            PluginContext.Log.Info(Encoding.UTF8.GetString(command));
            sp.Write(command, 0, command.Length);
            sp.BaseStream.Flush();
        }

        public void SendQr(string qr)
        {
            try
            {
                var command = new List<byte>();
                // The QR text sits between the tag and the line ending unchanged, so text that
                // itself contains CR LF would split the command.
                command.AddRange(Encoding.UTF8.GetBytes("[QR]" + qr + "\r\n"));
                Send(command.ToArray());
            }
            catch (Exception exception)
            {
                PluginContext.Log.Error(exception.ToString());
            }
        }

        public void Version()
        {
            try
            {
                var command = new List<byte>();
                command.AddRange(Encoding.UTF8.GetBytes("[V]\r\n"));
                Send(command.ToArray());
            }
            catch (Exception exception)
            {
                PluginContext.Log.Error(exception.ToString());
            }
        }

        public void Clear()
        {
            try
            {
                var command = new List<byte>();
                command.AddRange(Encoding.UTF8.GetBytes("[CQ]\r\n"));
                Send(command.ToArray());
            }
            catch (Exception exception)
            {
                PluginContext.Log.Error(exception.ToString());
            }
        }

        public void Off()
        {
            try
            {
                var command = new List<byte>();
                command.AddRange(Encoding.UTF8.GetBytes("[OFF]\r\n"));
                Send(command.ToArray());
            }
            catch (Exception exception)
            {
                PluginContext.Log.Error(exception.ToString());
            }
        }
    }
}
