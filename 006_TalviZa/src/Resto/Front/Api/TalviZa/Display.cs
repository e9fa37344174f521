using System.Threading.Tasks;

namespace Resto.Front.Api.TalviZa
{
    /// <summary>
    /// Lazy singleton for a 2400 baud text display that takes newline-terminated key=value
    /// commands.
    /// </summary>
    public class Display
    {
        private System.IO.Ports.SerialPort sp;
        private static Display _instance;

        private Display(string com)
        {
            sp = new System.IO.Ports.SerialPort(com);
            sp.BaudRate = 2400;
            sp.Open();
            Task.Run(() => {
                while (true)
                {
                    PluginContext.Log.Info("Com read: " + sp.ReadLine());
                }
            });
        }

        public static Display Instance
        {
            get
            {
                if (_instance == null)
                    _instance = new Display(Properties.Settings.Default.qr_display_com);
                return _instance;
            }
        }

        private void Send(string command)
        {
            // Waits until the background reader has drained the incoming data before writing, for
            // at most a second, so a device that keeps talking or sends a line with no end does not
            // hold the send.
            var until = System.DateTime.Now.AddSeconds(1);
            while (sp.BytesToRead > 0 && System.DateTime.Now < until)
            {
                System.Threading.Thread.Sleep(100);
            }
            PluginContext.Log.Info("Com write: " + command);
            sp.Write(command + '\n');
        }

        public void SendQr(string qr)
        {
            Send("qr=" + qr);
        }

        public void Clear()
        {
            // The command already ends in "\n" and Send appends another, so the device receives an
            // empty img value followed by a blank line.
            Send("img=\n");
        }
    }
}
