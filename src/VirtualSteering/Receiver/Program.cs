/*
 * Starts the receiver's Windows Forms interface: it turns on visual styles and the default text
 * rendering, then runs MainForm's message loop on an STA thread until that form closes.
 */
using System;
using System.Net.Sockets;
using System.Windows.Forms;
using vJoyInterfaceWrap;

namespace VirtualSteering.Receiver
{
    internal static class Program
    {
        [STAThread]
        static void Main()
        {
            ApplicationConfiguration.Initialize();
            Application.Run(new MainForm());
        }
    }

    static class ApplicationConfiguration
    {
        public static void Initialize()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
        }
    }
}
