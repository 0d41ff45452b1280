using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

// Runs the built SkillFinder.exe under mono as a user does, each run in its own
// temp folder with its own install home and HOME.
sealed class Launcher : IDisposable
{
    public static readonly string Repo = FindRepo();
    public static readonly string Exe = Path.Combine(Repo, "src", "tools", "launcher", "bin", "Release", "net48", "SkillFinder.exe");

    public readonly string Dir = Path.Combine(Path.GetTempPath(), "sf-test-" + Guid.NewGuid().ToString("N"));
    public readonly Dictionary<string, string> Env = new Dictionary<string, string>();
    public readonly int Port = NextPort();
    readonly List<Process> started = new List<Process>(), kept = new List<Process>();
    /// <summary>
    /// Each test process gets its own block above 10000, outside 3000-5999: process 4321 gives
    /// 10000 + 321 * 20 = 16420, so its first port is 16421.
    /// </summary>
    static int next = 10000 + Environment.ProcessId % 1000 * 20;

    /// <summary>Node.js 22 (README setup) and stubs/ first, then the system's folders.</summary>
    public static readonly string FullPath = Path.Combine(Repo, ".node", "node_modules", ".bin") + ":" + Path.Combine(Repo, "stubs") + ":/usr/bin:/bin";
    /// <summary>No Node.js at all: the launcher stops at its check right after installing.</summary>
    public static readonly string NoNode = Path.Combine(Repo, "stubs");

    /// <summary>A port of this test's own, outside the development ports.</summary>
    public static int NextPort() { return Interlocked.Increment(ref next); }

    public Launcher()
    {
        Directory.CreateDirectory(Path.Combine(Dir, "user"));
        Env["HOME"] = Path.Combine(Dir, "user");
        // Removed so that the default home, which TerminalCommand expects under HOME/.local/share,
        // cannot come from the runner's own value.
        Env["XDG_DATA_HOME"] = null;
        Env["SKILL_FINDER_HOME"] = Home;
        // No browser, and no update check unless UpdateTests.Publish removes
        // SKILL_FINDER_NO_UPDATE.
        Env["SKILL_FINDER_NO_BROWSER"] = "1";
        Env["SKILL_FINDER_DESKTOP"] = Path.Combine(Dir, "desktop");
        Env["SKILL_FINDER_NO_UPDATE"] = "1";
        // The server and Answers both use this test's own port.
        Env["PORT"] = Port.ToString();
        Env["PATH"] = FullPath;
    }

    public string HomeExe { get { return Path.Combine(Home, "SkillFinder.exe"); } }

    public string Home { get { return Path.Combine(Dir, "home"); } }

    static string FindRepo()
    {
        // Walks up from the test binaries to the folder holding the launcher source; there is no
        // stop at the root, so reaching it ends in an exception.
        string d = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(d, "src", "tools", "launcher", "SkillFinder.cs"))) d = Path.GetDirectoryName(d);
        return d;
    }

    /// <summary>A download folder: the built exe beside stubs/app with this version.</summary>
    public string Frame(string name, string version)
    {
        string f = Path.Combine(Dir, name);
        Copy(Path.Combine(Repo, "stubs", "app"), f);
        string pkg = Path.Combine(f, "package.json");
        // Replace swaps every 4.2.2 in the file, not only the version field.
        File.WriteAllText(pkg, File.ReadAllText(pkg).Replace("4.2.2", version));
        // File.Copy and the copied files throw if the frame exists already, so each frame name can
        // be used once per Launcher.
        File.Copy(Exe, Path.Combine(f, "SkillFinder.exe"));
        return f;
    }

    static void Copy(string from, string to)
    {
        Directory.CreateDirectory(to);
        foreach (string file in Directory.GetFiles(from)) File.Copy(file, Path.Combine(to, Path.GetFileName(file)));
        foreach (string dir in Directory.GetDirectories(from)) Copy(dir, Path.Combine(to, Path.GetFileName(dir)));
    }

    /// <summary>Installs a frame of this version into Home; Node.js is left off PATH so it stops there.</summary>
    public void Install(string version)
    {
        // PATH is restored afterwards; the Node.js message proves the run got past installing and
        // stopped there.
        string path = Env["PATH"];
        Env["PATH"] = NoNode;
        Run r = Wait(Path.Combine(Frame("frame-" + version, version), "SkillFinder.exe"));
        Env["PATH"] = path;
        Xunit.Assert.Contains("Node.js가 설치되어 있지 않습니다", r.Out);
    }

    /// <summary>Waits until the server on port answers this version.</summary>
    public static void Answers(int port, string version)
    {
        string got = null;
        // 300 tries with 200 ms pauses, plus up to 3 s per request: at least a minute before
        // giving up.
        for (int i = 0; i < 300; i++)
        {
            // a client of its own each time, so the client side closes first and the port is never left in TIME_WAIT
            try { using (HttpClient c = new HttpClient { Timeout = TimeSpan.FromSeconds(3) }) got = c.GetStringAsync("http://127.0.0.1:" + port + "/api/health").Result; }
            catch (Exception) { got = null; }
            // Matched as text, so the JSON must hold "appVersion":"x" with no spaces.
            if (got != null && got.Contains("\"appVersion\":\"" + version + "\"")) return;
            Thread.Sleep(200);
        }
        throw new Exception("port " + port + " answers " + (got ?? "nothing") + ", not " + version);
    }

    /// <summary>Starts mono EXE ARGS; output is collected in Out (stdout and stderr).</summary>
    public Run Start(string exe, params string[] args)
    {
        ProcessStartInfo psi = new ProcessStartInfo("mono");
        psi.ArgumentList.Add(exe);
        foreach (string a in args) psi.ArgumentList.Add(a);
        psi.WorkingDirectory = Dir;
        psi.UseShellExecute = false;
        // Run closes stdin at once, so a read from it gets end of input instead of blocking.
        psi.RedirectStandardInput = true;
        psi.RedirectStandardOutput = true;
        psi.RedirectStandardError = true;
        foreach (KeyValuePair<string, string> kv in Env)
        {
            // A null value removes a variable inherited from the test runner instead of setting it
            // empty.
            if (kv.Value == null) psi.Environment.Remove(kv.Key);
            else psi.Environment[kv.Key] = kv.Value;
        }
        Run r = new Run(Process.Start(psi));
        started.Add(r.Process);
        return r;
    }

    /// <summary>Ends p, and all it started, with this test.</summary>
    public Process Track(Process p)
    {
        kept.Add(p);
        return p;
    }

    /// <summary>Runs to the end (at most two minutes).</summary>
    public Run Wait(string exe, params string[] args)
    {
        Run r = Start(exe, args);
        // The timeout message carries the output so far; the second, unbounded wait lets the
        // redirected output finish reading.
        if (!r.Process.WaitForExit(120000)) throw new TimeoutException(r.Out);
        r.Process.WaitForExit();
        return r;
    }

    /// <summary>Ends every launcher started here, with all they started.</summary>
    public void KillAll() { Kill(started); }

    static void Kill(List<Process> processes)
    {
        foreach (Process p in processes)
        {
            // Kill(true) ends the whole process tree; errors, for example from a process that has
            // already exited, are ignored.
            try { p.Kill(true); p.WaitForExit(10000); } catch (Exception) { }
        }
    }

    public void Dispose()
    {
        // Processes are killed before Dir is deleted because they run from files in it; a failed
        // delete is ignored.
        Kill(started);
        Kill(kept);
        try { Directory.Delete(Dir, true); } catch (Exception) { }
    }
}

sealed class Run
{
    public readonly Process Process;
    readonly StringBuilder stdout = new StringBuilder(), stderr = new StringBuilder();

    public Run(Process p)
    {
        Process = p;
        // Closed before reading starts, so the child never waits on console input.
        p.StandardInput.Close();
        // U+FEFF is stripped so the Korean texts still match when the output starts with a byte
        // order mark.
        p.OutputDataReceived += (s, e) => { if (e.Data != null) lock (stdout) stdout.AppendLine(e.Data.Replace("\uFEFF", "")); };
        p.ErrorDataReceived += (s, e) => { if (e.Data != null) lock (stderr) stderr.AppendLine(e.Data.Replace("\uFEFF", "")); };
        p.BeginOutputReadLine();
        p.BeginErrorReadLine();
    }

    public string Stdout { get { lock (stdout) return stdout.ToString(); } }
    public string Stderr { get { lock (stderr) return stderr.ToString(); } }
    public string Out { get { return Stdout + Stderr; } }
    public int Exit { get { return Process.ExitCode; } }

    /// <summary>Waits until the output holds text (at most a minute).</summary>
    public void WaitFor(string text)
    {
        // At most 600 × 100 ms; stops early once the process has exited.
        for (int i = 0; i < 600 && !Out.Contains(text) && !Process.HasExited; i++) Thread.Sleep(100);
        if (Process.HasExited) Process.WaitForExit(); // all of its output read
        if (!Out.Contains(text)) throw new Exception("no '" + text + "':\n" + Out);
    }
}
