/*
 * Tests that run PosUpdater.exe under mono as a separate process and check what it prints and
 * leaves on disk. Each test gets its own temporary root holding three folders: an app folder that
 * is the working directory, a config folder passed as XDG_CONFIG_HOME, and a served folder. Serve
 * starts an HttpListener on a free loopback port that returns files from the served folder, and
 * PointAt writes that base URL into config/VELLENO/POS/UpdateUrl.txt. Publish builds a package zip
 * and an UpdateInfo.txt timestamp under a served subfolder. Dispose closes the listener, if one
 * was started, and deletes the whole root.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Xunit;

namespace PosUpdater.Tests
{
    public class PosUpdaterTests : IDisposable
    {
        private static readonly string Here = AppContext.BaseDirectory;
        /// <summary>
        /// xUnit creates a new instance for each test, so every test starts with a fresh, empty
        /// temporary tree.
        /// </summary>
        private readonly string root = Directory.CreateTempSubdirectory().FullName;
        /// <summary>
        /// Only app is created up front; config and served are created on demand by PointAt, Zip
        /// and the server test.
        /// </summary>
        private readonly string app, config, served;
        private HttpListener listener;

        public PosUpdaterTests()
        {
            app = Directory.CreateDirectory(Path.Combine(root, "app")).FullName;
            config = Path.Combine(root, "config");
            served = Path.Combine(root, "served");
        }

        public void Dispose()
        {
            listener?.Close();
            Directory.Delete(root, true);
        }

        [Fact]
        public void ServerZipsBinAndRefreshesInstallPackage()
        {
            Directory.CreateDirectory(Path.Combine(served, "bin"));
            File.WriteAllText(Path.Combine(served, "bin", "a.txt"), "new a");
            File.WriteAllText(Path.Combine(served, "bin", "b.txt"), "b");
            // The old install package holds a stale a.txt, whose content is "InstallPackage.zip",
            // and an other.txt; the assertions expect a.txt to be replaced by the bin copy and
            // other.txt to be kept.
            Zip(Path.Combine(served, "InstallPackage.zip"), null, "other.txt", "a.txt");

            Run(served, "-server");

            using (var update = ZipFile.OpenRead(Path.Combine(served, "UpdatePackage.zip")))
                Assert.Equal(new[] { "a.txt", "b.txt" }, update.Entries.Select(x => x.FullName).OrderBy(x => x));
            using (var install = ZipFile.OpenRead(Path.Combine(served, "InstallPackage.zip")))
            {
                Assert.Equal(new[] { "a.txt", "b.txt", "other.txt" }, install.Entries.Select(x => x.FullName).OrderBy(x => x));
                Assert.Equal("new a", new StreamReader(install.GetEntry("a.txt").Open()).ReadToEnd());
            }
            // Parse throws if UpdateInfo.txt does not hold a readable date, which fails the test.
            DateTime.Parse(File.ReadAllText(Path.Combine(served, "UpdateInfo.txt")));
        }

        [Theory]
        [InlineData("-pos_backend", "POS Backend Update", "POS")]
        [InlineData("-pos_frontend", "POS Frontend Update", "VELLENO POS")]
        [InlineData("-kot", "KOT Update", "VELLENO - RMS")]
        public void UpdateUnpacksANewerPackageOnceAndStartsTheProgram(string job, string folder, string program)
        {
            Serve();
            // The entries "systemcheck.exe" and "../x.txt" are ones the assertions expect never to
            // be written; "../x.txt" would resolve to the temporary root.
            Publish(folder, "UpdatePackage.zip", program, "data.txt", "sub/data.txt", "systemcheck.exe", "../x.txt");

            var output = Run(app, job);
            Assert.Contains("Repair Complete.", output);
            Assert.Contains(program + ".exe started", output);
            Assert.Equal("UpdatePackage.zip", File.ReadAllText(Path.Combine(app, "data.txt")));
            Assert.True(File.Exists(Path.Combine(app, "sub", "data.txt")));
            Assert.False(File.Exists(Path.Combine(app, "systemcheck.exe")));
            Assert.False(File.Exists(Path.Combine(root, "x.txt")));
            Assert.True(File.Exists(Path.Combine(config, "VELLENO", program, "LastCheck.txt")));

            // The published timestamp is unchanged, so a second run must skip repairing and only
            // start the program.
            output = Run(app, job);
            Assert.DoesNotContain("Repairing", output);
            Assert.Contains(program + ".exe started", output);
        }

        [Fact]
        public void InstallUnpacksTheInstallPackage()
        {
            Serve();
            Publish("KOT Update", "InstallPackage.zip", "VELLENO - RMS", "data.txt");

            Run(app, "-install", "-kot");
            Assert.Equal("InstallPackage.zip", File.ReadAllText(Path.Combine(app, "data.txt")));
        }

        [Fact]
        public void UnreachableServerIsReportedAndTheProgramStillStarts()
        {
            // A free port with no listener on it, so the connection is refused.
            PointAt(FreePort());
            File.Copy(Path.Combine(Here, "PosStandIn.exe"), Path.Combine(app, "POS.exe"));

            var output = Run(app, "-pos_backend");
            Assert.Contains("Connection refused", output);
            Assert.Contains("POS.exe started", output);
        }

        [Fact]
        public void KillClosesRunningPosPrograms()
        {
            var programs = new[] { "POS", "VELLENO POS" }.Select(name =>
            {
                // Copies of /bin/sleep carry the POS program names as their process names, so this
                // test needs a Unix host.
                File.Copy("/bin/sleep", Path.Combine(root, name + ".exe"));
                return Process.Start(Path.Combine(root, name + ".exe"), "60");
            }).ToList();

            Run(app, "-kill");
            Assert.All(programs, x => Assert.True(x.WaitForExit(5000)));
        }

        private string Run(string folder, params string[] args)
        {
            var start = new ProcessStartInfo("mono") { WorkingDirectory = folder, RedirectStandardOutput = true };
            start.ArgumentList.Add(Path.Combine(Here, "PosUpdater.exe"));
            foreach (var arg in args) start.ArgumentList.Add(arg);
            // Setting MONO_IOMAP to all makes Mono map Windows-style path casing and separators
            // onto the Unix file system.
            start.Environment["MONO_IOMAP"] = "all";
            start.Environment["XDG_CONFIG_HOME"] = config;
            // ReadToEnd returns only when the child closes its standard output, which normally
            // happens when it exits.
            using (var process = Process.Start(start))
                return process.StandardOutput.ReadToEnd();
        }

        private static void Zip(string path, string program, params string[] names)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using (var archive = ZipFile.Open(path, ZipArchiveMode.Create))
            {
                // When program is null, no executable entry is added to the archive.
                if (program != null) archive.CreateEntryFromFile(Path.Combine(Here, "PosStandIn.exe"), program + ".exe");
                foreach (var name in names)
                    using (var writer = new StreamWriter(archive.CreateEntry(name).Open())) writer.Write(Path.GetFileName(path));
            }
        }

        private void Publish(string folder, string package, string program, params string[] names)
        {
            Zip(Path.Combine(served, folder, package), program, names);
            // The "s" format gives a sortable local time such as 2000-01-02T03:04:05.
            File.WriteAllText(Path.Combine(served, folder, "UpdateInfo.txt"), DateTime.Now.ToString("s"));
        }

        private void Serve()
        {
            var port = FreePort();
            listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            Task.Run(async () =>
            {
                while (listener.IsListening)
                {
                    var context = await listener.GetContextAsync();
                    // Unescaping turns %20 back into spaces, so folder names like "POS Backend
                    // Update" map onto the served directory.
                    var file = Path.Combine(served, Uri.UnescapeDataString(context.Request.Url.AbsolutePath).TrimStart('/'));
                    // No status code is set here, so found files are returned with the default
                    // status 200.
                    if (File.Exists(file)) context.Response.OutputStream.Write(File.ReadAllBytes(file));
                    else context.Response.StatusCode = 404;
                    context.Response.Close();
                }
            });
            PointAt(port);
        }

        private void PointAt(int port)
        {
            Directory.CreateDirectory(Path.Combine(config, "VELLENO", "POS"));
            File.WriteAllText(Path.Combine(config, "VELLENO", "POS", "UpdateUrl.txt"), "http://127.0.0.1:" + port);
        }

        private static int FreePort()
        {
            // Port 0 lets the operating system pick an unused port; the probe is stopped so the
            // caller can bind that port itself.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }
    }
}
