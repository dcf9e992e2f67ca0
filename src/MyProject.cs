/*
 * Entry point that runs the license wizard form on an STA thread, and holds one shared Computer
 * instance for the whole program.
 */
using System;
using System.Windows.Forms;
using Microsoft.VisualBasic.Devices;

namespace TeldeDex.My
{
    internal static class MyProject
    {
        private static readonly Computer computer = new Computer();

        internal static Computer Computer
        {
            get { return computer; }
        }

        [STAThread]
        internal static void Main()
        {
            Application.Run(new DORLETOR_LicenseWizard());
        }
    }
}
