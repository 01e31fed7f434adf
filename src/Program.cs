/*
 * Entry point that runs Form1 as the main window with visual styles enabled.
 */
using System;
using System.Windows.Forms;

namespace RemoteDisplay
{
    static class Program
    {
        /// <summary>
        /// Point d'entrée principal de l'application.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            // Must run before the first form is created.
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new Form1());
        }
    }
}
