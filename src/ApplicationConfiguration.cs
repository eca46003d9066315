/*
 * What the WinForms SDK generates as ApplicationConfiguration on .NET 6 and later, written out for
 * net48: visual styles on and GDI+ compatible text rendering off, before the first window opens.
 */
using System.Windows.Forms;

namespace GalleRex
{
    internal static class ApplicationConfiguration
    {
        public static void Initialize()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
        }
    }
}
