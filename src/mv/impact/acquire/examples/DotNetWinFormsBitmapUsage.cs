/*
 * Entry point of a Windows Forms sample that shows camera images as bitmaps: it initialises the
 * library path, then runs MainForm on a single-threaded apartment UI thread.
 */
using System;
using System.Windows.Forms;

//-----------------------------------------------------------------------------
namespace mv.impact.acquire.examples
//-----------------------------------------------------------------------------
{
    static class DotNetWinFormsBitmapUsage
    {
        //-----------------------------------------------------------------------------
        [STAThread]
        static void Main()
        //-----------------------------------------------------------------------------
        {
            // Runs before the form is created, so it comes before any DeviceManager call made in
            // MainForm_Load.
            LibraryPath.init();
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm());
        }
    }
}
