/*
 * Starts the launcher by having a new Updater run its update step, and does nothing else.
 */
using System;

namespace SAMPLauncher
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            new Updater().UpdateApp();
        }
    }
}
