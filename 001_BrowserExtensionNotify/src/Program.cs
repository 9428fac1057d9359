/*
 * Starts the hidden notification form and a loopback TCP server that turns incoming text lines
 * into calls on that form. Main makes the form borderless, invisible and absent from the taskbar,
 * starts SimpleServer.RunServer on a separate thread, and then runs the message loop on the main
 * thread. The server handles one client at a time and forwards each line to the form, which moves
 * the work onto the UI thread.
 */
using System;
using System.Text;
using System.Windows.Forms;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.IO;

namespace BrowserExtensionNotify
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Form1 frm = new Form1();
            frm.FormBorderStyle = FormBorderStyle.None;
            frm.ShowInTaskbar = false;
            frm.Visible = false;
            frm.Opacity = 0;
            
            SimpleServer theServer = new SimpleServer(frm);
            Thread theThread = new Thread(theServer.RunServer);
            theThread.Start();

            Application.Run(frm);
        }
    }

    class SimpleServer
    {
        Form1 theForm;

        public SimpleServer(Form1 f)
        {
            theForm = f;
        }

        public void RunServer()
        {
            const int LOOPBACK_INTERFACE_PORT = 9500;

            // Bound to IPAddress.Loopback, so only processes on the same machine can connect on
            // port 9500.
            var listener = new TcpListener(IPAddress.Loopback, LOOPBACK_INTERFACE_PORT);
            listener.Start();
            while (true)
            {
                var client = listener.AcceptTcpClient();
                var sr = new StreamReader(client.GetStream(), Encoding.UTF8);
                while (client.Connected)
                {
                    try
                    {
                        string data = sr.ReadLine();
                        // Null means the client closed its end, so the loop exits and the
                        // connection is closed before the next accept.
                        if (data == null)
                            break;
                        // Lines of zero or one character are ignored. 'CmdTimerUnBreak' does not
                        // contain 'CmdTimerBreak', so the order of the checks does not matter, and
                        // any other line becomes a popup.
                        if (data.Length > 1)
                        {
                            if (data.Contains("CmdTimerBreak"))
                                theForm.BreakTimer();
                            else if (data.Contains("CmdTimerUnBreak"))
                                theForm.UnBreakTimer();
                            else
                                theForm.PopUpNotify(data);
                        }
                    }
                    catch (Exception)
                    { }

                }
                client.Close();
            }
        }
    }
}
