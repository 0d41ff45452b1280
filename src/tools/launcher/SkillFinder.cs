using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Net;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using System.IO.Compression;
using Microsoft.Win32;

// Skill Finder's launcher. Downloaded zip -> double-click SkillFinder.exe.
//
// The web app (server/src/index.ts) runs on Node.js >= 22.20. This program
// first looks for a Node.js new enough to run it.
//
// Install home: SkillFinder.exe runs from wherever it was unpacked. It then
// installs itself under the user's local app data, so the download folder can
// be deleted afterwards. SKILL_FINDER_HOME overrides where.
//
// Auto-update: at startup it asks SKILL_FINDER_UPDATE_URL (default: the site's
// /download/ folder) for meta.json. When a newer version exists it downloads
// skill-finder-win.zip and checks length, SHA-256 and the signature against
// meta.json before changing anything. Downloading, checking, and applying all
// happen before the web app is started; applying is a folder swap, and the
// previous app folder is kept for one run so it can be put back when the new
// one fails to start. Failure never prevents the existing version from running.
// SKILL_FINDER_NO_UPDATE=1 turns it off.
//
// Nothing here is elevated or a service: all of its output is files and stdout.

static class SkillFinderLauncher
{
    // Oldest Node.js the server runs on.
    const int MinMajor = 22;
    const int MinMinor = 20;

    const string NodeDownload = "https://nodejs.org/ko/download";
    const string UpdateBase = "https://skill-finder.example/download/";
    // RSA public key for the published update manifest. A downloaded zip must
    // match meta.json and be signed by the matching private key.
    const string UpdateKeyModulus = "50og4Fe91nQ3nmlDU7rekr9MMNwiBVLBCM+7vTkq+mD0wJerPGWTcoOhgGL6iv8TQxLSv2bEBBgdQUdePolH0y93To9hM+HrVCQMhUBPmXDcfanWzFAH2XkoXJsR+oPdoESHaiFUNq34/2CzVktB4/7OPqMkJd3mUEQmq3w5HehPn4CFnPiKNM5tMG54aC9xhaFQhMqINWDFDhy/JawazHxMn5hBnlQNFZl8k9P1BzC2LbeDX9CYvqiXTs6uldBAXFbQqJ6vA0YkGsQlzvDDk/rim028c+/JRoI4j5BlRFoGZRkh7JM5+btW6+vkZBrC1hEkjB9e5eEAs5RGHWiD/IuYk06BSLFom4OsJAgN1t4eQ1hEB7gJu4rwt+RDE3NA5lkjpM+aGBEtwYC4l0P7rkRMwcZ/RKWtiFwORX55RAe+U0QqklUAS3S3L1gEP/eUBueWCCHA9Nn7EXr34avhhrmNQN0G+G7gvFiX5M48Rne1QAB125U5bSX6lqCxmIsd";
    const string UpdateKeyExponent = "AQAB";
    const int DefaultPort = 4317; // same default PORT as the server
    /// <summary>
    /// This is 50 × 1024 × 1024 bytes. A manifest claiming more than this is ignored.
    /// </summary>
    const long MaxDownload = 52428800; // 50 MB ceiling on the update zip

    // Terminal command wrappers written into home\bin.
    const string CommandCmd =
        "@echo off\r\n" +
        "rem Skill Finder: runs the installed launcher with these arguments (skill-finder --version)\r\n" +
        "\"%~dp0..\\SkillFinder.exe\" %*\r\n";

    const string CommandSh =
        "#!/bin/sh\n" +
        "# Skill Finder for Git Bash: runs the installed launcher with these arguments (skill-finder --version)\n" +
        "exec \"$(dirname \"$0\")/../SkillFinder.exe\" \"$@\"\n";

    // Records what was given to the user's PATH, so an uninstall can take back
    // exactly that and nothing else.
    const string PathMark = "path-added.txt";
    static Mutex launcherMutex;

    [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern IntPtr SendMessageTimeout(
        IntPtr hWnd,
        uint msg,
        UIntPtr wParam,
        string lParam,
        uint flags,
        uint timeoutMs,
        out UIntPtr result);

    [STAThread]
    static int Main(string[] args)
    {
        // Where the program is running from: a download folder, or the install
        // home once it is installed and started from there.
        string src = Path.GetFullPath(AppDomain.CurrentDomain.BaseDirectory);
        string home = HomeDir();

        // Handled before anything else, so it never starts Skill Finder. It
        // reads where the program it runs would live - the same branch Main
        // uses just below: installed, read <install>\app; not installed (a
        // download folder, or a dev frame), read the folder the exe came from.
        if (Array.IndexOf(args, "--version") >= 0 || Array.IndexOf(args, "-v") >= 0)
        {
            // This follows the same installed-or-not rule as the branch at the end of Main, so the
            // printed version is the one that would run.
            string v = ReadVersion(SamePath(src, home) ? Path.Combine(home, "app") : src);
            if (v != null) { Console.Out.Write(v + "\n"); return 0; }
            return Say(true, "Skill Finder 버전을 읽지 못했습니다. 설치가 손상되었을 수 있습니다: " + home, 1);
        }
        // Any other argument prints usage. An explicit --help or -h goes to stdout with exit code
        // 0, and anything unknown goes to stderr with exit code 2.
        if (args.Length > 0 && Array.IndexOf(args, "--list-ports") < 0)
        {
            bool asked = Array.IndexOf(args, "--help") >= 0 || Array.IndexOf(args, "-h") >= 0;
            return Say(!asked, Usage(), asked ? 0 : 2);
        }

        // This is set only after the print-and-exit commands, which handle the encoding themselves
        // through Say and put it back afterwards.
        Console.OutputEncoding = Encoding.UTF8;

        // machine-readable probe for smoke checks: lists the same free ports the dialog offers
        if (Array.IndexOf(args, "--list-ports") >= 0)
        {
            foreach (int p in FreeDevPorts()) Console.WriteLine(p);
            return 0;
        }

        Console.Title = "Skill Finder";
        // This adds TLS 1.2 to the allowed protocols for the https update requests. Protocols
        // already enabled stay on.
        ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
        Console.WriteLine("Skill Finder");
        Console.WriteLine("────────────────────────────────────────");

        if (Environment.GetEnvironmentVariable("SKILL_FINDER_RELAUNCHED") != "1")
        {
            bool created;
            // The "Local\" prefix scopes the mutex to the current session. Only the first launcher
            // in a session holds it. A relaunched child skips this step, because its parent still
            // holds the mutex while it waits for the child.
            launcherMutex = new Mutex(true, @"Local\SkillFinderLauncher", out created);
            // A second launch does nothing to the install. It either opens the page of a running
            // server or gives up, so it never races an install or update that is in progress.
            if (!created)
            {
                int existingPort = SavedPort(home);
                if (IsUp(existingPort))
                {
                    Console.WriteLine("Skill Finder가 이미 실행 중입니다. 브라우저를 엽니다.");
                    OpenBrowser("http://127.0.0.1:" + existingPort);
                    Thread.Sleep(1500);
                    return 0;
                }
                return Fail("Skill Finder가 이미 켜지는 중입니다(설치나 업데이트 중일 수 있습니다). 잠시 뒤 다시 실행하세요.");
            }
        }

        Cleanup(home);

        // Already installed, and started from there: just run.
        if (SamePath(src, home))
            return Run(home);

        // Fresh frame (a download): install or replace, then start the installed copy.
        return InstallFromDownload(src, home);
    }

    /// <summary>
    /// Writes the text for a command that prints and exits, as UTF-8, and then
    /// puts the console's previous output encoding back.
    /// </summary>
    static int Say(bool error, string text, int exitCode)
    {
        Encoding prev = null;
        // Setting the encoding throws IOException when no console is attached. The text is still
        // written in that case.
        try { prev = Console.OutputEncoding; Console.OutputEncoding = Encoding.UTF8; }
        catch (IOException) { } // no console attached - output is being piped
        (error ? Console.Error : Console.Out).WriteLine(text);
        try { if (prev != null) Console.OutputEncoding = prev; }
        catch (IOException) { }
        return exitCode;
    }

    /// <summary>What SkillFinder.exe does when there is nothing to start.</summary>
    static string Usage()
    {
        return string.Join(Environment.NewLine, new string[] {
            "사용법:",
            "  skill-finder             Skill Finder를 켜고 브라우저를 엽니다",
            "  skill-finder --version   설치된 버전을 보여 줍니다",
            "  skill-finder --help      이 도움말",
            "검색·추천 같은 읽기 명령은 npx @example-user/skill-finder --help 를 보세요.",
        });
    }

    /// <summary>
    /// Double-clicked from a downloaded frame. Install into home and keep running
    /// the installed copy. Re-running from a newly downloaded folder replaces the
    /// app while leaving data/ and .env alone.
    /// </summary>
    static int InstallFromDownload(string src, string home)
    {
        if (!IsApp(src))
            return Fail("프로그램 파일이 없습니다. 내려받은 압축 파일을 모두 푼 폴더에서 SkillFinder.exe를 실행하세요.");

        string downloaded = ReadVersion(src);
        string installedDir = Path.Combine(home, "app");
        string installed = IsApp(installedDir) ? ReadVersion(installedDir) : null;
        // No readable installed app counts as "downloaded is newer", which means a plain install.
        int order = installed == null ? 1 : CompareVersions(downloaded, installed);

        // An older download never replaces a newer install. The installed copy is started instead.
        if (order < 0)
        {
            Console.WriteLine("이 PC에는 더 새 버전 Skill Finder " + installed + "이(가) 설치되어 있습니다. 설치된 것을 실행합니다.");
        }
        else
        {
            // The folder swap must not run while the installed server is answering.
            if (installed != null && IsUp(SavedPort(home)))
                return Fail("Skill Finder가 켜져 있어 바꿀 수 없습니다. 실행 중인 Skill Finder 창을 닫고 다시 실행하세요.");

            string action = installed == null ? "Skill Finder " + downloaded + "을(를) 설치합니다: " + home
                : (order == 0 ? "Skill Finder " + downloaded + "을(를) 다시 설치합니다: " + home
                : "Skill Finder를 " + installed + "에서 " + downloaded + "(으)로 바꿉니다: " + home);
            Console.WriteLine(action);
            // A previous version is passed only on an upgrade, so a reinstall of the same version
            // keeps no app.prev to roll back to.
            try { InstallApp(src, home, order > 0 && installed != null ? installed : null); }
            catch (Exception ex) { return Fail("설치하지 못했습니다: " + ex.Message); }

            // the downloaded folder may still hold data/ and .env once - bring them over
            try { BringOldData(src, DataDir(home), EnvPath(home)); }
            catch (Exception ex) { Console.WriteLine("이전 데이터를 옮기지 못했습니다 (" + ex.Message + "). 새로 시작합니다."); }
        }

        // Make sure the shortcut always points at the durable location, even on
        // a repair/reinstall of the same version.
        string durableExe = Path.Combine(home, "SkillFinder.exe");
        try
        {
            if (EnsureShortcut(durableExe, home))
                Console.WriteLine("바탕화면에 'Skill Finder' 바로가기를 만들었습니다. 다음부터는 이 바로가기로 여세요.");
        }
        catch (Exception ex)
        {
            Console.WriteLine("바탕화면 바로가기를 만들지 못했습니다 (" + ex.Message + "). 다음부터는 " + durableExe + "를 실행하세요.");
        }

        // A run from a download always offers the terminal command, even when
        // an earlier install already recorded it.
        TryEnsureCommand(home, /*always*/ true);

        Console.WriteLine("내려받은 폴더는 이제 지워도 됩니다.");
        return Relaunch(home, false);
    }

    /// <summary>
    /// Put the durable copy at home\app. The previous app folder is kept as
    /// app.prev for one launch when previousVersion is known, so the next
    /// successful Run can discard it and the next failed Run can return to it.
    /// Otherwise the previous app folder is deleted.
    /// </summary>
    static void InstallApp(string src, string home, string previousVersion)
    {
        // The new tree is fully copied into app.new before the live app is touched. A failed copy
        // therefore leaves home\app as it was.
        Directory.CreateDirectory(home);

        string dest = Path.Combine(home, "app");
        string next = Path.Combine(home, "app.new");
        string prev = Path.Combine(home, "app.prev");
        if (Directory.Exists(next)) Directory.Delete(next, true);
        CopyTree(src, next, /*top*/ true);

        string backup = null;
        if (Directory.Exists(dest))
        {
            // Ticks give each moved-aside folder a unique name, so a leftover from an earlier run
            // that could not yet be deleted never blocks this move.
            backup = Path.Combine(home, "app.old-" + DateTime.Now.Ticks);
            Directory.Move(dest, backup);
        }
        try { Directory.Move(next, dest); }
        catch
        {
            // If the new folder cannot be put in place, the previous one is moved back before the
            // error propagates.
            if (backup != null) Directory.Move(backup, dest);
            throw;
        }

        // SkillFinder.exe itself cannot be replaced while it is running
        string exeDest = Path.Combine(home, "SkillFinder.exe");
        // The running exe can be renamed but not overwritten. Cleanup deletes the renamed copy on
        // a later launch.
        if (File.Exists(exeDest)) File.Move(exeDest, exeDest + ".old-" + DateTime.Now.Ticks);
        File.Copy(Path.Combine(src, "SkillFinder.exe"), exeDest);
        // A previous folder is kept as app.prev only on an upgrade with a known previous version.
        // On a first install or a reinstall of the same version, it is deleted instead.
        if (backup != null && previousVersion != null)
        {
            // Any older app.prev is renamed to an app.old-prev-* name, which Cleanup removes, so
            // that only one step back is ever kept.
            if (Directory.Exists(prev))
                Directory.Move(prev, Path.Combine(home, "app.old-prev-" + DateTime.Now.Ticks));
            Directory.Move(backup, prev);
            File.WriteAllText(Path.Combine(home, "update-check.txt"),
                ReadVersion(dest) + "\n" + previousVersion);
        }
        else if (backup != null)
        {
            TryDeleteDir(backup);
        }
    }

    /// <summary>Swap back to app.prev when the just-installed app failed to start.</summary>
    static bool RollBack(string home, string failedVersion, string previousVersion)
    {
        string dest = Path.Combine(home, "app");
        string prev = Path.Combine(home, "app.prev");
        if (!IsApp(prev)) return false;

        try
        {
            // The failed app goes to an app.old-failed-* name, which the next Cleanup deletes.
            Directory.Move(dest, Path.Combine(home, "app.old-failed-" + DateTime.Now.Ticks));
            Directory.Move(prev, dest);
        }
        catch (Exception ex)
        {
            Console.WriteLine("이전 버전으로 되돌리지 못했습니다 (" + ex.Message + ").");
            return false;
        }

        // the failed version's DB writes and the restored files can disagree -
        // put back the copy taken before the update
        string db = Path.Combine(DataDir(home), "skill-finder.db");
        // The data is restored only when a copy named after the failed version exists. Otherwise
        // the current data is kept as it is.
        string backup = db + ".before-" + failedVersion + ".bak";
        if (File.Exists(backup))
        {
            try
            {
                string parked = db + ".failed-" + failedVersion + "-" + DateTime.Now.Ticks;
                // The current database is parked rather than deleted, so the data written by the
                // failed version can still be found afterwards.
                if (File.Exists(db)) File.Move(db, parked);
                // The -wal and -shm side files move together with the database, so they are never
                // paired with the restored copy.
                foreach (string sfx in new string[] { "-wal", "-shm" })
                    if (File.Exists(db + sfx)) File.Move(db + sfx, parked + sfx);
                File.Copy(backup, db);
                Console.WriteLine("데이터도 업데이트 전으로 되돌렸습니다.");
            }
            catch (Exception ex)
            {
                Console.WriteLine("데이터를 되돌리지 못했습니다 (" + ex.Message + "). 지금 데이터로 켭니다.");
            }
        }
        // This write is what stops TryUpdate from offering the same failed version again.
        try { File.WriteAllText(Path.Combine(home, "skip-version.txt"), failedVersion); } catch (Exception) { }
        TryDeleteFile(Path.Combine(home, "update-check.txt"));
        Console.WriteLine("새 버전 " + failedVersion + "이(가) 켜지지 않아 " + previousVersion + "(으)로 되돌렸습니다. 이 버전은 다음 업데이트 확인에서 건너뜁니다.");
        return true;
    }

    /// <summary>Copy the app frame, leaving the exe (may be locked) and user data out.</summary>
    static void CopyTree(string from, string to, bool top)
    {
        Directory.CreateDirectory(to);
        foreach (string file in Directory.GetFiles(from))
        {
            string name = Path.GetFileName(file);
            // StartsWith also skips renamed copies such as SkillFinder.exe.old-*. All skips apply
            // only at the top level, so a nested file named port.txt is still copied.
            if (top && (name.StartsWith("SkillFinder.exe", StringComparison.OrdinalIgnoreCase)
                || name == ".env" || name == "port.txt")) continue;
            File.Copy(file, Path.Combine(to, name), true);
        }
        foreach (string sub in Directory.GetDirectories(from))
        {
            string name = Path.GetFileName(sub);
            if (top && name == "data") continue;
            CopyTree(sub, Path.Combine(to, name), false);
        }
    }

    /// <summary>
    /// Put a "Skill Finder" shortcut on the desktop. Returns true when it was
    /// newly created, false when one already existed. Uses WScript.Shell through
    /// late binding so nothing is added to the project's compiler references.
    /// SKILL_FINDER_DESKTOP overrides the desktop path for anyone smoke-testing
    /// this without touching the real desktop.
    /// </summary>
    static bool EnsureShortcut(string target, string home)
    {
        string desktop = Environment.GetEnvironmentVariable("SKILL_FINDER_DESKTOP");
        if (string.IsNullOrEmpty(desktop))
            desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        string link = Path.Combine(desktop, "Skill Finder.lnk");
        bool existed = File.Exists(link);

        Type shellType = Type.GetTypeFromProgID("WScript.Shell");
        object shell = Activator.CreateInstance(shellType);
        object shortcut = shellType.InvokeMember("CreateShortcut", System.Reflection.BindingFlags.InvokeMethod,
            null, shell, new object[] { link });
        Type t = shortcut.GetType();
        t.InvokeMember("TargetPath", System.Reflection.BindingFlags.SetProperty, null, shortcut, new object[] { target });
        t.InvokeMember("WorkingDirectory", System.Reflection.BindingFlags.SetProperty, null, shortcut, new object[] { home });
        t.InvokeMember("Description", System.Reflection.BindingFlags.SetProperty, null, shortcut, new object[] { "Skill Finder: Claude Code 스킬 검색·설치" });
        t.InvokeMember("IconLocation", System.Reflection.BindingFlags.SetProperty, null, shortcut, new object[] { target + ",0" });
        t.InvokeMember("Save", System.Reflection.BindingFlags.InvokeMethod, null, shortcut, null);
        // The shortcut is rewritten every time, so its target and working folder are refreshed
        // even when it already existed. The return value only reports whether it is new.
        return !existed;
    }

    /// <summary>
    /// Create the user's terminal command under home\bin and, when the install
    /// home is the default one, add that folder to the user's PATH and record it.
    /// Returns true when the PATH was changed.
    /// </summary>
    static bool EnsureCommand(string home, bool always)
    {
        string bin = Path.Combine(home, "bin");
        Directory.CreateDirectory(bin);
        WriteIfChanged(Path.Combine(bin, "skill-finder.cmd"), CommandCmd);
        WriteIfChanged(Path.Combine(bin, "skill-finder"), CommandSh);

        string mark = Path.Combine(home, PathMark);
        // once the PATH has been set up it is never checked again - a person who
        // deleted this line on purpose must not find it back after an update
        if (!always && File.Exists(mark)) return false;

        string keyName = PathKey(home);
        if (keyName == null)
        {
            if (always)
                Console.WriteLine("설치 폴더를 바꿔 써서(SKILL_FINDER_HOME) PATH에는 넣지 않았습니다. 명령: " + Path.Combine(bin, "skill-finder.cmd"));
            return false;
        }

        // a PATH that cannot be changed is not retried on every launch -
        // so the attempt gets recorded either way
        bool added;
        try { added = AddToUserPath(keyName, bin); }
        catch (InvalidOperationException) { File.WriteAllText(mark, ""); throw; }

        File.WriteAllText(mark, bin);

        // Only the real user environment key is announced. Test keys under
        // Software\SkillFinderTest do not trigger a broadcast.
        if (added && keyName == "Environment")
        {
            try { AnnounceEnvironmentChange(); } catch (Exception) { }
        }
        return added;
    }

    static void WriteIfChanged(string path, string text)
    {
        // the text is fixed and ASCII, so comparing the text is enough
        if (File.Exists(path) && File.ReadAllText(path) == text) return;
        // The files are written without a BOM. Bytes before "@echo off" or "#!/bin/sh" would stop
        // either script's first line from working.
        File.WriteAllText(path, text, new UTF8Encoding(false));
    }

    /// <summary>The subkey under HKCU whose Path is edited; null means the install
    /// home is not the default one and the PATH is left alone.</summary>
    static string PathKey(string home)
    {
        string asked = Environment.GetEnvironmentVariable("SKILL_FINDER_PATH_KEY");
        if (!string.IsNullOrEmpty(asked))
            return asked.StartsWith(@"Software\SkillFinderTest", StringComparison.OrdinalIgnoreCase) ? asked : null;

        string durable = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SkillFinder");
        // PATH is edited only for the default home. A SKILL_FINDER_HOME somewhere else never
        // touches it.
        return SamePath(home, durable) ? "Environment" : null;
    }

    /// <returns>false when the entry is already there</returns>
    static bool AddToUserPath(string keyName, string dir)
    {
        using (RegistryKey key = Registry.CurrentUser.CreateSubKey(keyName))
        {
            // The value is read unexpanded, so entries such as %USERPROFILE%\x are written back
            // exactly as they were stored.
            object found = key.GetValue("Path", null, RegistryValueOptions.DoNotExpandEnvironmentNames);
            // A missing Path value is created as an expandable string.
            RegistryValueKind kind = found == null ? RegistryValueKind.ExpandString : key.GetValueKind("Path");
            // REG_SZ and REG_EXPAND_SZ are both strings; any other type is left alone.
            if (kind != RegistryValueKind.ExpandString && kind != RegistryValueKind.String)
                throw new InvalidOperationException("사용자 Path 값의 형식이 예상과 달라 바꾸지 않았습니다");

            string current = found as string ?? "";
            string target = dir.TrimEnd('\\');
            foreach (string raw in current.Split(';'))
            {
                // Quotes and trailing backslashes are ignored when comparing. For example,
                // "%LOCALAPPDATA%\SkillFinder\bin\" expands and trims to the same folder as
                // target, so no second copy is added.
                string entry = raw.Trim().Trim('"').TrimEnd('\\');
                if (entry.Length == 0) continue; // empty entry
                // a stored %VarName%\bin and its expanded form are the same folder,
                // and a second copy of it is never something anyone asked for
                if (!string.Equals(entry, target, StringComparison.OrdinalIgnoreCase)
                    && !string.Equals(Environment.ExpandEnvironmentVariables(entry).TrimEnd('\\'), target, StringComparison.OrdinalIgnoreCase))
                    continue;
                return false;
            }

            // Trailing separators are trimmed first, so "a;b;" plus target becomes "a;b;target"
            // and not "a;b;;target".
            string joined = current.TrimEnd(';', ' ');
            joined = joined.Length == 0 ? target : joined + ";" + target;
            // a PATH this long is not written at all
            if (joined.Length > 32000) throw new InvalidOperationException("사용자 Path가 너무 길어 더하지 않았습니다");

            // write the value with the kind it was read with
            key.SetValue("Path", joined, kind);
            return true;
        }
    }

    static void AnnounceEnvironmentChange()
    {
        UIntPtr ignored;
        // The 2000 ms timeout bounds how long a window that does not answer can hold up the
        // launch. The result is ignored.
        SendMessageTimeout(new IntPtr(0xFFFF), 0x001A, UIntPtr.Zero, "Environment",
            0x0002, 2000, out ignored);
    }

    /// <summary>
    /// Never fatal - the command is a convenience and the printed path still
    /// runs the app - but never silent either.
    /// </summary>
    static void TryEnsureCommand(string home, bool always)
    {
        try
        {
            if (EnsureCommand(home, always))
                Console.WriteLine("터미널 명령 skill-finder를 만들었습니다(사용자 PATH에 " + Path.Combine(home, "bin") + " 추가). 새로 연 터미널에서 skill-finder --version 으로 확인할 수 있습니다.");
        }
        catch (Exception ex)
        {
            Console.WriteLine("터미널 명령 skill-finder를 만들지 못했습니다 (" + ex.Message + "). 앱은 그대로 씁니다.");
        }
    }

    /// <summary>Hand control to the installed copy (it probes the server and opens the browser).
    /// afterUpdate tells it to skip its own update check: an update just installed,
    /// and the new version has not had a chance to prove it starts yet.</summary>
    static int Relaunch(string home, bool afterUpdate)
    {
        ProcessStartInfo psi = new ProcessStartInfo(Path.Combine(home, "SkillFinder.exe"));
        psi.UseShellExecute = false;
        psi.WorkingDirectory = home;
        psi.EnvironmentVariables["SKILL_FINDER_RELAUNCHED"] = "1";
        // Only the child gets this variable. The environment of the parent process is unchanged.
        if (afterUpdate) psi.EnvironmentVariables["SKILL_FINDER_NO_UPDATE"] = "1"; // one try
        using (Process child = Process.Start(psi))
        { child.WaitForExit(); return child.ExitCode; }
    }

    /// <summary>Remove leftovers from earlier updates (the locked, renamed exe).</summary>
    static void Cleanup(string home)
    {
        if (!Directory.Exists(home)) return;
        try
        {
            // Cleanup runs on every launch. The patterns cover the renamed exe, the app.old-*,
            // app.old-prev-* and app.old-failed-* folders, a half-made app.new and the update temp
            // folder. app.prev is left alone, because a pending rollback may still need it.
            foreach (string f in Directory.GetFiles(home, "SkillFinder.exe.old*")) TryDeleteFile(f);
            foreach (string d in Directory.GetDirectories(home, "app.old-*")) TryDeleteDir(d);
            TryDeleteDir(Path.Combine(home, "app.new"));
            TryDeleteDir(Path.Combine(home, "update"));
        }
        catch (Exception) { }
    }

    // ── auto-update ────────────────────────────────────────────
    //
    // Checks /download/meta.json (version, bytes, sha256, signature). If newer,
    // downloads skill-finder-win.zip into a temp folder, re-checks the size and
    // hash, unpacks it there, and replaces home\app. The server runs off
    // home\app, not the folder the updater was started from, so that folder is
    // not a lock. The running SkillFinder.exe itself is replaced through the
    // usual rename-aside, so the next launch of the shortcut runs the new version.

    static bool TryUpdate(string home)
    {
        string baseUrl = Environment.GetEnvironmentVariable("SKILL_FINDER_UPDATE_URL");
        if (string.IsNullOrEmpty(baseUrl)) baseUrl = UpdateBase;
        if (!baseUrl.EndsWith("/")) baseUrl += "/";
        // Updates are fetched only over https, or over plain http from 127.0.0.1. Any other base
        // URL quietly disables updating.
        if (!baseUrl.StartsWith("https://")
            && !baseUrl.StartsWith("http://127.0.0.1:"))
            return false;

        string current = ReadVersion(Path.Combine(home, "app"));
        string meta;
        try { meta = HttpGetString(baseUrl + "meta.json", 4000); }
        catch (Exception) { return false; } // offline or CDN unreachable: run what we have

        string version = JsonString(meta, "version");
        string sha = JsonString(meta, "sha256");
        long bytes = JsonNumber(meta, "bytes");
        // An unreadable installed version (current == null) turns updating off, because nothing
        // could be compared against it. Only a strictly newer manifest version goes on.
        if (version == null || current == null || CompareVersions(version, current) <= 0) return false;
        // The hash must be exactly 64 lowercase hex chars, because it is later compared as a
        // string with Sha256(), which emits "x2" lowercase. Bytes must fall between 1 and
        // MaxDownload, and a missing field (-1) fails this test.
        if (sha == null || !Regex.IsMatch(sha, "^[0-9a-f]{64}$") || bytes <= 0 || bytes > MaxDownload)
            return false;
        // The signature is checked before the skip file and before any download, so an unsigned or
        // mis-signed manifest never causes a network transfer of the zip.
        if (!VerifyRelease(version, bytes, sha, JsonString(meta, "signature"), baseUrl))
        {
            Console.WriteLine("새 버전 " + version + "의 서명이 맞지 않아 설치하지 않습니다. 지금 버전으로 켭니다.");
            return false;
        }

        // a version that already failed to start is not retried on every launch
        string skipPath = Path.Combine(home, "skip-version.txt");
        // The skip check comes after verification, so a stale skip file only blocks the exact
        // version that failed before.
        if (File.Exists(skipPath) && File.ReadAllText(skipPath).Trim() == version)
        {
            Console.WriteLine("새 버전 " + version + "은(는) 지난번에 켜지지 않아 건너뜁니다.");
            return false;
        }

        Console.WriteLine("새 버전 " + version + "이(가) 있습니다 (지금 " + current + "). 내려받아 바꿉니다…");

        string tmp = Path.Combine(home, "update");
        try
        {
            TryDeleteDir(tmp);
            Directory.CreateDirectory(tmp);
            string zip = Path.Combine(tmp, "skill-finder-win.zip");
            // Download stops as soon as more than the expected number of bytes arrive. A shorter
            // file is caught by the length check below.
            Download(baseUrl + "skill-finder-win.zip", zip, bytes);
            if (new FileInfo(zip).Length != bytes) throw new Exception("내려받은 크기가 다릅니다");
            if (Sha256(zip) != sha) throw new Exception("SHA-256이 다릅니다");

            string unpacked = Path.Combine(tmp, "unpacked");
            ExtractSafely(zip, unpacked);
            string updated = Path.Combine(unpacked, "skill-finder");
            // The version inside the zip must equal the signed version. A correctly hashed zip
            // that carries a different package.json is still refused.
            if (!IsApp(updated) || !File.Exists(Path.Combine(updated, "SkillFinder.exe"))
                || ReadVersion(updated) != version)
                throw new Exception("압축 내용이 예상과 다릅니다");

            // Passing current makes InstallApp keep the old folder as app.prev and write
            // update-check.txt, which lets Run roll back.
            InstallApp(updated, home, current);
            Console.WriteLine("Skill Finder " + version + "(으)로 업데이트했습니다.");
            // The zip is moved out of tmp before the finally block deletes tmp.
            KeepDownload(home, zip, version);
            return true;
        }
        catch (Exception ex)
        {
            Console.WriteLine("업데이트하지 못했습니다 (" + ex.Message + "). 지금 버전으로 켭니다.");
            return false;
        }
        finally { TryDeleteDir(tmp); }
    }

    static bool VerifyRelease(string version, long bytes, string sha, string signature, string baseUrl)
    {
        if (string.IsNullOrEmpty(signature)) return false;
        string modulus = UpdateKeyModulus;
        string keyOverride = Environment.GetEnvironmentVariable("SKILL_FINDER_UPDATE_KEY");
        if (!string.IsNullOrEmpty(keyOverride))
        {
            Uri baseUri;
            if (Uri.TryCreate(baseUrl, UriKind.Absolute, out baseUri)
                && baseUri.Scheme == "http" && baseUri.Host == "127.0.0.1" && string.IsNullOrEmpty(baseUri.UserInfo))
                modulus = keyOverride;
        }
        try
        {
            // The signed text is four lines: a fixed tag, the version, the byte count and the
            // lowercase hex SHA-256, for example "skill-finder-update v1\n4.3.0\n1048576\n<64 hex
            // chars>". The byte count uses invariant culture so that digit grouping or locale
            // digits never change the signed bytes, and any change here needs a matching change
            // wherever the manifest is signed.
            byte[] data = Encoding.UTF8.GetBytes(
                "skill-finder-update v1\n" + version + "\n" + bytes.ToString(System.Globalization.CultureInfo.InvariantCulture) + "\n" + sha);
            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
            {
                rsa.ImportParameters(new RSAParameters {
                    Modulus = Convert.FromBase64String(modulus),
                    Exponent = Convert.FromBase64String(UpdateKeyExponent) });
                return rsa.VerifyData(data, "SHA256", Convert.FromBase64String(signature));
            }
        }
        catch (Exception) { return false; }
    }

    /// <summary>
    /// Keep the verified download so an offline install can skip the network
    /// entirely. Only ever the one latest zip, so this cannot grow without
    /// bound across updates.
    /// </summary>
    static void KeepDownload(string home, string zip, string version)
    {
        try
        {
            string dir = Path.Combine(home, "downloads");
            Directory.CreateDirectory(dir);
            // Every earlier zip is deleted before the new one is moved in, so at most one stays.
            foreach (string old in Directory.GetFiles(dir, "skill-finder-*.zip"))
                TryDeleteFile(old);
            File.Move(zip, Path.Combine(dir, "skill-finder-" + version + ".zip"));
        }
        catch (Exception) { }
    }

    static string HttpGetString(string url, int timeoutMs)
    {
        HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
        req.Timeout = timeoutMs;
        req.ReadWriteTimeout = timeoutMs;
        req.UserAgent = "SkillFinder-launcher";
        using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
        using (StreamReader r = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
            return r.ReadToEnd();
    }

    static void Download(string url, string path, long expected)
    {
        HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
        req.Timeout = 30000;
        req.ReadWriteTimeout = 30000;
        req.UserAgent = "SkillFinder-launcher";
        using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
        using (Stream input = resp.GetResponseStream())
        using (FileStream output = File.Create(path))
        {
            // Each buffer read adds to got before the write, so a file over the limit is refused
            // before the excess bytes are written.
            byte[] buf = new byte[81920];
            long got = 0;
            int n;
            while ((n = input.Read(buf, 0, buf.Length)) > 0)
            {
                got += n;
                if (got > expected) throw new Exception("예상보다 큰 파일입니다");
                output.Write(buf, 0, n);
            }
        }
    }

    static string Sha256(string path)
    {
        using (SHA256 sha = SHA256.Create())
        using (FileStream f = File.OpenRead(path))
        {
            StringBuilder sb = new StringBuilder();
            foreach (byte b in sha.ComputeHash(f)) sb.Append(b.ToString("x2"));
            return sb.ToString();
        }
    }

    /// <summary>Extract the zip, but refuse any entry that resolves outside target.</summary>
    static void ExtractSafely(string zip, string target)
    {
        string root = Path.GetFullPath(target).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        using (ZipArchive archive = ZipFile.OpenRead(zip))
        {
            foreach (ZipArchiveEntry entry in archive.Entries)
            {
                // Entry names containing ".." or an absolute path resolve outside root and are
                // rejected before anything is written. Earlier entries may already have been
                // extracted by then, but all of them sit inside tmp, which is removed afterwards.
                string dest = Path.GetFullPath(Path.Combine(root, entry.FullName));
                if (!dest.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                    throw new Exception("압축 안의 경로가 올바르지 않습니다");
                if (entry.FullName.EndsWith("/") || entry.FullName.EndsWith("\\"))
                {
                    Directory.CreateDirectory(dest);
                }
                else
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(dest));
                    entry.ExtractToFile(dest, true);
                }
            }
        }
    }

    // tiny JSON field readers - meta.json is flat and machine-made
    static string JsonString(string json, string key)
    {
        // The key is put into the pattern as it is, so only plain names without regex characters
        // work. A string value containing an escaped quote is cut at that quote.
        Match m = Regex.Match(json, "\"" + key + "\"\\s*:\\s*\"([^\"]*)\"");
        return m.Success ? m.Groups[1].Value : null;
    }

    static long JsonNumber(string json, string key)
    {
        Match m = Regex.Match(json, "\"" + key + "\"\\s*:\\s*([0-9]{1,12})");
        // At most 12 digits are read, so long.Parse cannot overflow. -1 marks a field that is
        // missing.
        return m.Success ? long.Parse(m.Groups[1].Value) : -1;
    }

    /// <summary>Start the server from the installed app folder.</summary>
    static int Run(string home)
    {
        string src = Path.Combine(home, "app");
        if (!IsApp(src))
            return Fail("Skill Finder 파일이 없거나 손상되었습니다. 소개 페이지에서 zip을 다시 받아, 푼 폴더의 SkillFinder.exe를 실행하세요.");

        TryEnsureCommand(home, false);

        string node = NodeVersion();
        if (node == null)
        {
            Console.WriteLine("Node.js가 설치되어 있지 않습니다. Skill Finder를 실행하려면 Node.js " + MinMajor + "." + MinMinor + " 이상이 필요합니다.");
            Console.WriteLine("설치(PowerShell): winget install --id OpenJS.NodeJS.LTS -e");
            Console.WriteLine("Claude Code를 네이티브 설치 프로그램으로 깔았다면 Node.js가 따로 없을 수 있습니다.");
            Console.WriteLine("설치 페이지를 엽니다: " + NodeDownload);
            OpenBrowser(NodeDownload);
            return Fail("Node.js를 설치한 뒤 Skill Finder를 다시 실행하세요.");
        }
        if (!IsSupported(node))
        {
            Console.WriteLine("Node.js " + node + "이(가) 설치되어 있지만 너무 오래된 버전입니다. " +
                MinMajor + "." + MinMinor + " 이상이 필요합니다.");
            OpenBrowser(NodeDownload);
            return Fail("Node.js를 새 버전으로 설치한 뒤 다시 실행하세요.");
        }

        Console.WriteLine("Skill Finder " + ReadVersion(src) + " · Node.js " + node);

        // git and Claude Code are optional here: a missing one is a warning,
        // never a launch blocker, and the fix is told here once.
        if (!OnPath("git"))
        {
            Console.WriteLine("· git이 없습니다. GitHub 저장소의 파일 목록을 읽을 때 씁니다. 설치(PowerShell): winget install --id Git.Git -e");
        }
        if (!OnPath("claude"))
        {
            Console.WriteLine("· Claude Code를 찾지 못했습니다. 스킬 설치·삭제에 씁니다(검색은 됩니다). 설치했다면 새 창에서 다시 실행하세요.");
        }

        int port = SavedPort(home);
        string url = "http://127.0.0.1:" + port;

        // A copy of Skill Finder is already up (same folder opened twice):
        // do not start a second one - just bring the existing page forward.
        if (IsUp(port))
        {
            Console.WriteLine("Skill Finder가 이미 실행 중입니다. 브라우저를 엽니다: " + url);
            OpenBrowser(url);
            Thread.Sleep(1500);
            return 0;
        }

        // The update runs only after the IsUp check above, so it never swaps the app folder out
        // from under a Skill Finder server that is already answering on this port.
        if (Environment.GetEnvironmentVariable("SKILL_FINDER_NO_UPDATE") != "1" && TryUpdate(home))
            return Relaunch(home, true); // new version in place - run it from the install home

        // The update check above runs before the free-port lookup and before
        // node starts, so an app folder a running server uses is never overwritten.
        if (!PortFree(port))
        {
            Console.WriteLine("포트 " + port + "을(를) 다른 프로그램이 쓰고 있습니다. 포트를 고르는 창을 엽니다.");
            int alt = AskPort(port);
            if (alt == 0)
                return Fail("포트를 고르지 않아 Skill Finder를 켜지 않았습니다.");
            port = alt;
            url = "http://127.0.0.1:" + port;
            SavePort(home, port);
        }

        string dataDir = DataDir(home);
        string envPath = EnvPath(home);

        // The path is relative, so it resolves against WorkingDirectory, the installed app folder.
        ProcessStartInfo psi = new ProcessStartInfo("node", "--disable-warning=ExperimentalWarning \"" + Path.Combine("server", "src", "index.ts") + "\"");
        psi.WorkingDirectory = src;
        psi.UseShellExecute = false;
        psi.EnvironmentVariables["PORT"] = port.ToString();
        psi.EnvironmentVariables["SKILL_FINDER_DATA_DIR"] = dataDir;
        psi.EnvironmentVariables["SKILL_FINDER_ENV_PATH"] = envPath;
        psi.EnvironmentVariables["SKILL_FINDER_UPDATES"] = "1";

        Process child;
        try { child = Process.Start(psi); }
        catch (Win32Exception ex)
        {
            return Fail("서버를 시작하지 못했습니다: " + ex.Message);
        }

        Console.WriteLine("서버를 켜는 중입니다. 첫 실행은 스킬 목록을 모으느라 몇 분 걸릴 수 있습니다.");
        Console.WriteLine("이 창을 닫으면 Skill Finder가 꺼집니다.");
        Console.WriteLine();

        // A health check that answers is the ready-signal. Stop early if the
        // server dies inside that window.
        bool opened = false;
        // The loop makes at most 120 tries at 500 ms apart, so it waits about 60 seconds. It stops
        // early once the server process exits.
        for (int i = 0; i < 120 && !child.HasExited; i++)
        {
            if (IsUp(port)) { OpenBrowser(url); opened = true; break; }
            Thread.Sleep(500);
        }
        if (!opened && !child.HasExited)
            Console.WriteLine("서버 응답이 늦습니다. 준비되면 브라우저에서 직접 여세요: " + url);

        // An update was just installed: if this version cannot start, put the
        // previous one back. One successful start is enough - the app stays up.
        string pending = Path.Combine(home, "update-check.txt");
        // The file holds "<new version>\n<previous version>", written by InstallApp. It exists
        // only between an update and the first start of that update.
        if (File.Exists(pending))
        {
            string[] parts = File.ReadAllText(pending).Split('\n');
            // A single answered health check counts as proof the update works. The marker and the
            // kept previous folder are then dropped, and no rollback is possible from here on.
            if (opened)
            {
                TryDeleteFile(pending);
                TryDeleteDir(Path.Combine(home, "app.prev"));
            }
            else if (parts.Length >= 2)
            {
                // The server is stopped and given time to exit before RollBack moves the app
                // folder it was started from.
                try { if (!child.HasExited) child.Kill(); child.WaitForExit(5000); } catch (Exception) { }
                // RollBack deletes update-check.txt and writes skip-version.txt. Because of that,
                // the recursive Run neither rolls back again nor reinstalls the failed version.
                if (RollBack(home, parts[0].Trim(), parts[1].Trim()))
                    return Run(home);
            }
        }

        child.WaitForExit();
        if (child.ExitCode != 0)
            return Fail("서버가 오류로 종료되었습니다 (코드 " + child.ExitCode + "). 위의 메시지를 확인하세요.");
        return 0;
    }

    // ── port ───────────────────────────────────────────────────

    static int SavedPort(string home)
    {
        int p;
        string env = Environment.GetEnvironmentVariable("PORT");
        // PORT from the environment wins over port.txt, and both win over DefaultPort. Values
        // outside 1-65535 are ignored, so "0" or "70000" falls through to the next source.
        if (!string.IsNullOrEmpty(env) && int.TryParse(env, out p) && p > 0 && p < 65536) return p;
        try
        {
            string s = File.ReadAllText(Path.Combine(home, "port.txt")).Trim();
            if (int.TryParse(s, out p) && p > 0 && p < 65536) return p;
        }
        catch (Exception) { }
        return DefaultPort;
    }

    static void SavePort(string home, int port)
    {
        try
        {
            Directory.CreateDirectory(home);
            File.WriteAllText(Path.Combine(home, "port.txt"), port.ToString());
        }
        catch (Exception) { }
    }

    /// <summary>Free means: not listening now and this process can bind it right away.</summary>
    static bool PortFree(int port)
    {
        try
        {
            // A port some other process is listening on is busy, even if binding below might
            // succeed alongside it.
            foreach (IPEndPoint p in IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners())
                if (p.Port == port) return false;
        }
        catch (NetworkInformationException) { }

        TcpListener probe = null;
        try
        {
            probe = new TcpListener(IPAddress.Loopback, port);
            // With exclusive use, the probe fails when another socket already shares the port. The
            // listener is stopped in every case, so the probe never keeps the port.
            probe.ExclusiveAddressUse = true;
            probe.Start();
            return true;
        }
        catch (SocketException) { return false; }
        finally { if (probe != null) probe.Stop(); }
    }

    /// <summary>The candidate development ports, in the order the dialog offers them.</summary>
    static readonly int[] DevPorts = { 3000, 3001, 3002, 3003, 3004, 3005, 3030, 3100, 3200, 3300, 3333,
        3456, 3500, 3600, 3700, 3800, 3900, 4000, 4001, 4040, 4100, 4200, 4201, 4242, 4300, 4317,
        4321, 4400, 4444, 4500, 4567, 4600, 4700, 4800, 4900, 5000, 5001, 5050, 5100, 5173, 5174,
        5175, 5200, 5500 };

    static List<int> FreeDevPorts()
    {
        List<int> free = new List<int>();
        foreach (int p in DevPorts)
            if (PortFree(p)) free.Add(p);
        return free;
    }

    /// <summary>Ask which port to use. Returns 0 when the user backs out.</summary>
    static int AskPort(int busy)
    {
        List<int> free = FreeDevPorts();
        // The busy port may itself be one of the dev ports, for example 4317, so it is taken out
        // of the list.
        free.Remove(busy);

        Application.EnableVisualStyles();
        if (free.Count == 0)
        {
            MessageBox.Show("비어 있는 개발용 포트(3000~5999)를 찾지 못했습니다.\n포트를 쓰는 프로그램을 끈 뒤 다시 실행하세요.",
                "Skill Finder", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
            return 0;
        }

        using (Form dlg = new Form())
        {
            dlg.Text = "Skill Finder - 포트 선택";
            dlg.Font = new Font("Malgun Gothic", 9f);
            dlg.AutoScaleMode = AutoScaleMode.Font;
            dlg.FormBorderStyle = FormBorderStyle.FixedDialog;
            dlg.MaximizeBox = false;
            dlg.MinimizeBox = false;
            dlg.StartPosition = FormStartPosition.CenterScreen;
            dlg.TopMost = true;
            dlg.ClientSize = new Size(400, 176);

            Label msg = new Label();
            msg.Text = "포트 " + busy + "은(는) 다른 프로그램이 쓰고 있습니다.\nSkill Finder를 열 포트를 고르세요. 지금 비어 있는 개발용 포트(3000~5999)만 보여 줍니다.";
            msg.Location = new Point(16, 14);
            msg.Size = new Size(368, 54);

            Label lbl = new Label();
            lbl.Text = "포트";
            lbl.Location = new Point(16, 82);
            lbl.AutoSize = true;

            ComboBox combo = new ComboBox();
            combo.DropDownStyle = ComboBoxStyle.DropDownList;
            combo.Location = new Point(56, 78);
            combo.Width = 140;
            foreach (int p in free) combo.Items.Add(p);
            // The list is never empty here, so index 0 always exists.
            combo.SelectedIndex = 0;
            combo.AccessibleName = "포트";

            Label note = new Label();
            note.Text = "고른 포트는 다음에 켤 때도 씁니다.";
            note.Location = new Point(16, 112);
            note.AutoSize = true;
            note.ForeColor = SystemColors.GrayText;

            Button ok = new Button();
            ok.Text = "열기";
            ok.DialogResult = DialogResult.OK;
            ok.Location = new Point(208, 136);
            ok.Size = new Size(84, 28);

            Button cancel = new Button();
            cancel.Text = "취소";
            cancel.DialogResult = DialogResult.Cancel;
            cancel.Location = new Point(300, 136);
            cancel.Size = new Size(84, 28);

            dlg.AcceptButton = ok;
            dlg.CancelButton = cancel;
            dlg.Controls.AddRange(new Control[] { msg, lbl, combo, note, ok, cancel });

            if (dlg.ShowDialog() == DialogResult.OK && combo.SelectedItem != null)
                return (int)combo.SelectedItem;
            return 0;
        }
    }

    // ── install home ───────────────────────────────────────────
    //
    // %LOCALAPPDATA% - writable without elevation - rather than a
    // home-directory dot path.

    static string HomeDir()
    {
        string env = Environment.GetEnvironmentVariable("SKILL_FINDER_HOME");
        if (string.IsNullOrEmpty(env))
            env = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SkillFinder");
        return Path.GetFullPath(env);
    }

    static string DataDir(string home)
    {
        string env = Environment.GetEnvironmentVariable("SKILL_FINDER_DATA_DIR");
        return string.IsNullOrEmpty(env) ? Path.Combine(home, "data") : env;
    }

    static string EnvPath(string home)
    {
        // handed to the server as SKILL_FINDER_ENV_PATH
        string env = Environment.GetEnvironmentVariable("SKILL_FINDER_ENV_PATH");
        return string.IsNullOrEmpty(env) ? Path.Combine(home, ".env") : env;
    }

    static bool SamePath(string a, string b)
    {
        // A trailing separator is trimmed, so BaseDirectory's "...\SkillFinder\" matches
        // "...\SkillFinder". The comparison ignores case, as Windows paths do.
        string x = Path.GetFullPath(a).TrimEnd(Path.DirectorySeparatorChar);
        string y = Path.GetFullPath(b).TrimEnd(Path.DirectorySeparatorChar);
        return string.Equals(x, y, StringComparison.OrdinalIgnoreCase);
    }

    // ── app checkout ───────────────────────────────────────────

    // package.json, server\src\index.ts and web\dist\index.html are all
    // required, so a partial folder is never mistaken for installable source.
    static bool IsApp(string dir)
    {
        return File.Exists(Path.Combine(dir, "package.json"))
            && File.Exists(Path.Combine(dir, "server", "src", "index.ts"))
            && File.Exists(Path.Combine(dir, "web", "dist", "index.html"));
    }

    /// <summary>Version from package.json ("4.2.2"), or null.</summary>
    static string ReadVersion(string dir)
    {
        try
        {
            Match m = Regex.Match(File.ReadAllText(Path.Combine(dir, "package.json")),
                "\"version\"\\s*:\\s*\"([0-9]+\\.[0-9]+\\.[0-9]+)\"");
            return m.Success ? m.Groups[1].Value : null;
        }
        catch (Exception) { return null; }
    }

    /// <summary>Negative when a is older than b (missing parts count as 0).</summary>
    static int CompareVersions(string a, string b)
    {
        string[] x = (a ?? "").Split('.');
        string[] y = (b ?? "").Split('.');
        for (int i = 0; i < 3; i++)
        {
            int av, bv;
            if (i >= x.Length || !int.TryParse(x[i], out av)) av = 0;
            if (i >= y.Length || !int.TryParse(y[i], out bv)) bv = 0;
            // Parts are compared as numbers, not as text. For example, "4.10.0" vs "4.9.3" gives a
            // positive result, because 10 > 9. Only three parts are read, and text that is not a
            // number counts as 0.
            if (av != bv) return av.CompareTo(bv);
        }
        return 0;
    }

    // ── the downloaded frame keeps its data on first install ──

    static void BringOldData(string appDir, string dataDir, string envPath)
    {
        string oldData = Path.Combine(appDir, "data");
        string oldDb = Path.Combine(oldData, "skill-finder.db");
        string newDb = Path.Combine(dataDir, "skill-finder.db");
        // The database is copied last, through a ".copying" file that is then renamed. newDb
        // appears only when complete, and its presence is what stops a second migration.
        if (File.Exists(oldDb) && !File.Exists(newDb))
        {
            Console.WriteLine("이전 데이터(스킬 목록·검색 기록)를 옮깁니다: " + dataDir);
            CopyDataDir(oldData, dataDir, "skill-finder.db");
            string copying = newDb + ".copying";
            File.Copy(oldDb, copying, true);
            File.Move(copying, newDb);
        }

        string oldEnv = Path.Combine(appDir, ".env");
        if (File.Exists(oldEnv) && !File.Exists(envPath))
        {
            Directory.CreateDirectory(Path.GetDirectoryName(envPath));
            File.Copy(oldEnv, envPath);
            Console.WriteLine("GitHub 토큰 설정을 옮겼습니다: " + envPath);
        }
    }

    static void CopyDataDir(string from, string to, string skip)
    {
        Directory.CreateDirectory(to);
        foreach (string file in Directory.GetFiles(from))
        {
            string name = Path.GetFileName(file);
            if (name != skip) File.Copy(file, Path.Combine(to, name), true);
        }
        foreach (string sub in Directory.GetDirectories(from))
        {
            string name = Path.GetFileName(sub);
            // tmp folders are not carried over.
            if (name != "tmp") CopyDataDir(sub, Path.Combine(to, name), skip);
        }
    }

    // ── cleanup helpers ────────────────────────────────────────

    static void TryDeleteDir(string dir)
    {
        try { if (Directory.Exists(dir)) Directory.Delete(dir, true); }
        catch (Exception) { }
    }

    static void TryDeleteFile(string file)
    {
        try { File.Delete(file); } catch (Exception) { }
    }

    /// <summary>git / claude: absent is a warning, not a blocker.</summary>
    static bool OnPath(string name)
    {
        try
        {
            ProcessStartInfo psi = new ProcessStartInfo("where.exe", name);
            psi.UseShellExecute = false;
            psi.RedirectStandardOutput = true;
            psi.RedirectStandardError = true;
            psi.CreateNoWindow = true;
            using (Process p = Process.Start(psi))
            {
                // Standard output is drained before waiting, so a full pipe cannot keep where.exe
                // from exiting. A process still running after 5 s counts as not found.
                p.StandardOutput.ReadToEnd();
                p.WaitForExit(5000);
                return p.HasExited && p.ExitCode == 0;
            }
        }
        catch (Win32Exception) { return true; }
    }

    /// <summary>Installed Node.js version ("v22.20.0"), or null.</summary>
    static string NodeVersion()
    {
        try
        {
            ProcessStartInfo psi = new ProcessStartInfo("node", "-v");
            psi.UseShellExecute = false;
            psi.RedirectStandardOutput = true;
            psi.CreateNoWindow = true;
            using (Process p = Process.Start(psi))
            {
                string s = p.StandardOutput.ReadToEnd().Trim();
                p.WaitForExit(10000);
                // Output that does not start with "v" means node did not answer as expected, and
                // it counts as not installed.
                return s.StartsWith("v") ? s : null;
            }
        }
        catch (Win32Exception) { return null; }
    }

    static bool IsSupported(string version)
    {
        string[] p = version.TrimStart('v').Split('.');
        int maj, min;
        if (p.Length < 2 || !int.TryParse(p[0], out maj) || !int.TryParse(p[1], out min)) return false;
        // For example, v22.19.1 gives false, while v22.20.0 and v23.0.0 both give true. A version
        // with fewer than two numeric parts gives false.
        return maj > MinMajor || (maj == MinMajor && min >= MinMinor);
    }

    /// <summary>The app answers /api/health with "app":"skill-finder" and a
    /// version - not just a 200, which any other process with the same port
    /// would also give.</summary>
    static bool IsUp(int port)
    {
        try
        {
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:" + port + "/api/health");
            req.Headers.Add("X-Skill-Finder", "1");
            req.Timeout = 1500;
            req.ReadWriteTimeout = 1500;
            // loopback health checks must not go through a corporate proxy
            req.Proxy = null;
            using (HttpWebResponse r = (HttpWebResponse)req.GetResponse())
            using (StreamReader s = new StreamReader(r.GetResponseStream(), Encoding.UTF8))
            {
                if (r.StatusCode != HttpStatusCode.OK) return false;
                char[] buf = new char[4096];
                // At most 4096 chars of the body are read, which is enough for the health fields
                // and bounds the read from an unknown listener.
                string body = new string(buf, 0, s.ReadBlock(buf, 0, buf.Length));
                // Either body shape is accepted: "app":"skill-finder", or "ok":true together with
                // an appVersion field.
                return Regex.IsMatch(body, "\"app\"\\s*:\\s*\"skill-finder\"")
                    || (Regex.IsMatch(body, "\"ok\"\\s*:\\s*true") && body.Contains("\"appVersion\""));
            }
        }
        catch (WebException) { return false; }
        catch (IOException) { return false; }
    }

    static void OpenBrowser(string target)
    {
        // lets tests run without opening a browser
        if (Environment.GetEnvironmentVariable("SKILL_FINDER_NO_BROWSER") == "1") return;
        try
        {
            ProcessStartInfo psi = new ProcessStartInfo(target);
            psi.UseShellExecute = true;
            Process.Start(psi);
        }
        catch (Exception)
        {
            Console.WriteLine("브라우저를 열지 못했습니다. 직접 여세요: " + target);
        }
    }

    static int Fail(string message)
    {
        if (launcherMutex != null)
        {
            // The mutex is released before the wait for a key, so a new launch is not turned away
            // while this window sits open. ReleaseMutex throws ApplicationException when this
            // thread does not own the mutex.
            try { launcherMutex.ReleaseMutex(); }
            catch (ApplicationException) { }
            launcherMutex = null;
        }
        Console.WriteLine();
        Console.WriteLine(message);
        Console.WriteLine("아무 키나 누르면 창이 닫힙니다.");
        // ReadKey throws when input is redirected. In that case the window closes without waiting.
        try { Console.ReadKey(true); }
        catch (InvalidOperationException) { }
        return 1;
    }
}
