using System.IO.Ports;
using System.Threading.Tasks;
namespace Resto.Front.Api.SberbankQrPlugin
{
    /// <summary>
    /// Serial customer display driven by newline-terminated text commands at 2400 baud.
    /// </summary>
    public class Display
    {
        SerialPort sp;
        static Display _instance;
        Display(string com)
        {
            sp = new SerialPort(com); //"COM12"
            sp.BaudRate = 2400;
            sp.Open();

            // Background reader logs every line the device sends for the life of the process.
            Task.Run(() => { while (true) PluginContext.Log.Info("Com read: " + sp.ReadLine()); });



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

        void Send(string command)
        {
            // Waits until pending input is drained before writing, so a command is not sent while
            // the device is still replying.
            while (sp.BytesToRead > 0)
                System.Threading.Thread.Sleep(100);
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
