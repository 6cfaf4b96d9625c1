/*
 * Runs the checker end to end as a user would and checks its exit code, its combined console
 * output and the report and export files it writes. Each test builds the six option folders empty
 * inside its own temporary directory and writes fixture files into them with chosen modification
 * times. `Run` launches a process with input closed and collects both output streams, and `Start`
 * points it at `stubs/start` under a root found by walking up from the test output folder. xUnit
 * creates a new instance for each test, so every test gets a fresh directory, which `Dispose` then
 * deletes.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

// Starts the program as a user does, through stubs/start, with input redirected so nothing waits.
public class ProgramTests : IDisposable
{
    /// <summary>
    /// Recurses through parent directories until one holds stubs/start; if none does, the directory
    /// name becomes null at the drive root and Path.Combine throws.
    /// </summary>
    static readonly string Root = FindRoot(AppContext.BaseDirectory);
    /// <summary>
    /// Built per instance, so no two tests share fixture files or report names.
    /// </summary>
    readonly string dir = Directory.CreateTempSubdirectory("nemesiis-test-").FullName;

    /// <summary>
    /// Recursive delete also removes reports and exports written into the working directory.
    /// </summary>
    public void Dispose() => Directory.Delete(dir, true);

    static string FindRoot(string d) => File.Exists(Path.Combine(d, "stubs", "start")) ? d : FindRoot(Path.GetDirectoryName(d));

    (int Code, string Output) Run(string file, string systemRoot, params string[] args)
    {
        // Standard input is redirected only so it can be closed at once, giving any prompt
        // end-of-input instead of a wait.
        var psi = new ProcessStartInfo(file) { WorkingDirectory = dir, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (string a in args) psi.ArgumentList.Add(a);
        // Null keeps the inherited environment; only the missing-PowerShell case overrides
        // SystemRoot.
        if (systemRoot != null) psi.Environment["SystemRoot"] = systemRoot;
        using var p = Process.Start(psi);
        p.StandardInput.Close();
        // Reading stderr asynchronously while stdout is read synchronously keeps either pipe from
        // filling and stalling the child; the result puts all stdout before all stderr, not
        // interleaved.
        var error = p.StandardError.ReadToEndAsync();
        string output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return (p.ExitCode, output + error.Result);
    }

    (int Code, string Output) Start(params string[] args) => Run(Path.Combine(Root, "stubs", "start"), null, args);

    // The six folder options, each at an empty folder of its own named after it.
    string[] Folders(params string[] more) => new[] { "LogDir", "AspNetTempDir", "SiteDir", "WindowsTempDir", "EventLogDir", "DefenderHistoryDir" }
        .SelectMany(o => new[] { "-" + o, Directory.CreateDirectory(Path.Combine(dir, o)).FullName }).Concat(more).ToArray();

    /// <summary>
    /// The age in days sets the file's last write time, which is what the -Days window is tested
    /// against.
    /// </summary>
    string Write(string folder, string name, byte[] bytes, int daysAgo)
    {
        string path = Path.Combine(dir, folder, name);
        File.WriteAllBytes(path, bytes);
        File.SetLastWriteTime(path, DateTime.Now.AddDays(-daysAgo));
        return path;
    }

    static byte[] Text(string s) => Encoding.UTF8.GetBytes(s);

    /// <summary>
    /// Uses UTC date and time, then method and URI, matching the #Fields header used in the log
    /// fixture.
    /// </summary>
    static string W3c(int daysAgo, string request) => DateTime.UtcNow.AddDays(-daysAgo).ToString("yyyy-MM-dd HH:mm:ss") + " GET " + request + "\r\n";

    [Fact]
    public void HelpPrintsOptionsAndScriptHashWithoutRunningTheScript()
    {
        // Hashing the script file on disk means help must report the hash of exactly that file.
        string sha = Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(Path.Combine(Root, "src", "nemesiis-check.ps1"))));
        foreach (string option in new[] { "-?", "/HELP" })
        {
            var (code, output) = Start(option);
            Assert.Equal(0, code);
            Assert.Contains("self-check, version", output);
            Assert.Contains("-MaxShow 50", output);
            Assert.Contains("Script SHA-256: " + sha, output);
            // Neither marker may appear, showing the check itself did not run.
            Assert.DoesNotContain("ADMINISTRATOR ***", output);
            Assert.DoesNotContain("Computer:", output);
        }
    }

    [Fact]
    public void CheckReportsFindingsWithinTheWindowOnly()
    {
        string[] folders = Folders("-Days", "30", "-Report", "report.txt");
        // Of three requests, only the one-day-old command line is a finding: the 40-day-old one
        // falls outside -Days 30 and the third has no sign.
        Write("LogDir", "u_ex.log", Text("#Fields: date time cs-method cs-uri-stem\r\n" + W3c(1, "/new.aspx?c=cmd.exe+/c+whoami")
            + W3c(40, "/old.aspx?c=whoami") + W3c(1, "/clean.aspx")), 0);
        Write("SiteDir", "shell.aspx", Text("<% Process.Start(\"cmd.exe\", \"/c \" + Request[\"c\"]); %>"), 0);
        // Has a sign but is 40 days old, so the window must drop it.
        Write("SiteDir", "stale.aspx", Text("WebShell"), 40);
        // UTF-16LE text at an even and at an odd offset between binary data.
        Write("EventLogDir", "Application.evtx", new byte[] { 0, 1 }.Concat(Encoding.Unicode.GetBytes("Backdoor:ASP/Even"))
            .Concat(new byte[] { 0, 0, 3 }).Concat(Encoding.Unicode.GetBytes("powershell -enc Odd")).ToArray(), 0);

        var (code, output) = Start(folders);

        Assert.Equal(0, code);
        string report = Path.Combine(dir, "report.txt");
        Assert.Contains("Report saved to: " + report, output);
        string text = File.ReadAllText(report);
        foreach (string found in new[] { "/new.aspx?c=cmd.exe", "shell.aspx:1", "Backdoor:ASP/Even", "powershell -enc Odd", "RESULT: 4 signs" })
            Assert.Contains(found, text);
        foreach (string left in new[] { "old.aspx", "clean.aspx", "stale.aspx" })
            Assert.DoesNotContain(left, text);
        // The whole report must also have been printed to the console.
        Assert.Contains(text.Trim(), output);
    }

    [Fact]
    public void MaxShowCutsTheListAndExportHoldsEverythingWithTheTimeline()
    {
        string[] folders = Folders("-MaxShow", "1", "-Export", "all.txt", "-Report", "report.txt");
        // A 300-character line checks that the export keeps long lines whole.
        string longLine = "FromBase64String(" + new string('A', 300) + ")";
        string older = Write("SiteDir", "older.aspx", Text(longLine), 2);
        string newer = Write("SiteDir", "newer.aspx", Text("whoami"), 1);

        var (code, output) = Start(folders);

        Assert.Equal(0, code);
        Assert.Contains("2 found", output);
        Assert.Contains("... and 1 more", output);
        // With -MaxShow 1 exactly one of the two hits is listed on the console; the test does not
        // fix which.
        Assert.NotEqual(output.Contains(older + ":1"), output.Contains(newer + ":1"));
        string export = File.ReadAllText(Path.Combine(dir, "all.txt"));
        Assert.Contains(longLine, export);
        Assert.Contains(newer + ":1  whoami", export);
        // If the timeline header is absent, IndexOf gives -1 and Substring throws; older (2 days)
        // must come before newer (1 day).
        string timeline = export.Substring(export.IndexOf("== Timeline, oldest first"));
        Assert.True(timeline.IndexOf(older) < timeline.IndexOf(newer));
    }

    [Fact]
    public void ReportGoesNextToTheProgramByDefault()
    {
        var (code, output) = Start(Folders());

        // Trim drops the trailing carriage return the capture may include.
        string report = Regex.Match(output, "Report saved to: (.*)").Groups[1].Value.Trim();
        Assert.True(File.Exists(report), output);
        // Deleted before the remaining asserts so a failure still leaves nothing beside the
        // program.
        File.Delete(report);
        Assert.Equal(0, code);
        Assert.Equal(Path.Combine(Root, "src", "bin", "Debug", "net10.0"), Path.GetDirectoryName(report));
        // Expects machine name, then an 8-digit date and a 6-digit time.
        Assert.Matches("^nemesiis-report-" + Regex.Escape(Environment.MachineName) + @"-\d{8}-\d{6}\.txt$", Path.GetFileName(report));
    }

    [Fact]
    public void MistakesAreReported()
    {
        string missing = Path.Combine(dir, "missing");
        // A missing folder is not fatal: exit code 0, listed as not checked.
        var (code, output) = Start("-SiteDir", missing, "-Report", "report.txt");
        Assert.Equal(0, code);
        Assert.Contains("Not checked: " + missing, output);

        (code, output) = Start("-Days", "abc", "-Report", "report.txt");
        // A non-numeric -Days must fail, and the message must repeat that same exit code.
        Assert.NotEqual(0, code);
        Assert.Contains("PowerShell ended with code " + code, output);

        (code, output) = Run("dotnet", dir, Path.Combine(AppContext.BaseDirectory, "Program.dll"));
        Assert.Equal(1, code);
        Assert.Contains("Windows PowerShell was not found at " + dir, output);
    }
}
