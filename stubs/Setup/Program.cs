// Stand-in for the real Dragon Smooth installer that a release build embeds as setup.bin: it
// prints its working folder and each argument it received, one per line, and exits with N when
// one argument is /exitcode=N, else 0.
using System;

internal static class Program
{
    private static int Main(string[] args)
    {
        Console.WriteLine(Environment.CurrentDirectory);
        int code = 0;
        foreach (string a in args)
        {
            Console.WriteLine(a);
            if (a.StartsWith("/exitcode=")) { code = int.Parse(a.Substring(10)); }
        }
        return code;
    }
}
