/*
 * Talks to a QR display over a serial port at 9600 baud, using text commands in square brackets
 * that end with CR LF. Instance opens the port lazily from the configured port name. The
 * constructor also starts a background task that reads lines forever and logs each one, so device
 * replies only ever reach the log. SendQr, Version, Clear and Off each build one command, log it
 * and write it. Every failure is logged and swallowed.
 */
using System.IO.Ports;
using System;
using System.Threading.Tasks;
using System.Collections.Generic;

namespace Resto.Front.Api.SberbankQrPlugin
{
    public class Qr3
    {
        SerialPort sp;
        static Qr3 _instance;
        Qr3(string com)
        {
            sp = new SerialPort(com); //"COM12"
            sp.BaudRate = 9600;
            sp.DataBits = 8;

            sp.ReadBufferSize = 4096;
            sp.WriteBufferSize = 4096;

            sp.Open();

            // ReadTimeout keeps its infinite default, so ReadLine blocks until a line arrives. If
            // ReadLine throws, the task ends and reading stops for the life of the instance.
            Task.Run(() => { while (true) PluginContext.Log.Info("Com read: " + sp.ReadLine()); });



        }

        public static Qr3 Instance
        {
            get
            {
                if (_instance == null)
                    _instance = new Qr3(Properties.Settings.Default.qr_display_com);

                return _instance;
            }
        }

        void Send(byte[] command)
        {
            // Logging happens before the write, so a failed write still leaves the attempted
            // command in the log.
            PluginContext.Log.Info(System.Text.Encoding.UTF8.GetString(command));
            sp.Write(command, 0, command.Length);
            sp.BaseStream.Flush();
            
        }

        public void SendQr(string qr)
        {
            try
            {
                List<byte> buffer = new List<byte>();
                // For qr "abc" the bytes sent are "[QR]abc\r\n", and the CR LF ends the command.
                buffer.AddRange(System.Text.Encoding.UTF8.GetBytes("[QR]" + qr + "\r\n"));
                Send(buffer.ToArray());
            }
            catch (Exception e)
            {
                PluginContext.Log.Error(e.ToString());
            }
        }
        public void Version()
        {
            try
            {
                List<byte> buffer = new List<byte>();
                buffer.AddRange(System.Text.Encoding.UTF8.GetBytes("[V]\r\n"));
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
                List<byte> buffer = new List<byte>();
                buffer.AddRange(System.Text.Encoding.UTF8.GetBytes("[CQ]\r\n"));
                Send(buffer.ToArray());
            }
            catch (Exception e)
            {
                PluginContext.Log.Error(e.ToString());
            }
        }
        public void Off()
        {
            try
            {
                List<byte> buffer = new List<byte>();
                buffer.AddRange(System.Text.Encoding.UTF8.GetBytes("[OFF]\r\n"));
                Send(buffer.ToArray());
            }
            catch (Exception e)
            {
                PluginContext.Log.Error(e.ToString());
            }
            
        }
    }
}
