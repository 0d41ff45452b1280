/*
 * Installs the launcher from download folders into a home of the test's own and runs the installed
 * copy. The tests check what is copied and kept, and how Node.js is checked and the server
 * started. Most tests first call Install, which runs a frame with Node.js off PATH so it stops
 * right after installing. Answers then polls /api/health until the expected version answers.
 * KillAll between steps ends the running launcher and all it started, so the next start finds the
 * port free and the install unused.
 */
using System.Diagnostics;
using System.Linq;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Xunit;

// Jobs 4-8 and 11: installing from a download and running the installed app.
public class InstallAndRunTests
{
    [Fact]
    public void InstallFromDownload()
    {
        using (Launcher l = new Launcher())
        {
            string frame = l.Frame("frame", "1.0.0");
            Directory.CreateDirectory(Path.Combine(frame, "data"));
            // A database and .env inside the download folder must end up at the home's root, not
            // inside app.
            File.WriteAllText(Path.Combine(frame, "data", "skill-finder.db"), "old skills");
            File.WriteAllText(Path.Combine(frame, ".env"), "GITHUB_TOKEN=t");
            Run first = l.Start(Path.Combine(frame, "SkillFinder.exe"));
            Launcher.Answers(l.Port, "1.0.0");
            // The desktop shortcut can't be made here, yet the install and server must still go
            // ahead.
            Assert.Contains("바탕화면 바로가기를 만들지 못했습니다", first.Out);
            Assert.True(File.Exists(Path.Combine(l.Home, "app", "server", "src", "index.ts")));
            foreach (string left in new[] { "SkillFinder.exe", "data", ".env" })
                Assert.False(Path.Exists(Path.Combine(l.Home, "app", left)), left);
            Assert.True(File.Exists(l.HomeExe));
            Assert.Equal("old skills", File.ReadAllText(Path.Combine(l.Home, "data", "skill-finder.db")));
            Assert.Equal("GITHUB_TOKEN=t", File.ReadAllText(Path.Combine(l.Home, ".env")));

            // While the first launcher still runs, installing again from a frame must exit 1
            // instead of replacing the running install.
            Run again = l.Wait(Path.Combine(frame, "SkillFinder.exe"));
            Assert.Equal(1, again.Exit);
            Assert.Contains("켜져 있어 바꿀 수 없습니다", again.Out);
            l.KillAll();

            // A 1.1.0 frame replaces the installed 1.0.0, and the message names both versions.
            l.Start(Path.Combine(l.Frame("newer", "1.1.0"), "SkillFinder.exe")).WaitFor("1.0.0에서 1.1.0(으)로 바꿉니다");
            Launcher.Answers(l.Port, "1.1.0");
            l.KillAll();

            // The older 1.0.0 frame run afterwards reports the newer installed 1.1.0, and the
            // server still answers 1.1.0.
            l.Start(Path.Combine(frame, "SkillFinder.exe")).WaitFor("더 새 버전 Skill Finder 1.1.0");
            Launcher.Answers(l.Port, "1.1.0");
        }
    }

    [Fact]
    public void TerminalCommand()
    {
        using (Launcher l = new Launcher())
        {
            // the default home, whose Path is the user's Environment key
            l.Env["SKILL_FINDER_HOME"] = null;
            // Without Node.js the launcher stops after installing, so each run below ends by
            // itself.
            l.Env["PATH"] = Launcher.NoNode;
            string exe = Path.Combine(l.Frame("frame", "1.0.0"), "SkillFinder.exe");
            string home = Path.Combine(l.Env["HOME"], ".local", "share", "SkillFinder");
            string bin = Path.Combine(home, "bin");
            // The first run adds bin to the user's PATH and records it in path-added.txt. The
            // second run finds it already there and prints nothing about adding.
            Assert.Contains("사용자 PATH에 " + bin + " 추가", l.Wait(exe).Out);
            Assert.True(File.Exists(Path.Combine(bin, "skill-finder.cmd")));
            Assert.Contains("SkillFinder.exe", File.ReadAllText(Path.Combine(bin, "skill-finder")));
            Assert.Equal(bin, File.ReadAllText(Path.Combine(home, "path-added.txt")));
            Assert.DoesNotContain("추가", l.Wait(exe).Out);
            string registry = File.ReadAllText(Path.Combine(l.Env["HOME"], ".mono", "registry", "CurrentUser", "environment", "values.xml"));
            // Splitting on bin gives two pieces only when bin occurs exactly once, so a second add
            // would fail this.
            Assert.Equal(2, registry.Split(bin).Length); // Mono's registry: the user's Path holds bin once

            l.Env["SKILL_FINDER_HOME"] = l.Home;
            // With SKILL_FINDER_HOME set, the launcher leaves PATH alone and writes no
            // path-added.txt.
            Assert.Contains("PATH에는 넣지 않았습니다", l.Wait(exe).Out);
            Assert.False(File.Exists(Path.Combine(l.Home, "path-added.txt")));
        }
    }

    [Fact]
    public void RunChecksNodeAndStartsTheServer()
    {
        using (Launcher l = new Launcher())
        {
            l.Install("1.0.0");
            l.Env["PATH"] = Launcher.NoNode;
            Run none = l.Wait(l.HomeExe);
            Assert.Equal(1, none.Exit);
            Assert.Contains("Node.js를 설치한 뒤", none.Out);

            string old = Path.Combine(l.Dir, "node20");
            Directory.CreateDirectory(old);
            // A fake node that only prints v20.19.0, put first on PATH so the version check finds
            // it too old.
            File.WriteAllText(Path.Combine(old, "node"), "#!/bin/sh\necho v20.19.0\n");
            // 0x1ed is octal 755, making the script executable.
            File.SetUnixFileMode(Path.Combine(old, "node"), (UnixFileMode)0x1ed);
            l.Env["PATH"] = old + ":" + Launcher.NoNode;
            Run tooOld = l.Wait(l.HomeExe);
            Assert.Equal(1, tooOld.Exit);
            Assert.Contains("Node.js v20.19.0이(가) 설치되어 있지만 너무 오래된 버전입니다", tooOld.Out);

            // FullPath brings Node.js and the stubs folder. The server must start with a warning
            // about one missing tool but none about git.
            l.Env["PATH"] = Launcher.FullPath;
            Run run = l.Start(l.HomeExe);
            Launcher.Answers(l.Port, "1.0.0");
            Assert.Contains("Claude Code를 찾지 못했습니다", run.Out);
            Assert.DoesNotContain("git이 없습니다", run.Out);
            l.KillAll();

            // A server entry that exits with code 3 makes the launcher report that code and exit
            // with 1 itself.
            File.WriteAllText(Path.Combine(l.Home, "app", "server", "src", "index.ts"), "process.exit(3);\n");
            Run failed = l.Wait(l.HomeExe);
            Assert.Equal(1, failed.Exit);
            Assert.Contains("서버가 오류로 종료되었습니다 (코드 3)", failed.Out);
        }
    }

    [Fact]
    public void AlreadyRunning()
    {
        using (Launcher l = new Launcher())
        {
            l.Install("1.0.0");
            l.Start(l.HomeExe);
            Launcher.Answers(l.Port, "1.0.0");
            // A second launch while the server answers exits with 0 as already running, without
            // starting another server.
            Run second = l.Wait(l.HomeExe);
            Assert.Equal(0, second.Exit);
            Assert.Contains("이미 실행 중", second.Out);
            Assert.DoesNotContain("서버를 켜는 중", second.Out);
        }
    }

    [Fact]
    public void PortDialog()
    {
        using (Launcher l = new Launcher())
        using (Process x = Process.Start(new ProcessStartInfo("Xvfb", "-displayfd 1 -screen 0 1024x768x24") { RedirectStandardOutput = true }))
        {
            // Holding the test's own port makes the launcher find it busy and open its port
            // dialog.
            TcpListener held = new TcpListener(IPAddress.Loopback, l.Port);
            try
            {
                l.Env["DISPLAY"] = ":" + x.StandardOutput.ReadLine();
                l.Install("1.0.0");
                held.Start();
                Run cancelled = l.Start(l.HomeExe);
                // Escape cancels the dialog, and the launcher exits with 1 without a port.
                Press(l, "Escape");
                Assert.True(cancelled.Process.WaitForExit(30000));
                Assert.Equal(1, cancelled.Exit);
                Assert.Contains("포트를 고르지 않아", cancelled.Out);

                Run chosen = l.Start(l.HomeExe);
                // Return accepts the dialog's preselected port, which is saved in port.txt. It
                // must differ from the held port and lie in the development range.
                Press(l, "Return");
                chosen.WaitFor("서버를 켜는 중");
                int port = int.Parse(File.ReadAllText(Path.Combine(l.Home, "port.txt")));
                Assert.NotEqual(l.Port, port);
                Assert.InRange(port, 3000, 5999);
                Launcher.Answers(port, "1.0.0");
            }
            finally { held.Stop(); x.Kill(); }
        }
    }

    static void Press(Launcher l, string key)
    {
        // The sync flags make xdotool wait until a visible window whose title starts with "Skill
        // Finder - " appears. It focuses the first such window, then sends the key.
        ProcessStartInfo psi = new ProcessStartInfo("sh", "-c \"xdotool windowfocus --sync $(xdotool search --sync --onlyvisible --name '^Skill Finder - ' | head -1) key " + key + "\"");
        psi.Environment["DISPLAY"] = l.Env["DISPLAY"];
        using (Process p = Process.Start(psi))
            Assert.True(p.WaitForExit(60000) && p.ExitCode == 0, "xdotool " + key);
    }

    [Fact]
    public void CleanupRemovesLeftovers()
    {
        using (Launcher l = new Launcher())
        {
            l.Install("1.0.0");
            // Leftovers of earlier updates. A run that stops at the Node.js check must still
            // remove every one of them and keep the installed exe.
            string[] left = { "SkillFinder.exe.old-1", "app.old-1", "app.new", "update" };
            File.WriteAllText(Path.Combine(l.Home, left[0]), "");
            foreach (string d in left.Skip(1)) Directory.CreateDirectory(Path.Combine(l.Home, d));
            l.Env["PATH"] = Launcher.NoNode;
            l.Wait(l.HomeExe);
            foreach (string name in left) Assert.False(Path.Exists(Path.Combine(l.Home, name)), name);
            Assert.True(File.Exists(l.HomeExe));
        }
    }
}
