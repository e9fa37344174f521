using System.IO.Ports;
using System.Threading;
using System.Threading.Tasks;

namespace Resto.Front.Api.TinkoffSBPPlugin
{
    public class Display
    {
        private SerialPort sp;

        /// <summary>
        /// The port is opened at 2400 baud, and a background loop logs every line the device sends
        /// for as long as the process runs.
        /// </summary>
        private Display(in string com)
        {
            sp = new SerialPort(com);
            sp.BaudRate = 2400;
            sp.Open();
            Task.Run(() => { while (true) PluginContext.Log.Info("Com read: " + sp.ReadLine()); });
        }


        private static Display _instance = null;

        public static Display Instance
        {
            get
            {
                // Lazy creation without locking; a failed Open leaves _instance null, so the next
                // access tries again.
                if (_instance == null) _instance = new Display(Properties.Settings.Default.qr_display_com);
                return _instance;
            }
        }

        /// <summary>
        /// Waits until the device's pending output has been drained by the reader loop before
        /// writing, for at most a second, so a device that keeps talking or sends a line with no end
        /// does not hold the send.
        /// </summary>
        private void Send(in string command)
        {
            var until = System.DateTime.Now.AddSeconds(1);
            while (sp.BytesToRead > 0 && System.DateTime.Now < until) Thread.Sleep(100);
            PluginContext.Log.Info("Com write: " + command);
            sp.Write(command + "\n");
        }

        public void SendQr(string qr)
        {
            Send("qr=" + qr);
        }

        public void Clear()
        {
            Send("img=\n");
        }
    }
}
