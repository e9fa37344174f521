/*
 * Drives a serial QR display at 115200 baud through one lazily opened port. SendQr wraps the text
 * in a binary frame and Clear sends a fixed command; both log write errors rather than throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Resto.Front.Api.TalviZa
{
    public class Mertech
    {
        private System.IO.Ports.SerialPort sp;
        private static Mertech _instance;

        private Mertech(string com)
        {
            sp = new System.IO.Ports.SerialPort(com);
            sp.BaudRate = 115200;
            sp.DataBits = 8;
            sp.ReadBufferSize = 4096;
            sp.WriteBufferSize = 4096;
            sp.ReadTimeout = 200;
            sp.Open();
        }

        /// <summary>
        /// Opened with the port from qr_display_com on first access. A failed open leaves _instance
        /// null, so the next access tries again.
        /// </summary>
        public static Mertech Instance
        {
            get
            {
                if (_instance == null)
                    _instance = new Mertech(Properties.Settings.Default.qr_display_com);
                return _instance;
            }
        }

        private void Send(byte[] command)
        {
            sp.Write(command, 0, command.Length);
            sp.BaseStream.Flush();
        }

        public void SendQr(string qr)
        {
            try
            {
                // The length counts UTF-8 bytes, not characters, so non-ASCII text gives a larger
                // value.
                byte[] qr_message = System.Text.Encoding.UTF8.GetBytes(qr);
                List<byte> m = new List<byte>();
                m.Add(0x02);
                m.Add(0xF2);
                m.Add(0x02);
                // Payload length as two bytes, high byte first: a 300-byte string gives 0x01 then
                // 0x2C. Lengths above 65535 keep only their low 16 bits.
                m.Add((byte)((qr_message.Length >> 8) & 0xFF));
                m.Add((byte)(qr_message.Length & 0xFF));
                m.AddRange(qr_message);
                m.Add(0x02);
                m.Add(0xF2);
                m.Add(0x03);
                Send(m.ToArray());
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
                byte[] clear = new byte[] { 0x02, 0xF0, 0x03, 0x43, 0x4C, 0x53, 0x03 };

                Send(clear);
            }
            catch (Exception sendException)
            {
                PluginContext.Log.Error(sendException.ToString());
            }
        }
    }
}
