/*
 * Keeps one serial-port connection to a QR display and sends it text commands. The first read of
 * Instance opens the port named in settings and starts a background loop that logs every line the
 * device sends back. Each public command builds a bracketed tag such as "[QR]" plus its payload
 * and a CRLF ending, encodes it as UTF-8, and writes it through Send. Any exception while building
 * or writing a command is logged and swallowed, so a missing or busy device never reaches the
 * caller.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Text;
using System.Threading.Tasks;

namespace Resto.Front.Api.WebMoneyPlugin
{
    public class Qr3
    {
        /// <summary>
        /// Opened in the constructor and used by both the writer methods and the background reader
        /// for the life of the instance.
        /// </summary>
        private SerialPort sp;
        private static readonly PyrusTaskServiceWindowPlugin.Logger.PluginLogger _logger = new PyrusTaskServiceWindowPlugin.Logger.PluginLogger("Qr3");
        private static Qr3 _instance;

        private Qr3(string com)
        {
            sp = new SerialPort(com);
            sp.BaudRate = 9600;
            sp.DataBits = 8;
            sp.ReadBufferSize = 4096;
            sp.WriteBufferSize = 4096;
            sp.Open();
            // SerialPort.ReadLine blocks until the device sends a newline, so this loop only logs
            // complete lines and never returns.
            Task.Run(async () =>
            {
                while (true)
                {
                    _logger.Info("Com read: " + sp.ReadLine());
                }
            });
        }

        /// <summary>
        /// Lazily creates the single instance from the qr_display_com setting, which opens the port
        /// on first access.
        /// </summary>
        public static Qr3 Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new Qr3(Properties.Settings.Default.qr_display_com);
                }
                return _instance;
            }
        }

        /// <summary>
        /// Flushing the base stream pushes the bytes to the device right away instead of leaving
        /// them buffered.
        /// </summary>
        void Send(byte[] command)
        {
            _logger.Info(Encoding.UTF8.GetString(command));
            sp.Write(command, 0, command.Length);
            sp.BaseStream.Flush();
        }

        public void SendQr(string qr)
        {
            try
            {
                List<byte> byteArrayList = new List<byte>();
                // For a payload "abc" the bytes written are "[QR]abc" followed by CR and LF.
                byteArrayList.AddRange(Encoding.UTF8.GetBytes("[QR]" + qr + "\r\n"));
                Send(byteArrayList.ToArray());
            }
            catch (Exception ex)
            {
                _logger.Error("Error on send Qr3 QR", ex);
            }
        }

        public void Version()
        {
            try
            {
                List<byte> byteArrayList = new List<byte>();
                byteArrayList.AddRange(Encoding.UTF8.GetBytes("[V]\r\n"));
                Send(byteArrayList.ToArray());
            }
            catch (Exception ex)
            {
                _logger.Error("Error on Qr3 version", ex);
            }
        }

        public void Clear()
        {
            try
            {
                List<byte> byteArrayList = new List<byte>();
                byteArrayList.AddRange(Encoding.UTF8.GetBytes("[CQ]\r\n"));
                Send(byteArrayList.ToArray());
            }
            catch (Exception ex)
            {
                _logger.Error("Error on clear Qr3", ex);
            }
        }

        public void Off()
        {
            try
            {
                List<byte> byteArrayList = new List<byte>();
                byteArrayList.AddRange(Encoding.UTF8.GetBytes("[OFF]\r\n"));
                Send(byteArrayList.ToArray());
            }
            catch (Exception ex)
            {
                _logger.Error("Error on Qr3 off", ex);
            }
        }
    }
}
