/*
 * Shows and clears the payment QR on the customer-facing display chosen by qr_display_type. Type 1
 * is a text-command serial device (Display), 2 an on-screen CustomerQr window fed a GIF image, 3 a
 * framed binary serial device (Mertech), and 4 Qr3. Display and Mertech are lazily created
 * singletons that open the port named in qr_display_com on first use and keep it open. Hide turns
 * connection failures into a cashier warning, while Show only logs errors, so a display fault
 * during Show never interrupts the payment code calling it.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using QRCoder;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.WebMoneyPlugin.Helpers;
using Resto.Front.Api.PyrusTaskServiceWindowPlugin.Logger;
using Settings = Resto.Front.Api.WebMoneyPlugin.Properties.Settings;


namespace Resto.Front.Api.WebMoneyPlugin
{
    public static class Helper
        {
            private static readonly PluginLogger _logger = new PluginLogger("Helper");

            public static void Hide()
            {
                // Each type is tested separately, and values outside 1 to 4 make Hide do nothing.
                if (Settings.Default.qr_display_type == 1)
                {
                    try
                    {
                        Display.Instance.Clear();
                    }
                    catch (Exception e)
                    {
                        _logger.Error("Error on hide Telemetron display", e, "Hide");
                        PluginContext.Operations.AddWarningMessage("Telemetron: невозможно подключиться к дисплею", "Tinkoff");
                    }
                }

                // The window display is hidden without a guard, so an exception from
                // CustomerQr.Hide reaches the caller.
                if (Settings.Default.qr_display_type == 2)
                    CustomerQr.Hide();
                
                if (Settings.Default.qr_display_type == 3)
                {
                    try
                    {
                        // Mertech.Clear logs and swallows its own write errors, so this catch
                        // mainly sees failures from creating the instance, such as the port not
                        // opening.
                        Mertech.Instance.Clear();
                    }
                    catch (Exception e)
                    {
                        _logger.Error("Error on clear Mertech display", e, "Hide");
                        PluginContext.Operations.AddWarningMessage("Mertech: невозможно подключиться к дисплею", "Tinkoff");
                    }
                }
                if (Settings.Default.qr_display_type == 4)
                {
                    try
                    {
                        Qr3.Instance.Clear();
                        Qr3.Instance.Off();
                    }
                    catch (Exception e)
                    {
                        _logger.Error("Error on clear Qr3 display", e, "Hide");
                        PluginContext.Operations.AddWarningMessage("Mertech: невозможно подключиться к дисплею", "Tinkoff");
                    }
                }
                
            }

            /// <summary>
            /// Serial devices receive the raw QR text, and only type 2 renders an image here.
            /// </summary>
            public static void Show(string qr, decimal sum)
            {
                 try
                {
                    if (Settings.Default.qr_display_type == 1)
                        Display.Instance.SendQr(qr);
                    
                    if (Settings.Default.qr_display_type == 2)
                    {
                        // Renders the payload with QRCoder at error-correction level Q and 20
                        // pixels per module, then passes the GIF bytes, the sum and PrechequeText
                        // to the window.
                        var data = new QRCodeGenerator().CreateQrCode(qr, QRCodeGenerator.ECCLevel.Q);
                        using (var bitmap = new QRCode(data).GetGraphic(20))
                        using (var ms = new MemoryStream())
                        {
                            bitmap.Save(ms, ImageFormat.Gif);
                            var gif = ms.ToArray();
                            CustomerQr.Show(Settings.Default.PrechequeText, sum, gif);
                        }
                    }
                    if (Settings.Default.qr_display_type == 3)
                        Mertech.Instance.SendQr(qr);
                    if (Settings.Default.qr_display_type == 4)
                        Qr3.Instance.SendQr(qr);
                }
                catch (Exception e)
                {
                    _logger.Error("Error on show QR", e, "Show");
                }
            }
        }

    /// <summary>
    /// Line-based text protocol at 2400 baud, where each command is written as text ending in a
    /// newline.
    /// </summary>
    public class Display
    {
        private System.IO.Ports.SerialPort sp;

        private static Display _instance;

        private static readonly PluginLogger _logger = new PluginLogger("Display");

        /// <summary>
        /// Opening can throw when the port is missing or busy, and _instance then stays null, so
        /// the next Instance access tries again. A background task logs every line the device sends
        /// back.
        /// </summary>
        private Display(string com)
        {
            sp = new System.IO.Ports.SerialPort(com);
            sp.BaudRate = 2400;
            sp.Open();
            Task.Run(async () =>
            {
                while (true)
                    _logger.Info($"Com read: {sp.ReadLine()}", ".ctor");
            });
        }

        public static Display Instance
        {
            get
            {
                if (_instance == null)
                {
                    // The port name is read once, so changing qr_display_com later does not affect
                    // an existing instance.
                    _instance = new Display(Settings.Default.qr_display_com);
                }
                return _instance;
            }
        }

        private void Send(string command)
        {
            // Each command waits in 100 ms steps until no unread input remains, which the
            // background reader drains, for at most a second, so a device that keeps talking does
            // not hold the send.
            var until = DateTime.Now.AddSeconds(1);
            while (sp.BytesToRead > 0 && DateTime.Now < until)
                Thread.Sleep(100);
            _logger.Info($"Com write: {command}", "Send");
            sp.Write(command + "\n");
        }

        public void SendQr(string qr)
        {
            Send("qr=" + qr);
        }
        
        public void Clear()
        {
            // The value already ends in a newline and Send adds another, so the device receives
            // img= followed by two newlines.
            Send("img=\n");
        }
    }

    /// <summary>
    /// Binary framed protocol at 115200 baud with 8 data bits, where every frame starts with STX
    /// and ends with ETX.
    /// </summary>
    public class Mertech
    {
        private const byte STX = 0x02;
        private const byte ETX = 0x03;

        private System.IO.Ports.SerialPort sp;

        private static Mertech _instance;

        private static readonly PluginLogger _logger = new PluginLogger("Mertech");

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

        public static Mertech Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new Mertech(Settings.Default.qr_display_com);
                }
                return _instance;
            }
        }

        private void Send(byte[] command)
        {
            sp.Write(command, 0, command.Length);
            sp.BaseStream.Flush();
        }

        /// <summary>
        /// The frame is STX, two command bytes, the payload length as two big-endian bytes, the
        /// UTF-8 payload, then STX, one byte and ETX. The length counts bytes, not characters: 10
        /// Cyrillic characters are 20 bytes, sent as 0x00 0x14, and a 300-byte payload gives 0x01
        /// 0x2C. Lengths above 65535 keep only their low 16 bits.
        /// </summary>
        public void SendQr(string qr)
        {
            try
            {
                byte[] bytes = System.Text.Encoding.UTF8.GetBytes(qr);
                List<byte> command = new List<byte>();
                command.Add(STX);
                command.Add(0xF2);
                command.Add(0x02);
                command.Add((byte) ((bytes.Length >> 8) & 0xFF));
                command.Add((byte) (bytes.Length & 0xFF));
                command.AddRange(bytes);
                command.Add(STX);
                command.Add(0xF2);
                command.Add(ETX);
                Send(command.ToArray());
            }
            catch (Exception e)
            {
                _logger.Error("Error on send Mertech QR", e, "SendQr");
            }
        }

        public void Clear()
        {
            try
            {
                // Sends a fixed frame, and as in SendQr any error is logged and not rethrown.
                Send(new[] {STX, (byte) 0xF0, ETX, (byte) 0x43, (byte) 0x4C, (byte) 0x53, ETX});
            }
            catch (Exception e)
            {
                _logger.Error("Error on clear Mertech", e, "Clear");
            }
        }
    }
}
