/*
 * Runs the launcher's print-and-exit options and checks their exit codes and which stream each
 * message goes to. Each test uses its own Launcher.
 */
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Xunit;

// Jobs 1-3: the commands that print and exit.
public class CommandLineTests
{
    [Fact]
    public void Usage()
    {
        using (Launcher l = new Launcher())
        {
            foreach (string arg in new[] { "--help", "-h" })
            {
                Run r = l.Wait(Launcher.Exe, arg);
                Assert.Equal(0, r.Exit);
                Assert.Contains("사용법:", r.Stdout);
            }
            // An unknown option must exit with 2 and print the usage marker only on stderr, never
            // on stdout.
            Run bad = l.Wait(Launcher.Exe, "--bogus");
            Assert.Equal(2, bad.Exit);
            Assert.Contains("사용법:", bad.Stderr);
            Assert.DoesNotContain("사용법:", bad.Stdout);
        }
    }

    [Fact]
    public void Version()
    {
        using (Launcher l = new Launcher())
        {
            // The frame puts the exe beside a package.json holding 9.8.7, so the printed version
            // comes from that file.
            string frame = l.Frame("frame", "9.8.7");
            foreach (string arg in new[] { "--version", "-v" })
            {
                Run r = l.Wait(Path.Combine(frame, "SkillFinder.exe"), arg);
                Assert.Equal(0, r.Exit);
                Assert.Equal("9.8.7", r.Stdout.Trim());
            }
            // With no package.json beside the exe, --version exits with 1 and reports on stderr.
            File.Delete(Path.Combine(frame, "package.json"));
            Run none = l.Wait(Path.Combine(frame, "SkillFinder.exe"), "--version");
            Assert.Equal(1, none.Exit);
            Assert.Contains("버전을 읽지 못했습니다", none.Stderr);
        }
    }

    [Fact]
    public void ListPortsLeavesOutABusyPort()
    {
        using (Launcher l = new Launcher())
        {
            int[] free = Ports(l.Wait(Launcher.Exe, "--list-ports"));
            Assert.NotEmpty(free);
            Assert.All(free, p => Assert.InRange(p, 3000, 5999)); // the development ports the dialog offers

            // Binding the first listed port on loopback makes it busy. The next listing must leave
            // it out but keep free[1], so the first listing needs at least two ports.
            TcpListener held = new TcpListener(IPAddress.Loopback, free[0]);
            held.Start();
            try
            {
                int[] now = Ports(l.Wait(Launcher.Exe, "--list-ports"));
                Assert.DoesNotContain(free[0], now);
                Assert.Contains(free[1], now);
            }
            finally { held.Stop(); }
        }
    }

    static int[] Ports(Run r)
    {
        Assert.Equal(0, r.Exit);
        // Reads one integer per non-blank line; int.Parse throws on any other text and fails the
        // test.
        return r.Stdout.Split('\n').Select(s => s.Trim()).Where(s => s.Length > 0).Select(int.Parse).ToArray();
    }
}
