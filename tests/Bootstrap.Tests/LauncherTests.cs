/*
 * End-to-end tests for the launcher, run against a fixture that builds signed, unsigned and
 * wrongly signed executables and serves them over loopback HTTP. Each test clears the install
 * directory and points MELTALIO_MANIFEST at a dead port, then may write a manifest for one of the
 * served files. It then runs the launcher, the splash screen, the downloader or the trust checks
 * directly. A started app shows itself by writing a file named after its own path plus ".started",
 * which the tests poll for.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Meltalio.Bootstrap;
using Meltalio.Shared;
using Xunit;

namespace Meltalio.Tests
{
    /// <summary>
    /// Publishes the signed app with stubs/publish.sh, beside an unsigned build and one signed by a
    /// trusted certificate whose name differs from Publisher only in case, and serves them on
    /// loopback.
    /// </summary>
    public sealed class Published : IDisposable
    {
        public readonly string Dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        public readonly string Base;
        private readonly Process server;

        public Published()
        {
            // Binding to port 0 lets the OS choose a free port; the listener is stopped at once so
            // the Python server can take that port.
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            Base = "http://127.0.0.1:" + port;
            // cert.pem from the publish script and the new other.pem go into one ca.pem, so both
            // certificates sit in the file WINTRUST_CAFILE names.
            Sh("bash stubs/publish.sh " + Dir + " " + Base + " && mcs -out:" + Dir + "/unsigned.exe stubs/MeltalioApp/App.cs" +
               " && cd " + Dir + " && openssl req -x509 -newkey rsa:2048 -nodes -subj '/CN=sample softworks company'" +
               " -keyout other.key -out other.pem 2>/dev/null && cat cert.pem other.pem > ca.pem" +
               " && osslsigncode sign -certs other.pem -key other.key -in unsigned.exe -out other.exe");
            Environment.SetEnvironmentVariable("WINTRUST_CAFILE", Path.Combine(Dir, "ca.pem"));
            // Keeps the data-home location inside Dir, which Dispose deletes.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Dir, "home"));
            server = Process.Start("python3", "-m http.server " + port + " --bind 127.0.0.1 --directory " + Dir);
            // Polls every 0.1 s, with no time limit, until a TCP connect through bash's /dev/tcp
            // succeeds, so no test runs before the server listens.
            Sh("until (echo > /dev/tcp/127.0.0.1/" + port + ") 2>/dev/null; do sleep 0.1; done");
        }

        /// <summary>Writes a manifest for a file in Dir and points the launcher at it.</summary>
        public void Manifest(string file, string sha256)
        {
            // The digest is written into the JSON as given, so tests can pass upper- or lowercase
            // hex.
            File.WriteAllText(Path.Combine(Dir, "manifest.json"), "{\"url\": \"" + Base + "/" + file + "\", \"sha256\": \"" + sha256 + "\"}");
            Environment.SetEnvironmentVariable("MELTALIO_MANIFEST", Base + "/manifest.json");
        }

        private static void Sh(string command)
        {
            // The whole command sits inside double quotes, which is why the commands it runs quote
            // with single quotes only.
            ProcessStartInfo start = new ProcessStartInfo("bash", "-c \"" + command + "\"")
            {
                UseShellExecute = false,
                WorkingDirectory = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../..")
            };
            using (Process shell = Process.Start(start))
            {
                shell.WaitForExit();
                // A failing step fails the fixture, and so every test in the class.
                Assert.Equal(0, shell.ExitCode);
            }
        }

        public void Dispose()
        {
            server.Kill();
            Directory.Delete(Dir, true);
        }
    }

    /// <summary>
    /// xUnit builds one Published for the whole class but a new LauncherTests for each test, so the
    /// constructor's reset runs before every test.
    /// </summary>
    public class LauncherTests : IClassFixture<Published>
    {
        private readonly Published published;
        private readonly string signed;
        private readonly string unsigned;
        /// <summary>
        /// Collects, in order, the status messages Program.Run reports.
        /// </summary>
        private readonly List<string> said = new List<string>();

        public LauncherTests(Published published)
        {
            this.published = published;
            signed = Path.Combine(published.Dir, "MeltalioApp.exe");
            unsigned = Path.Combine(published.Dir, "unsigned.exe");
            string installed = Path.GetDirectoryName(Program.AppPath);
            if (Directory.Exists(installed)) Directory.Delete(installed, true);
            // Each test starts with an empty install directory and no installed copy.
            Directory.CreateDirectory(installed);
            // Nothing listens on port 1, so the manifest can't be fetched.
            Environment.SetEnvironmentVariable("MELTALIO_MANIFEST", "http://127.0.0.1:1/manifest.json");
        }

        [Fact]
        public void StartShowsTheErrorAndStaysOpen()
        {
            // No synchronization context, as on the program's main thread, so the splash installs
            // its own.
            SynchronizationContext.SetSynchronizationContext(null);
            using (Splash splash = new Splash())
            {
                splash.Show();
                DateTime end = DateTime.Now.AddSeconds(30);
                // The manifest fetch fails on port 1, so the loop pumps window messages until the
                // label shows the error, or 30 seconds pass.
                while (!splash.Controls[0].Text.StartsWith("Meltalio couldn't start.") && DateTime.Now < end)
                {
                    Application.DoEvents();
                }
                Assert.StartsWith("Meltalio couldn't start. ", splash.Controls[0].Text);
                Assert.True(splash.Visible);
            }
        }

        [Fact]
        public async Task InstallDownloadsVerifiesAndStarts()
        {
            published.Manifest("MeltalioApp.exe", Trust.Sha256(signed));
            await Program.Run(said.Add);
            // Only these two messages, in this order, are expected on a fresh install.
            Assert.Equal(new[] { "Checking for the latest version", "Downloading Meltalio" }, said);
            Assert.Equal(File.ReadAllBytes(signed), File.ReadAllBytes(Program.AppPath));
            Assert.False(File.Exists(Program.AppPath + ".new") || File.Exists(Program.AppPath + ".new.part"));
            AssertStarted();
        }

        [Fact]
        public async Task UpToDateStartsWithoutDownloading()
        {
            File.Copy(signed, Program.AppPath);
            // An uppercase digest must still count as matching the installed copy.
            published.Manifest("MeltalioApp.exe", Trust.Sha256(signed).ToUpperInvariant());
            await Program.Run(said.Add);
            Assert.DoesNotContain("Downloading Meltalio", said);
            AssertStarted();
        }

        [Fact]
        public async Task FallsBackToTheSignedInstalledCopy()
        {
            // No manifest is written here, so the fetch fails and only the installed copy can be
            // started.
            File.Copy(signed, Program.AppPath);
            await Program.Run(said.Add);
            AssertStarted();
        }

        [Fact]
        public async Task RefusesAnUnsignedDownload()
        {
            published.Manifest("unsigned.exe", Trust.Sha256(unsigned));
            Exception error = await Assert.ThrowsAsync<InvalidDataException>(() => Program.Run(said.Add));
            Assert.Equal("The download failed its safety check.", error.Message);
            // A refused download must leave neither the staged .new file nor an installed copy.
            Assert.False(File.Exists(Program.AppPath + ".new") || File.Exists(Program.AppPath));
        }

        [Fact]
        public async Task RefusesAnUnsignedInstalledCopy()
        {
            // The installed copy matches the manifest's digest, so no download is tried and the
            // signer check on the installed file must refuse it.
            File.Copy(unsigned, Program.AppPath);
            published.Manifest("unsigned.exe", Trust.Sha256(unsigned));
            Exception error = await Assert.ThrowsAsync<InvalidDataException>(() => Program.Run(said.Add));
            Assert.Equal("Meltalio could not be verified.", error.Message);
            Assert.DoesNotContain("Downloading Meltalio", said);
        }

        [Fact]
        public void DownloadChecksTheHash()
        {
            string dest = Program.AppPath;
            // Download is expected to throw InvalidDataException for this digest and to leave
            // neither dest nor dest.part behind.
            Assert.Throws<InvalidDataException>(() => Net.Download(published.Base + "/MeltalioApp.exe", dest, new string('0', 64), null));
            Assert.False(File.Exists(dest) || File.Exists(dest + ".part"));

            long reached = 0;
            // The progress callback keeps the last done count, which must equal the full file
            // length.
            Net.Download(published.Base + "/MeltalioApp.exe", dest, Trust.Sha256(signed).ToUpperInvariant(), (done, total) => reached = done);
            Assert.Equal(File.ReadAllBytes(signed), File.ReadAllBytes(dest));
            Assert.Equal(new FileInfo(signed).Length, reached);
        }

        [Fact]
        public void TrustChecksHashAndSigner()
        {
            File.WriteAllText(Program.AppPath, "abc");
            Assert.Equal("ba7816bf8f01cfea414140de5dae2223b00361a396177a9cb410ff61f20015ad", Trust.Sha256(Program.AppPath));
            Assert.False(Trust.SignedByPublisher(unsigned));
            // Changed after signing: the signer's name still matches, but the signature doesn't.
            byte[] tampered = File.ReadAllBytes(signed);
            // Flipping the low bit of one byte keeps the file's signer name but breaks its
            // signature.
            tampered[1000] ^= 1;
            File.WriteAllBytes(Program.AppPath, tampered);
            Assert.False(Trust.SignedByPublisher(Program.AppPath));
            // other.exe has a trusted certificate whose name differs only in case, and it must
            // still be refused.
            Assert.False(Trust.SignedByPublisher(Path.Combine(published.Dir, "other.exe")));
        }

        private static void AssertStarted()
        {
            DateTime end = DateTime.Now.AddSeconds(30);
            while (!File.Exists(Program.AppPath + ".started") && DateTime.Now < end) Thread.Sleep(100);
            Assert.True(File.Exists(Program.AppPath + ".started"));
        }
    }
}
