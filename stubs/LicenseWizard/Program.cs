// Stand-in for the license wizard program, which cannot be had here: it prints the arguments it was
// given (the license settings file) and exits, since no license server can be reached to activate a license.
using System;

namespace LicenseWizard
{
    internal static class Program
    {
        private static void Main(string[] args)
        {
            Console.WriteLine("License wizard: " + string.Join(" ", args));
            Console.WriteLine("No license server can be reached: nothing was activated.");
        }
    }
}
