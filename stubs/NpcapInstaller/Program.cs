// Stand-in for the Npcap installer (a Windows packet driver that cannot be had here).
// Setup and the app bundle it as npcap-installer.exe; it only prints the arguments it got,
// registers the Npcap service key that both installed-checks look for, and exits 0.
using System;
using Microsoft.Win32;

namespace NpcapInstaller
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            Console.WriteLine("npcap-installer (stand-in) args: " + string.Join(" ", args));
            using (Registry.LocalMachine.CreateSubKey(@"SYSTEM\CurrentControlSet\Services\npcap")) { }
            Console.WriteLine(@"registered HKLM\SYSTEM\CurrentControlSet\Services\npcap");
            return 0;
        }
    }
}
