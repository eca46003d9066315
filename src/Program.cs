/*
 * Applies the application configuration and runs Form1 as the main window on an STA thread.
 */
using System;
using System.Windows.Forms;

namespace GalleRex
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            ApplicationConfiguration.Initialize();
            Application.Run(new Form1());
        }
    }
}
