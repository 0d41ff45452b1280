using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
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
    readonly List<Process> started = new List<Process>();

    public Launcher()
    {
        Directory.CreateDirectory(Path.Combine(Dir, "user"));
        Env["HOME"] = Path.Combine(Dir, "user");
        Env["XDG_DATA_HOME"] = null;
        Env["SKILL_FINDER_HOME"] = Home;
        Env["SKILL_FINDER_NO_BROWSER"] = "1";
        Env["SKILL_FINDER_DESKTOP"] = Path.Combine(Dir, "desktop");
    }

    public string Home { get { return Path.Combine(Dir, "home"); } }

    static string FindRepo()
    {
        string d = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(d, "src", "tools", "launcher", "SkillFinder.cs"))) d = Path.GetDirectoryName(d);
        return d;
    }

    /// <summary>A download folder: the exe beside package.json, server/src/index.ts and web/dist/index.html.</summary>
    public string Frame(string name, string version)
    {
        string f = Path.Combine(Dir, name);
        Directory.CreateDirectory(Path.Combine(f, "server", "src"));
        Directory.CreateDirectory(Path.Combine(f, "web", "dist"));
        File.WriteAllText(Path.Combine(f, "package.json"), "{ \"name\": \"skill-finder\", \"version\": \"" + version + "\" }\n");
        File.WriteAllText(Path.Combine(f, "server", "src", "index.ts"), "");
        File.WriteAllText(Path.Combine(f, "web", "dist", "index.html"), "<!doctype html>\n");
        File.Copy(Exe, Path.Combine(f, "SkillFinder.exe"));
        return f;
    }

    /// <summary>Starts mono EXE ARGS; output is collected in Out (stdout and stderr).</summary>
    public Run Start(string exe, params string[] args)
    {
        ProcessStartInfo psi = new ProcessStartInfo("mono");
        psi.ArgumentList.Add(exe);
        foreach (string a in args) psi.ArgumentList.Add(a);
        psi.WorkingDirectory = Dir;
        psi.UseShellExecute = false;
        psi.RedirectStandardInput = true;
        psi.RedirectStandardOutput = true;
        psi.RedirectStandardError = true;
        foreach (KeyValuePair<string, string> kv in Env)
        {
            if (kv.Value == null) psi.Environment.Remove(kv.Key);
            else psi.Environment[kv.Key] = kv.Value;
        }
        Run r = new Run(Process.Start(psi));
        started.Add(r.Process);
        return r;
    }

    /// <summary>Runs to the end (at most two minutes).</summary>
    public Run Wait(string exe, params string[] args)
    {
        Run r = Start(exe, args);
        if (!r.Process.WaitForExit(120000)) throw new TimeoutException(r.Out);
        r.Process.WaitForExit();
        return r;
    }

    public void Dispose()
    {
        foreach (Process p in started)
        {
            try { p.Kill(true); p.WaitForExit(10000); } catch (Exception) { }
        }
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
        p.StandardInput.Close();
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
        for (int i = 0; i < 600 && !Out.Contains(text); i++)
        {
            if (Process.HasExited) { Process.WaitForExit(); if (Out.Contains(text)) return; throw new Exception("ended without '" + text + "':\n" + Out); }
            Thread.Sleep(100);
        }
        if (!Out.Contains(text)) throw new TimeoutException("no '" + text + "':\n" + Out);
    }
}
