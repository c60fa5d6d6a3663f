/*
 * Runs the prerequisite check and install from Prereq, logging each step, then extracts the
 * embedded setup.bin resource into a fresh temp folder, runs it with the wrapper's own arguments
 * re-quoted, and returns its exit code. Prerequisite failures are only logged and never stop the
 * main setup.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;

internal static class SetupWrapper
{
    private static string LogPath
    {
        get
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Dragon Smooth", "Prereq", "setup-wrapper.log");
        }
    }

    private static void Log(string m)
    {
        // Any logging error is swallowed so it cannot break the install; each line starts with a
        // UTC round-trip timestamp.
        try { Directory.CreateDirectory(Path.GetDirectoryName(LogPath)); File.AppendAllText(LogPath, DateTime.UtcNow.ToString("o") + " " + m + Environment.NewLine); } catch { }
    }

    [STAThread]
    private static int Main(string[] args)
    {
        try
        {
            DragonSmoothMonitor.Prereq.EnsureAll(Log);
            Log("status " + DragonSmoothMonitor.Prereq.Summary);
        }
        catch (Exception prereqEx)
        {
            Log("prereq-error " + prereqEx.GetBaseException().Message);
        }

        // A random 8-hex-digit suffix keeps concurrent runs from sharing a folder.
        string dir = Path.Combine(Path.GetTempPath(), "DragonSmoothSetup-" + Guid.NewGuid().ToString("N").Substring(0, 8));
        Directory.CreateDirectory(dir);
        string sfx = Path.Combine(dir, "Dragon Smooth Setup.exe");
        try
        {
            using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("setup.bin"))
            using (var f = new FileStream(sfx, FileMode.Create, FileAccess.Write))
            {
                var buf = new byte[1024 * 1024];
                int n;
                while ((n = s.Read(buf, 0, buf.Length)) > 0) f.Write(buf, 0, n);
            }
            var psi = new ProcessStartInfo(sfx) { Arguments = JoinArgs(args), UseShellExecute = false, WorkingDirectory = dir };
            // Waits with no time limit; the setup's exit code becomes this process's exit code.
            using (Process p = Process.Start(psi)) { p.WaitForExit(); return p.ExitCode; }
        }
        catch (Exception exception)
        {
            Log("launch-error " + exception.GetBaseException().Message);
            // Any failure to extract or start the setup is logged and returns 1.
            return 1;
        }
        finally
        {
            // Removes the extracted setup and its folder after it exits; a failed delete is
            // ignored and leaves them in temp.
            try { Directory.Delete(dir, true); } catch { }
        }
    }

    /// <summary>
    /// Rebuilds one command line from the already-split arguments so the child parses back the same
    /// arguments; plain arguments pass through unchanged.
    /// </summary>
    private static string JoinArgs(string[] a)
    {
        var sb = new StringBuilder();
        foreach (string x in a)
        {
            if (sb.Length > 0) { sb.Append(' '); }
            // Arguments with a space, tab or quote are wrapped in quotes, inner quotes get a
            // backslash and backslashes before a quote or at the end are doubled, so a b"c becomes
            // "a b\"c" and a b\ becomes "a b\\".
            sb.Append(x.IndexOfAny(new char[] { ' ', '\t', '"' }) >= 0 ? "\"" + Regex.Replace(Regex.Replace(x, @"(\\*)""", "$1$1\\\""), @"(\\+)\z", "$1$1") + "\"" : x);
        }
        return sb.ToString();
    }
}
