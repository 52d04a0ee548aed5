/*
 * Starts WinForms with visual styles and runs the configuration wizard as the main window.
 */
using System;
using System.Windows.Forms;

namespace EvveLor
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.Run(new WeldevoWizardConfig());
        }
    }
}
