/*
 * Drives a serial QR display through one lazily created instance on the port from settings, at
 * 115200 baud, 8 data bits and a 200 ms read timeout. SendQr wraps the UTF-8 text in a binary
 * packet: a fixed three-byte header, a two-byte big-endian length, the text, then a fixed
 * three-byte trailer. Clear writes a fixed byte command. Both catch and log write errors, so only
 * opening the port through Instance can throw to the caller.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Text;
using Resto.Front.Api.SberbankQrV3Plugin.Properties;

namespace Resto.Front.Api.SberbankQrV3Plugin
{
    public class Mertech
    {
        private readonly SerialPort sp;

        private static Mertech _instance;

        private Mertech(String com)
        {
            sp = new SerialPort(com);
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
                // If Open throws, _instance stays null and the next access tries again.
                if (_instance == null)
                {
                    _instance = new Mertech(Settings.Default.qr_display_com);
                }

                return _instance;
            }
        }

        private void Send(byte[] command)
        {
            this.sp.Write(command, 0, command.Length);
            // Flushes the underlying stream so the whole packet is pushed out before the call
            // returns.
            this.sp.BaseStream.Flush();
        }
        
        public void SendQr(string qr)
        {
            try {
                // The length field counts UTF-8 bytes, not characters, so non-ASCII text gives a
                // larger length than qr.Length.
                byte[] text = Encoding.UTF8.GetBytes(qr);
                List<byte> buffer = new List<byte>();

                buffer.Add(0x02);
                buffer.Add(0xF2);
                buffer.Add(0x02);
                // High byte first, then low byte. For example, 300 bytes gives 0x01 then 0x2C. The
                // byte casts keep only the low 8 bits of each part, so lengths above 65535 wrap.
                buffer.Add((byte)(text.Length >> 8));
                buffer.Add((byte)text.Length);
                buffer.AddRange(text);
                buffer.Add(0x02);
                buffer.Add(0xF2);
                buffer.Add(0x03);
                
                this.Send(buffer.ToArray());
            } catch (Exception ex)
            {
                PluginContext.Log.Error(ex.ToString());
            }
        }
        public void Clear()
        {
            try
            {
                this.Send(new byte[] { 0x02, 0xF0, 0x03, 0x43, 0x4C, 0x53, 0x03 });
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error(ex.ToString());
            }
        }
    }
}
