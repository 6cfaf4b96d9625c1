/*
 * Runs a bundled, read-only PowerShell checking script and passes options through to it. Main
 * parses the arguments, keeps the pause and help flags for itself and forwards everything else to
 * Run. Run checks the embedded script against a recorded SHA-256 and writes it to a fresh
 * temporary folder. It hashes that copy again while holding it open, then starts Windows
 * PowerShell on it in this console and waits for it to finish. The PowerShell exit code becomes
 * this program's exit code, and exceptions are reported as code 1.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;

internal static class BuildInfo
{
    public const string Version = "1.1.3";
    /// <summary>
    /// Lowercase hex digest; Run lowercases it and compares it with Hex output, so the embedded
    /// bytes and the temporary copy must both hash to exactly this value.
    /// </summary>
    public const string ScriptSha256 = "6f2135fb45f4b390acba093b7baecf3ea638c3dd01176805d89694ab7c6288b0";
    public const string ScriptCommit = "9237485";
}

/// <summary>
/// Launcher: starts the bundled Windows PowerShell checker and stays open
/// until Enter is pressed.
/// </summary>
static class Program
{
    /// <summary>
    /// Used both as the manifest resource name to read and as the file name of the temporary copy.
    /// </summary>
    const string ResourceName = "nemesiis-check.ps1";
    /// <summary>
    /// Set only in Run, to the started PowerShell process.
    /// </summary>
    static Process child;

    static int Main(string[] argv)
    {
        try { Console.Title = "welnorix NemesIIS self-check " + BuildInfo.Version + "  -  welnorix.com"; } catch { }

        bool pause = true;
        bool help = false;
        bool userReport = false;
        var forward = new List<string>();
        for (int i = 0; i < argv.Length; i++)
        {
            string a = argv[i];
            // Options are matched case-insensitively, and both '-' and '/' prefixes are accepted
            // for the pause and help switches.
            string lower = a.ToLowerInvariant();
            if (lower == "-nopause" || lower == "/nopause") { pause = false; continue; }
            if (lower == "-?" || lower == "/?" || lower == "-h" || lower == "-help" || lower == "--help" || lower == "/help") { help = true; continue; }
            if ((lower == "-report" || lower == "-export") && i + 1 < argv.Length)
            {
                forward.Add(a);
                string val = argv[++i];
                // Turns a relative path into a full path against the current directory, so the
                // later File.Exists check in Run looks at the same path; if resolution fails, the
                // raw value is kept.
                if (val.Length > 0) { try { val = Path.GetFullPath(val); } catch { } }
                forward.Add(val);
                // Only -Report suppresses the default report path; -Export does not.
                if (lower == "-report") userReport = true;
                continue;
            }
            forward.Add(a);
        }

        // Double-clicking never leaves a window that just closes, but a redirected
        // console must not hang waiting on stdin.
        if (Console.IsInputRedirected) pause = false;

        // Starts as 1, so any exception from Run ends the process with exit code 1.
        int code = 1;
        try
        {
            code = Run(forward, userReport, help);
        }
        catch (Exception ex)
        {
            Console.WriteLine();
            Console.WriteLine("The check could not run: " + ex.Message);
            code = 1;
        }

        if (pause)
        {
            Console.WriteLine();
            Console.Write("Press Enter to close this window.");
            try { Console.ReadLine(); } catch { }
        }
        return code;
    }

    static void Banner()
    {
        Console.WriteLine("welnorix NemesIIS (CVE-2026-142748) self-check, version "
                          + BuildInfo.Version + "  -  https://welnorix.com");
        Console.WriteLine("Read-only: it changes, stops and deletes nothing, and sends nothing anywhere. Free to use and share.");
        Console.WriteLine();
    }

    static void Usage()
    {
        Console.WriteLine("Run it on the Windows server that runs the websites (IIS):"
                          + " right-click it and choose \"Run as administrator\".");
        Console.WriteLine();
        Console.WriteLine("Options (from an administrator command prompt, after the file name):");
        Console.WriteLine("  -Days 60                          look back 60 days (default 30)");
        Console.WriteLine("  -Report C:\\Temp\\report.txt        save the report there (default: next to this file, or Public Documents)");
        Console.WriteLine("  -Export C:\\Temp\\nemesiis-full.txt also save EVERYTHING found in full, with the timeline. It contains the");
        Console.WriteLine("                                    attacker's code as text: keep it as a record, never run any of it.");
        Console.WriteLine("  -MaxShow 50                       lines shown per section (default 25)");
        Console.WriteLine("  -NoPause                          don't wait for Enter at the end");
        Console.WriteLine("  Checking files copied off a server: -LogDir, -AspNetTempDir, -SiteDir, -WindowsTempDir, -EventLogDir,");
        Console.WriteLine("  -DefenderHistoryDir (folders).");
        Console.WriteLine();
        Console.WriteLine("Script SHA-256: " + BuildInfo.ScriptSha256);
    }

    static bool IsAdmin()
    {
        try
        {
            var id = WindowsIdentity.GetCurrent();
            return new WindowsPrincipal(id).IsInRole(WindowsBuiltInRole.Administrator);
        }
        catch { return false; }
    }

    /// <summary>
    /// Returns the 64-bit Windows PowerShell path even from a 32-bit process on a 64-bit OS:
    /// Sysnative avoids WOW64 redirection of System32 to the 32-bit copy.
    /// </summary>
    static string PowerShellPath()
    {
        string root = Environment.GetEnvironmentVariable("SystemRoot");
        if (string.IsNullOrEmpty(root)) root = @"C:\Windows";
        string sub = (Environment.Is64BitOperatingSystem && !Environment.Is64BitProcess)
            ? "Sysnative" : "System32";
        return Path.Combine(root, sub + @"\WindowsPowerShell\v1.0\powershell.exe");
    }

    /// <summary>
    /// Tries the program's own folder, then Public\Documents, then the user's Documents. It returns
    /// the first path where a new file can be created, or "" if none works.
    /// </summary>
    static string DefaultReportPath()
    {
        // The name is the machine name plus a local timestamp in yyyyMMdd-HHmmss form, so runs in
        // different seconds get different names.
        string name = "nemesiis-report-" + Environment.MachineName + "-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".txt";
        var candidates = new List<string>();
        try { candidates.Add(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location)); } catch { }
        try
        {
            string pub = Environment.GetEnvironmentVariable("PUBLIC");
            if (!string.IsNullOrEmpty(pub)) candidates.Add(Path.Combine(pub, "Documents"));
        }
        catch { }
        try { candidates.Add(Environment.GetFolderPath(Environment.SpecialFolder.Personal)); } catch { }
        foreach (string dir in candidates)
        {
            if (string.IsNullOrEmpty(dir)) continue;
            string p = Path.Combine(dir, name);
            try
            {
                // CreateNew fails if the file already exists or the folder is not writable, and
                // either case moves on to the next candidate; the probe file is deleted so the
                // script can create it itself.
                using (File.Open(p, FileMode.CreateNew, FileAccess.Write)) { }
                File.Delete(p);
                return p;
            }
            catch { /* try the next place */ }
        }
        return "";
    }

    /// <summary>
    /// Two lowercase hex digits per byte, so byte 10 becomes "0a" and a 32-byte hash gives 64
    /// characters.
    /// </summary>
    static string Hex(byte[] b)
    {
        var sb = new StringBuilder(b.Length * 2);
        foreach (byte x in b) sb.Append(x.ToString("x2"));
        return sb.ToString();
    }

    /// <summary>Quotes one argument for a command line exactly as .NET reads it back,
    /// so whatever is passed through is not misread by the shell or by PowerShell.</summary>
    static string Quote(string a)
    {
        // A non-empty argument without spaces, tabs or quotes is passed unchanged; an empty string
        // still gets quoted, as "".
        if (a.Length > 0 && a.IndexOfAny(new char[] { ' ', '\t', '"' }) < 0) return a;
        var sb = new StringBuilder("\"");
        int backslashes = 0;
        foreach (char ch in a)
        {
            if (ch == '\\') { backslashes++; continue; }
            // Backslashes before a quote are doubled and one more escapes the quote: say "hi"
            // becomes "say \"hi\"".
            if (ch == '"') { sb.Append('\\', backslashes * 2 + 1); sb.Append('"'); backslashes = 0; continue; }
            sb.Append('\\', backslashes); backslashes = 0; sb.Append(ch);
        }
        // Trailing backslashes are doubled so they do not escape the closing quote: C:\a b\
        // becomes "C:\a b\\".
        sb.Append('\\', backslashes * 2);
        sb.Append('"');
        return sb.ToString();
    }

    static int Run(List<string> args, bool userReport, bool help)
    {
        Banner();
        // Help returns 0 before the admin check and before the script is read or run.
        if (help) { Usage(); return 0; }
        // Missing administrator rights only produce a warning; the check still runs.
        if (!IsAdmin())
        {
            Console.WriteLine("*** NOT RUNNING AS ADMINISTRATOR ***");
            Console.WriteLine("Microsoft Defender's records, the Security log and some folders need administrator rights, so this");
            Console.WriteLine("check will be INCOMPLETE. For a full check: close this window, right-click the file and choose");
            Console.WriteLine("\"Run as administrator\".");
            Console.WriteLine();
        }

        byte[] script;
        using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream(ResourceName))
        {
            // Exceptions thrown here and below reach Main, which prints the message and returns 1.
            if (s == null) throw new Exception("the embedded script is missing.");
            using (var ms = new MemoryStream()) { s.CopyTo(ms); script = ms.ToArray(); }
        }

        string expected = BuildInfo.ScriptSha256.ToLowerInvariant();
        using (SHA256 sha = SHA256.Create())
        {
            if (Hex(sha.ComputeHash(script)) != expected)
                throw new Exception("the embedded script does not match its recorded SHA-256.");
        }

        string reportPath = "";
        // If the user gave no -Report, a default path is appended to the forwarded arguments;
        // otherwise the last -Report value is kept, so the result can be reported afterwards.
        if (!userReport)
        {
            reportPath = DefaultReportPath();
            if (reportPath.Length > 0) { args.Add("-Report"); args.Add(reportPath); }
            else Console.WriteLine("Could not find a folder to save the report in; it is shown on screen only.");
        }
        else
        {
            for (int i = 0; i + 1 < args.Count; i++)
                if (args[i].ToLowerInvariant() == "-report") reportPath = args[i + 1];
        }

        // Unique random folder, so a pre-planted or shared %TEMP% folder cannot be
        // written into or picked up in its place.
        string dir = Path.Combine(Path.GetTempPath(), "welnorix-nemesiis-" + Guid.NewGuid().ToString("N"));
        string scriptCopy = Path.Combine(dir, ResourceName);
        Directory.CreateDirectory(dir);
        int code;
        try
        {
            File.WriteAllBytes(scriptCopy, script);
            // Read the copy that will actually run and hash exactly that, keeping the
            // file open so it cannot be swapped between the check and the run.
            using (FileStream fs = new FileStream(scriptCopy, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                using (SHA256 sha = SHA256.Create())
                {
                    if (Hex(sha.ComputeHash(fs)) != expected)
                        throw new Exception("the temporary copy of the script does not match its SHA-256.");
                }
                // Arguments after -File go to the script itself; Bypass applies only to this
                // PowerShell process.
                var sb = new StringBuilder("-NoProfile -ExecutionPolicy Bypass -File ");
                sb.Append(Quote(scriptCopy));
                foreach (string a in args) { sb.Append(' '); sb.Append(Quote(a)); }

                var psi = new ProcessStartInfo(PowerShellPath(), sb.ToString());
                // Without shell execute, PowerShell shares this console, so its output appears in
                // this window.
                psi.UseShellExecute = false;
                psi.WorkingDirectory = Environment.CurrentDirectory;
                if (!File.Exists(psi.FileName)) throw new Exception("Windows PowerShell was not found at " + psi.FileName + ".");

                // Ctrl+C goes to this window too. Cancelling it here keeps this window
                // open, so the Enter prompt still shows after the checker stops.
                Console.CancelKeyPress += delegate(object sender, ConsoleCancelEventArgs e) { e.Cancel = true; };

                child = Process.Start(psi);
                child.WaitForExit();
                code = child.ExitCode;
            }
        }
        finally
        {
            // The stream is already closed here, so the folder can usually be removed; if the
            // recursive delete fails, the file alone is tried.
            try { Directory.Delete(dir, true); } catch { try { File.Delete(scriptCopy); } catch { } }
        }

        Console.WriteLine();
        if (reportPath.Length > 0)
        {
            // Only the file's existence is checked, not its contents.
            if (File.Exists(reportPath)) Console.WriteLine("Report saved to: " + reportPath);
            else Console.WriteLine("The report was not saved (" + reportPath + ").");
        }
        if (code != 0) Console.WriteLine("PowerShell ended with code " + code + ".");
        Console.WriteLine("welnorix.com - free checkers: https://welnorix.com/checkers/");
        return code;
    }
}
