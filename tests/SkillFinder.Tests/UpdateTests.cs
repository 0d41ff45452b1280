/*
 * Tests updates fetched from a local HTTP site. Publish runs publish.sh to build a signed release
 * in a site folder and takes the key it prints. It serves that folder with python3 http.server and
 * points the launcher at it through environment variables. Each test installs 1.0.0 and publishes
 * a newer frame, then starts the installed exe and waits for its message. Answers then checks
 * which version serves. Publish may run again in the same test: it rewrites the site folder, and
 * the server already started serves the new files.
 */
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Threading;
using Xunit;

// Jobs 9-10: updates from signed releases on the stand-in download site (stubs/update-site), and rollback.
public class UpdateTests
{
    /// <summary>Publishes a frame (or a zip) with stubs/update-site, serves it on 127.0.0.1, and points the launcher at it.</summary>
    static void Publish(Launcher l, string frame)
    {
        string site = Path.Combine(l.Dir, "site");
        ProcessStartInfo psi = new ProcessStartInfo("sh") { RedirectStandardOutput = true };
        foreach (string a in new[] { Path.Combine(Launcher.Repo, "stubs", "update-site", "publish.sh"), frame, site, Path.Combine(l.Dir, "key.pem") })
            psi.ArgumentList.Add(a);
        using (Process p = Process.Start(psi))
        {
            // The key is read from stdout to the end before WaitForExit, so the script can't stall
            // on a full pipe.
            l.Env["SKILL_FINDER_UPDATE_KEY"] = p.StandardOutput.ReadToEnd().Trim();
            p.WaitForExit();
            Assert.Equal(0, p.ExitCode);
        }
        // Launcher sets SKILL_FINDER_NO_UPDATE by default; removing it turns update checks on.
        l.Env["SKILL_FINDER_NO_UPDATE"] = null;
        // A URL already set means a server over the same site folder is running, so republishing
        // needs no new one.
        if (l.Env.ContainsKey("SKILL_FINDER_UPDATE_URL")) return;

        // NextPort gives a port apart from the launcher's own.
        string url = "http://127.0.0.1:" + Launcher.NextPort() + "/";
        psi = new ProcessStartInfo("python3", "-m http.server " + new System.Uri(url).Port + " --bind 127.0.0.1 --directory " + site)
            { RedirectStandardOutput = true, RedirectStandardError = true };
        Process server = l.Track(Process.Start(psi));
        server.BeginOutputReadLine();
        server.BeginErrorReadLine();
        // Polls meta.json up to 50 times, 200 ms apart. If the server never answers, the loop ends
        // quietly and the test fails at a later step.
        using (HttpClient c = new HttpClient())
            for (int i = 0; i < 50; i++)
            {
                try { c.GetStringAsync(url + "meta.json").Wait(); break; }
                catch (System.AggregateException) { Thread.Sleep(200); }
            }
        l.Env["SKILL_FINDER_UPDATE_URL"] = url;
    }

    [Fact]
    public void UpdateToASignedNewerVersion()
    {
        using (Launcher l = new Launcher())
        {
            l.Install("1.0.0");
            Publish(l, l.Frame("b", "1.1.0"));
            l.Start(l.HomeExe).WaitFor("Skill Finder 1.1.0(으)로 업데이트했습니다");
            Launcher.Answers(l.Port, "1.1.0");
            Assert.True(File.Exists(Path.Combine(l.Home, "downloads", "skill-finder-1.1.0.zip")));
            // app.prev may still exist right after the update, so this waits up to about 10 s for
            // it to be removed.
            for (int i = 0; i < 50 && Path.Exists(Path.Combine(l.Home, "app.prev")); i++) Thread.Sleep(200);
            Assert.False(Path.Exists(Path.Combine(l.Home, "app.prev")));
            Assert.False(File.Exists(Path.Combine(l.Home, "update-check.txt")));
        }
    }

    [Fact]
    public void RefusedUpdatesKeepTheCurrentVersion()
    {
        using (Launcher l = new Launcher())
        {
            l.Install("1.0.0");
            string b = l.Frame("b", "1.1.0");
            string site = Path.Combine(l.Dir, "site");

            Publish(l, b);
            string meta = Path.Combine(site, "meta.json");
            // Replaces the published sha256 with 64 zeros; the launcher must refuse with its
            // signature message and keep 1.0.0.
            File.WriteAllText(meta, System.Text.RegularExpressions.Regex.Replace(File.ReadAllText(meta), "\"sha256\":\"[0-9a-f]{64}\"", "\"sha256\":\"" + new string('0', 64) + "\""));
            Refused(l, "새 버전 1.1.0의 서명이 맞지 않아 설치하지 않습니다");

            Publish(l, b);
            // One extra byte makes the zip bigger than the published release.
            File.AppendAllText(Path.Combine(site, "skill-finder-win.zip"), "x");
            Refused(l, "업데이트하지 못했습니다 (예상보다 큰 파일입니다)");

            string zip = Path.Combine(l.Dir, "unsafe.zip");
            // A zip rooted at a skill-finder folder, plus an entry whose path climbs out of it.
            // The update must be refused, and no escape.txt may appear in the home.
            ZipFile.CreateFromDirectory(l.Frame(Path.Combine("unsafe", "skill-finder"), "1.1.0"), zip, CompressionLevel.Fastest, true);
            using (ZipArchive z = ZipFile.Open(zip, ZipArchiveMode.Update))
                z.CreateEntry("skill-finder/../../escape.txt");
            Publish(l, zip);
            Refused(l, "업데이트하지 못했습니다 (압축 안의 경로가 올바르지 않습니다)");
            Assert.False(File.Exists(Path.Combine(l.Home, "escape.txt")));
        }
    }

    static void Refused(Launcher l, string message)
    {
        // After each refusal 1.0.0 must still serve; KillAll then frees the port for the next
        // case.
        l.Start(l.HomeExe).WaitFor(message);
        Launcher.Answers(l.Port, "1.0.0");
        l.KillAll();
    }

    [Fact]
    public void RollbackWhenTheNewVersionDoesNotStart()
    {
        using (Launcher l = new Launcher())
        {
            l.Install("1.0.0");
            string c = l.Frame("c", "1.2.0");
            // A 1.2.0 whose server exits at once, so the new version cannot start.
            File.WriteAllText(Path.Combine(c, "server", "src", "index.ts"), "process.exit(1);\n");
            string db = Path.Combine(l.Home, "data", "skill-finder.db");
            Directory.CreateDirectory(Path.GetDirectoryName(db));
            // A database already changed by 1.2.0 beside its backup from before it; rolling back
            // must restore the backup.
            File.WriteAllText(db, "written by 1.2.0");
            File.WriteAllText(db + ".before-1.2.0.bak", "before 1.2.0");
            Publish(l, c);

            l.Start(l.HomeExe).WaitFor("새 버전 1.2.0이(가) 켜지지 않아 1.0.0(으)로 되돌렸습니다");
            Launcher.Answers(l.Port, "1.0.0");
            Assert.Equal("before 1.2.0", File.ReadAllText(db));
            // skip-version.txt keeps 1.2.0, so the next run skips that version instead of trying
            // it again.
            Assert.Equal("1.2.0", File.ReadAllText(Path.Combine(l.Home, "skip-version.txt")));
            l.KillAll();

            l.Start(l.HomeExe).WaitFor("새 버전 1.2.0은(는) 지난번에 켜지지 않아 건너뜁니다");
            Launcher.Answers(l.Port, "1.0.0");
        }
    }
}
