using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

// Each test starts SetupWrapper.exe under mono through stubs/run, as the README's start command
// does, in a state folder (registry, HOME, downloads) and a TMPDIR of its own.
public class SetupWrapperTests
{
    /// <summary>
    /// Four folders up from the test binary folder, where stubs/run is looked for.
    /// </summary>
    private static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../.."));

    private sealed class Run
    {
        public int Code;
        public string[] Lines;
        public string Temp;

        // The line the installer stand-in prints first: its working folder under TMPDIR.
        public int InstallerLine
        {
            // Gives -1 when no line has the prefix, so tests assert the result is at least 0.
            get { return Array.FindIndex(Lines, l => l.StartsWith(Path.Combine(Temp, "DragonSmoothSetup-"))); }
        }

        public bool Has(string line)
        {
            // Matches on a suffix after a space, so whatever precedes the token on a line is
            // ignored.
            return Lines.Any(l => l.EndsWith(" " + line));
        }
    }

    private static Run Start(string state, string downloads, params string[] args)
    {
        var psi = new ProcessStartInfo("bash") { RedirectStandardOutput = true };
        psi.ArgumentList.Add(Path.Combine(Root, "stubs", "run"));
        foreach (string a in args) { psi.ArgumentList.Add(a); }
        string temp = Directory.CreateDirectory(Path.Combine(state, "tmp")).FullName;
        psi.Environment["STUBS_STATE"] = state;
        psi.Environment["TMPDIR"] = temp;
        if (downloads != null) { psi.Environment["STUBS_DOWNLOADS"] = downloads; }
        using (Process p = Process.Start(psi))
        {
            // Output ending in a newline leaves one empty last element.
            string[] lines = p.StandardOutput.ReadToEnd().Split('\n');
            // Output is read to the end first, so a full pipe cannot block the child before it
            // exits.
            p.WaitForExit();
            return new Run { Code = p.ExitCode, Lines = lines, Temp = temp };
        }
    }

    [Fact]
    public void ArgumentsReachTheInstallerAndItsExitCodeIsReturned()
    {
        Run run = Start(Directory.CreateTempSubdirectory().FullName, null, "/S", "a b\"c", "/exitcode=3");

        int at = run.InstallerLine;
        Assert.True(at >= 0, string.Join("\n", run.Lines));
        Assert.Equal(new[] { "/S", "a b\"c", "/exitcode=3" }, run.Lines.Skip(at + 1).Take(3));
        Assert.Equal(3, run.Code);
        // The installer's working folder must be gone after the run.
        Assert.False(Directory.Exists(run.Lines[at]));
    }

    [Fact]
    public void MissingPrerequisitesAreInstalledThenFoundPresent()
    {
        string state = Directory.CreateTempSubdirectory().FullName;
        Run first = Start(state, null, "/S");

        foreach (string id in new[] { "vcredist-x64", "vcredist-x86", "pawnio" })
        {
            Assert.True(first.Has("prereq-installed " + id), string.Join("\n", first.Lines));
        }
        Assert.True(first.Has("status vcredist-x64=ok,vcredist-x86=ok,pawnio=ok"));
        Assert.Equal("/S", first.Lines[first.InstallerLine + 1]);

        Run second = Start(state, null);
        Assert.True(second.Has("status vcredist-x64=ok,vcredist-x86=ok,pawnio=ok"));
        Assert.DoesNotContain(second.Lines, l => l.Contains("prereq-missing") || l.StartsWith("downloads: sent"));
        Assert.True(second.InstallerLine >= 0);
    }

    [Fact]
    public void WrongSignerAndMissingDownloadFailOnlyTheirComponent()
    {
        Run run = Start(Directory.CreateTempSubdirectory().FullName, "vc_redist.x64.exe=Microsoft Corporation;PawnIO_setup.exe=Microsoft Corporation");

        Assert.True(run.Has("prereq-bad-signature pawnio"), string.Join("\n", run.Lines));
        Assert.True(run.Has("prereq-failed pawnio"));
        Assert.False(File.Exists("/usr/share/Dragon Smooth/Prereq/PawnIO_setup.exe"));
        Assert.Contains(run.Lines, l => l.Contains(" prereq-error vcredist-x86: ") && l.Contains("404"));
        Assert.True(run.Has("prereq-installed vcredist-x64"));
        Assert.True(run.Has("status vcredist-x64=ok,vcredist-x86=missing,pawnio=missing"));
        Assert.True(run.InstallerLine >= 0);
    }
}
