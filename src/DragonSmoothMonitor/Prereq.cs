/*
 * Detects whether two Visual C++ runtimes and the PawnIO driver are installed, and downloads,
 * signature-checks and silently runs the installer for each one that is missing. EnsureAll walks
 * the list from Items under a lock and calls each item's Present check. It hands missing items to
 * Install, which downloads to a .part file, renames it, checks the signature and signer through
 * VerifySigned, runs it and then re-runs Present. The outcome is left in the shared static fields
 * AllOk and Summary, which are assigned only at the end of EnsureAll.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using System.Security.Cryptography.X509Certificates;

namespace DragonSmoothMonitor
{
    internal static class Prereq
    {
        /// <summary>
        /// Stays false until EnsureAll finishes a pass; it is then true only if no missing item
        /// failed or threw during its install.
        /// </summary>
        public static bool AllOk = false;

        /// <summary>
        /// Holds the Describe string from the last EnsureAll pass, or "unknown" before any pass has
        /// run.
        /// </summary>
        public static string Summary = "unknown";

        /// <summary>
        /// Serializes EnsureAll, so two concurrent calls cannot download, rename or run the same
        /// installer file at once.
        /// </summary>
        private static readonly object Gate = new object();

        /// <summary>
        /// Common application-data folder where installers are downloaded; SetupWrapper writes its
        /// log into the same folder.
        /// </summary>
        public static string Dir
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Dragon Smooth", "Prereq"); }
        }

        // ----- detekcja -----
        private static bool RegDword(RegistryView view, string key, string name)
        {
            try
            {
                // Opening the base key with an explicit view lets the caller read the 64-bit or
                // the 32-bit registry whatever the bitness of this process.
                using (RegistryKey hk = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
                using (RegistryKey k = hk.OpenSubKey(key))
                {
                    if (k == null) return false;
                    // True only when the value exists and converts to exactly 1; a missing value
                    // gives false, and a value Convert cannot turn into an int throws and is
                    // caught as false.
                    object v = k.GetValue(name); return v != null && Convert.ToInt32(v) == 1;
                }
            }
            catch { return false; }
        }

        public static bool VcX64Ok()
        {
            string sys = Environment.GetFolderPath(Environment.SpecialFolder.System);
            // The 64-bit runtime counts as present only if the registry flag is 1 and the DLL also
            // exists in the native system folder; either one alone gives false.
            bool reg = RegDword(RegistryView.Registry64, @"SOFTWARE\Microsoft\VisualStudio\14.0\VC\Runtimes\x64", "Installed");
            return reg && File.Exists(Path.Combine(sys, "vcruntime140.dll"));
        }

        public static bool VcX86Ok()
        {
            // On a 64-bit OS SystemX86 is the WOW64 folder, where the 32-bit runtime DLL is
            // placed.
            string sysWow = Environment.GetFolderPath(Environment.SpecialFolder.SystemX86);
            bool reg = RegDword(RegistryView.Registry32, @"SOFTWARE\Microsoft\VisualStudio\14.0\VC\Runtimes\x86", "Installed");
            return reg && File.Exists(Path.Combine(sysWow, "vcruntime140.dll"));
        }

        public static bool PawnIoOk()
        {
            try
            {
                // Any existing service key counts as installed, whatever its values; failing that,
                // or if reading throws, the library file under Program Files decides.
                using (RegistryKey k = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\PawnIO"))
                { if (k != null) return true; }
            }
            catch { }
            try
            {
                return File.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "PawnIO", "PawnIOLib.dll"));
            }
            catch { return false; }
        }

        /// <summary>
        /// One downloadable prerequisite: where to fetch it, the local file name, text the signing
        /// certificate's subject must contain, silent-install arguments and the check that says it
        /// is already present.
        /// </summary>
        private sealed class Item
        {
            public string Id;
            public string Url;
            public string File;
            public string Signer;      // fragment subject certyfikatu
            public string Args;
            public Func<bool> Present;
        }
        /// <summary>
        /// Built fresh on each call; list order is the order of install attempts, so both runtimes
        /// are tried before the driver.
        /// </summary>
        private static List<Item> Items()
        {
            var list = new List<Item>();
            list.Add(new Item { Id = "vcredist-x64", Url = "https://aka.ms/vs/17/release/vc_redist.x64.exe", File = "vc_redist.x64.exe", Signer = "Microsoft Corporation", Args = "/install /quiet /norestart", Present = VcX64Ok });
            list.Add(new Item { Id = "vcredist-x86", Url = "https://aka.ms/vs/17/release/vc_redist.x86.exe", File = "vc_redist.x86.exe", Signer = "Microsoft Corporation", Args = "/install /quiet /norestart", Present = VcX86Ok });
            list.Add(new Item { Id = "pawnio", Url = "https://github.com/namazso/PawnIO.Setup/releases/latest/download/PawnIO_setup.exe", File = "PawnIO_setup.exe", Signer = "namazso", Args = "-install -silent", Present = PawnIoOk });
            return list;
        }

        /// <summary>
        /// Re-runs all three checks, so the text reflects the machine at call time, e.g.
        /// "vcredist-x64=ok,vcredist-x86=missing,pawnio=ok".
        /// </summary>
        public static string Describe()
        {
            return "vcredist-x64=" + (VcX64Ok() ? "ok" : "missing")
                + ",vcredist-x86=" + (VcX86Ok() ? "ok" : "missing")
                + ",pawnio=" + (PawnIoOk() ? "ok" : "missing");
        }

        /// <summary>Sprawdza i dociaga brakujace. Zwraca true jezeli cos zainstalowano.</summary>
        public static bool EnsureAll(Action<string> log)
        {
            // did records whether anything was installed and allOk whether anything stayed
            // missing, so a pass where every item is already present returns false with AllOk
            // true.
            bool did = false;
            lock (Gate)
            {
                // Forces TLS 1.2 for the downloads; if setting it throws, the error is ignored and
                // downloads use the existing setting.
                try { ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12; } catch { }
                bool allOk = true;
                foreach (Item it in Items())
                {
                    bool present = false;
                    // A check that throws counts as not present, so the item is downloaded and
                    // installed.
                    try { present = it.Present(); } catch { }
                    if (present) { continue; }
                    log("prereq-missing " + it.Id);
                    try
                    {
                        if (Install(it, log))
                        {
                            did = true; log("prereq-installed " + it.Id);
                        }
                        else
                        {
                            allOk = false; log("prereq-failed " + it.Id);
                        }
                    }
                    catch (Exception ex)
                    {
                        // An exception from one item is logged and the loop goes on to the next
                        // item instead of aborting the pass.
                        allOk = false;
                        log("prereq-error " + it.Id + ": " + ex.GetBaseException().Message);
                    }
                }
                AllOk = allOk;
                Summary = Describe();
            }
            return did;
        }

        private static bool Install(Item it, Action<string> log)
        {
            Directory.CreateDirectory(Dir);
            string path = Path.Combine(Dir, it.File);
            // The download goes to a .part name first so an unfinished download never sits under
            // the final name; a stale .part from an earlier run is removed.
            string partial = path + ".part";
            try { if (File.Exists(partial)) { File.Delete(partial); } } catch { }

            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(it.Url);
            req.Timeout = 60000; req.ReadWriteTimeout = 60000; req.UserAgent = "DragonSmoothMonitor/3.4";
            using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
            using (Stream inS = resp.GetResponseStream())
            using (FileStream fs = new FileStream(partial, FileMode.Create, FileAccess.Write))
            {
                byte[] buf = new byte[81920]; int n; long total = 0;
                while ((n = inS.Read(buf, 0, buf.Length)) > 0)
                {
                    fs.Write(buf, 0, n); total += n;
                    // The cap is 125 MiB, 131,072,000 bytes, tested after each write, so up to one
                    // 80 KiB buffer beyond it can reach disk before the throw leaves the .part
                    // file behind.
                    if (total > 125L * 1024L * 1024L) { throw new IOException("plik za duzy"); }
                }
            }
            // Replaces an earlier copy; if that delete fails, File.Move throws because the target
            // exists, and EnsureAll logs it as an error.
            if (File.Exists(path)) { try { File.Delete(path); } catch { } }
            File.Move(partial, path);

            // The file stays open, with writes and deletes refused, from the signature check until
            // the installer has exited, so the file that is checked is the one that runs.
            FileStream held = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            if (!VerifySigned(path, it.Signer))
            {
                // The handle is closed before the delete, since the file was opened without delete
                // sharing.
                held.Dispose();
                try { File.Delete(path); } catch { }
                log("prereq-bad-signature " + it.Id);
                return false;
            }

            var psi = new ProcessStartInfo(path, it.Args)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden
            };
            using (held)
            using (Process p = Process.Start(psi))
            {
                // Waits up to 15 minutes, 900,000 ms; on timeout the installer is killed and the
                // item counts as failed.
                if (!p.WaitForExit(15 * 60 * 1000))
                {
                    try { p.Kill(); } catch { }
                    return false;
                }
                int code = p.ExitCode;
                log("prereq-exit " + it.Id + " code=" + code);
                // 3010 = sukces, zadziala po restarcie
                if (code != 0 && code != 3010 && code != 1638 && code != 1641) { return false; }
                bool nowPresent = false;
                try { nowPresent = it.Present(); } catch { }
                // An accepted exit code still counts as success only if Present now detects the
                // item.
                return nowPresent;
            }
        }

        // ----- weryfikacja Authenticode -----
        [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
        private static extern int WinVerifyTrust(IntPtr hwnd, [MarshalAs(UnmanagedType.LPStruct)] Guid action, ref WinTrustData data);

        /// <summary>
        /// Managed mirror of the native file-info struct; cbStruct must carry its marshaled size,
        /// and the path is marshaled as a Unicode string.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WinTrustFileInfo
        {
            public uint cbStruct;
            public string pcwszFilePath;
            public IntPtr hFile;
            public IntPtr pgKnownSubject;
        }

        /// <summary>
        /// Mirror of the native trust-data struct passed by reference; field order and widths must
        /// match the native layout or the call reads wrong fields.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct WinTrustData
        {
            public uint cbStruct;
            public IntPtr pPolicyCallbackData;
            public IntPtr pSIPClientData;
            public uint dwUIChoice;
            public uint fdwRevocationChecks;
            public uint dwUnionChoice;
            public IntPtr pFile;
            public uint dwStateAction;
            public IntPtr hWVTStateData;
            public IntPtr pwszURLReference;
            public uint dwProvFlags;
            public uint dwUIContext;
            public IntPtr pSignatureSettings;
        }

        /// <summary>
        /// Asks WinVerifyTrust whether the file's embedded signature is valid and trusted, then
        /// reads the signer certificate and requires its subject to contain signerContains,
        /// ignoring case. Any exception, including a file with no signature, gives false.
        /// </summary>
        public static bool VerifySigned(string file, string signerContains)
        {
            IntPtr pInfo = IntPtr.Zero;
            try
            {
                var info = new WinTrustFileInfo();
                info.cbStruct = (uint)Marshal.SizeOf(typeof(WinTrustFileInfo));
                info.pcwszFilePath = file;
                // The file-info struct goes to unmanaged memory because WinTrustData holds only a
                // pointer to it; finally frees it.
                pInfo = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WinTrustFileInfo)));
                Marshal.StructureToPtr(info, pInfo, false);

                var data = new WinTrustData();
                data.cbStruct = (uint)Marshal.SizeOf(typeof(WinTrustData));
                data.dwUIChoice = 2; // WTD_UI_NONE
                data.fdwRevocationChecks = 0; // WTD_REVOKE_NONE
                data.dwUnionChoice = 1; // WTD_CHOICE_FILE
                data.pFile = pInfo;
                data.dwStateAction = 0; // WTD_STATEACTION_IGNORE
                data.dwProvFlags = 0x00000010; // WTD_REVOCATION_CHECK_NONE

                Guid action = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");
                int hr = WinVerifyTrust(new IntPtr(-1), action, ref data);
                // Only a zero result means the signature verified; any other value rejects the
                // file before the subject is read.
                if (hr != 0) { return false; }
                var cert = new X509Certificate2(X509Certificate.CreateFromSignedFile(file));
                // A plain substring test: subject "CN=Example Ltd, O=Example Ltd" matches "example
                // ltd".
                return cert.Subject.IndexOf(signerContains, StringComparison.OrdinalIgnoreCase) >= 0;
            }
            catch { return false; }
            finally
            {
                if (pInfo != IntPtr.Zero) { Marshal.FreeHGlobal(pInfo); }
            }
        }
    }
}
