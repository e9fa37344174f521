/*
 * Drives a QR display over a serial port at 115200 baud, opened once per process with the port
 * name from settings. The lazy Instance property opens the port on first access. SendQr sends the
 * UTF-8 QR text between fixed start and end byte sequences, with a two-byte length in front of it.
 * Clear sends one fixed command. SendQr logs failures and swallows them, while Clear logs them and
 * rethrows.
 */
using System.IO.Ports;
using System;
using System.Collections.Generic;

namespace Resto.Front.Api.SberbankQrPlugin
{
    public class Mertech
    {
        SerialPort sp;
        static Mertech _instance;
        Mertech(string com)
        {
            sp = new SerialPort(com); //"COM12"
            sp.BaudRate = 115200;
            sp.DataBits = 8;

            sp.ReadBufferSize = 4096;
            sp.WriteBufferSize = 4096;
            sp.ReadTimeout = 200;

            sp.Open();



        }

        public static Mertech Instance
        {
            get
            {
                // The check is not synchronized. If opening the port throws, _instance stays null,
                // so the next access tries again.
                if (_instance == null)
                    _instance = new Mertech(Properties.Settings.Default.qr_display_com);

                return _instance;
            }
        }

        void Send(byte[] command)
        {
            sp.Write(command, 0, command.Length);
            sp.BaseStream.Flush();
        }

        public void SendQr(string qr)
        {
            try
            {
                byte[] nativeBytes = System.Text.Encoding.UTF8.GetBytes(qr);
                List<byte> buffer = new List<byte>();
                buffer.Add(0x02);
                buffer.Add(0xF2);
                buffer.Add(0x02);
                // The length goes high byte first, then low byte: 300 bytes gives 0x01, 0x2C.
                // Lengths above 65535 lose their upper bits.
                buffer.Add((byte)((nativeBytes.Length >> 8) & 0xFF));
                buffer.Add((byte)(nativeBytes.Length & 0xFF));
                buffer.AddRange(nativeBytes);
                buffer.Add(0x02);
                buffer.Add(0xF2);
                buffer.Add(0x03);
                Send(buffer.ToArray());
            }
            catch (Exception e)
            {
                PluginContext.Log.Error(e.ToString());
            }
        }
        public void Clear()
        {
            try
            {
                Send(new byte[] { 0x02, 0xF0, 0x03, 0x43, 0x4C, 0x53, 0x03 });
            }
            catch (Exception e)
            {
                PluginContext.Log.Error(e.ToString());
                // Helper.Hide warns the cashier.
                throw;
            }
        }
    }
}
