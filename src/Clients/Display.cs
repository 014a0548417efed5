/*
 * Drives a serial display at 2400 baud through one instance, created on first access, on the port
 * named in settings. The constructor opens the port and starts an endless background loop that
 * logs each received line. Send waits until the incoming buffer is empty before writing a
 * newline-terminated command.
 */
using System.Net.Sockets;
using System.Threading.Tasks;
using System.IO.Ports;
using System.Threading;

namespace Brarovo.Front.Api.TallaRel.Clients
{
    public class Display
    {
        SerialPort sp;
        static Display _instance;
        private Display(string com)
        {
            sp = new SerialPort(com);
            sp.BaudRate = 2400;
            sp.Open();
            Task.Run(async () =>
            {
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
                {
                    _instance = new Display(Properties.Settings.Default.qr_display_com);
                }
                return _instance;
            }
        }
        void Send(string command)
        {
            // Polls every 100 ms, so a device that keeps sending data delays the write for as long
            // as it sends.
            while (sp.BytesToRead > 0)
            {
                Thread.Sleep(100);
            }
            PluginContext.Log.Info("Com write: " + command);
            sp.Write(command + "\n");
        }

        public void SendQr(string qr)
        {
            Send("qr=" + qr);
        }
        public void Clear()
        {
            // The command already ends in a newline and Send appends another, so the device
            // receives an empty line after it.
            Send("img=\n");
        }
    }
}
