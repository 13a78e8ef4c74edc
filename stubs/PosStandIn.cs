// Stand-in for the point-of-sale programs that PosUpdater starts (POS.exe, VELLENO POS.exe,
// VELLENO - RMS.exe), which are other programs: copied under their names, it says which one it was started as.
using System;
using System.IO;
using System.Reflection;

namespace PosStandIn
{
    internal class Program
    {
        private static void Main()
        {
            Console.WriteLine(Path.GetFileName(Assembly.GetEntryAssembly().Location) + " started");
        }
    }
}
