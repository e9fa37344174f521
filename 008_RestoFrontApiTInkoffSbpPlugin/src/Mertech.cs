/*
 * Sends QR content to a serial device through one lazily created instance. On first access to
 * Instance it opens the port named by qr_display_com at 115200 baud with 8 data bits. SendQr wraps
 * the UTF-8 bytes of the text in a fixed binary frame, and Clear sends a fixed byte sequence. Both
 * go through Send, which writes and flushes and logs write errors itself.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Text;

namespace Resto.Front.Api.TinkoffSBPPlugin
{
    public class Mertech
    {
        private SerialPort sp;

        private Mertech(in string com)
        {
            sp = new SerialPort(com);
            sp.BaudRate = 115200;
            sp.DataBits = 8;
            sp.ReadBufferSize = 4096;
            sp.WriteBufferSize = 4096;
            sp.ReadTimeout = 200;
            sp.Open();
        }


        private static Mertech _instance = null;

        public static Mertech Instance
        {
            get
            {
                // If opening the port throws, the exception leaves Instance itself; _instance
                // stays null, so the next access tries to open the port again.
                if (_instance == null) _instance = new Mertech(Properties.Settings.Default.qr_display_com);
                return _instance;
            }
        }


        private void Send(byte[] command)
        {
            try
            {
                sp.Write(command, 0, command.Length);
                sp.BaseStream.Flush();
            }
            catch (Exception exception)
            {
                PluginContext.Log.Error(exception.ToString());
            }
        }

        public void SendQr(string qr)
        {
            try
            {
                // The length counts UTF-8 bytes, not characters. A 300-byte payload gives length
                // bytes 0x01 and 0x2C, and lengths above 65535 keep only their low 16 bits.
                var qrEncoded = Encoding.UTF8.GetBytes(qr);
                var command = new List<byte>();
                command.Add(0x02);
                command.Add(0xF2);
                command.Add(0x02);
                // The length goes in two bytes, high byte first.
                command.Add((byte)(qrEncoded.Length >> 8));
                command.Add((byte)(qrEncoded.Length & 0xff));
                command.AddRange(qrEncoded);
                command.Add(0x02);
                command.Add(0xF2);
                command.Add(0x03);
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
                Send(new byte[] { 0x02, 0xF0, 0x03, 0x43, 0x4C, 0x53, 0x03 });
            }
            catch (Exception exception)
            {
                PluginContext.Log.Error(exception.ToString());
            }
        }
    }
}
