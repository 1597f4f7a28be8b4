/*
 * Runs the UniPayI_V_SDKDemo window on a single-threaded apartment thread, with visual styles
 * turned on, until the window closes.
 */
using System;
using System.Windows.Forms;

namespace UniPayI_V_Demo
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new UniPayI_V_SDKDemo());
        }
    }
}
