// Stand-in for the three downloaded prerequisite installers (vc_redist.x64.exe, vc_redist.x86.exe
// and PawnIO_setup.exe). It picks by its own file name, leaves what the wrapper's presence check
// reads, prints what it did and exits 0.
using System;
using System.IO;
using System.Reflection;
using Microsoft.Win32;

internal static class Program
{
    private static int Main(string[] args)
    {
        string name = Path.GetFileName(Assembly.GetEntryAssembly().Location);
        if (name.StartsWith("PawnIO", StringComparison.OrdinalIgnoreCase))
        {
            Registry.LocalMachine.CreateSubKey(@"SYSTEM\CurrentControlSet\Services\PawnIO").Dispose();
            Console.WriteLine(name + ": created the PawnIO service key");
            return 0;
        }
        bool x64 = name.IndexOf("x64", StringComparison.OrdinalIgnoreCase) >= 0;
        string runtimes = @"SOFTWARE\Microsoft\VisualStudio\14.0\VC\Runtimes\" + (x64 ? "x64" : "x86");
        using (RegistryKey hk = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, x64 ? RegistryView.Registry64 : RegistryView.Registry32))
        using (RegistryKey k = hk.CreateSubKey(runtimes))
        {
            k.SetValue("Installed", 1, RegistryValueKind.DWord);
        }
        string dll = Path.Combine(Environment.GetFolderPath(x64 ? Environment.SpecialFolder.System : Environment.SpecialFolder.SystemX86), "vcruntime140.dll");
        File.WriteAllBytes(dll, new byte[0]);
        Console.WriteLine(name + ": set Installed=1 under " + runtimes + " and wrote " + Path.GetFullPath(dll));
        return 0;
    }
}
