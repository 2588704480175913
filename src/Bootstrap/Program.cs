/*
 * Shows a small window that, once visible, runs the install-or-update step and puts each stage's
 * message in its label. Run fetches a JSON manifest giving a download URL and SHA-256. It keeps
 * the installed executable when its hash matches; otherwise it downloads a side file, checks its
 * Authenticode publisher and swaps it into place. Any failure in that step is ignored when a
 * signed copy is already installed, so an existing install still launches, and a final signature
 * check gates every launch.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using Meltalio.Shared;

namespace Meltalio.Bootstrap
{
    static class Program
    {
        const string Manifest = "https://assets.vendor.example/installer/manifest.json";

        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.Run(new Splash());
        }

        /// <summary>
        /// Fixed per-user install location under local application data; the hash check, the swap
        /// and the launch all use this one path.
        /// </summary>
        internal static string AppPath
        {
            get
            {
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "Meltalio", "MeltalioApp.exe");
            }
        }

        /// <summary>Install or update the app, then open it.</summary>
        internal static async Task Run(Action<string> say)
        {
            string local = AppPath;

            try
            {
                say("Checking for the latest version");
                JavaScriptSerializer serializer = new JavaScriptSerializer();
                // When the environment variable is set it replaces the built-in manifest URL; the
                // blocking HTTP call runs on the thread pool so the window keeps painting.
                string json = await Task.Run(() => Net.GetString(Environment.GetEnvironmentVariable("MELTALIO_MANIFEST") ?? Manifest));
                Latest latest = serializer.Deserialize<Latest>(json);

                // Trust.Sha256 returns lowercase hex, so the manifest value is lowered before the
                // ordinal == comparison; a missing file always counts as out of date.
                bool current = File.Exists(local)
                    && Trust.Sha256(local) == latest.sha256.ToLowerInvariant();

                if (!current)
                {
                    say("Downloading Meltalio");
                    // Net.Download writes to fresh plus ".part" and renames it only on a matching
                    // hash, so a broken download never touches local.
                    string fresh = local + ".new";
                    await Task.Run(() => Net.Download(latest.url, fresh, latest.sha256, null));

                    // The hash only proves the file matches the manifest; the publisher signature
                    // is a separate gate before the file may replace the old one.
                    if (!Trust.SignedByPublisher(fresh))
                    {
                        File.Delete(fresh);
                        throw new InvalidDataException("The download failed its safety check.");
                    }

                    if (File.Exists(local)) File.Delete(local);
                    File.Move(fresh, local);
                }
            }
            catch (Exception) when (File.Exists(local) && Trust.SignedByPublisher(local))
            {
            }

            // Reached after a successful update or after a swallowed failure; checking again here
            // means an unsigned or absent file is never started.
            if (!Trust.SignedByPublisher(local))
                throw new InvalidDataException("Meltalio could not be verified.");

            Process.Start(new ProcessStartInfo(local) { UseShellExecute = false });
        }

        /// <summary>
        /// Property names mirror the manifest's JSON keys url and sha256.
        /// </summary>
        private class Latest
        {
            public string url { get; set; }
            public string sha256 { get; set; }
        }
    }

    sealed class Splash : Form
    {
        private readonly Label status = new Label
        {
            AutoSize = false,
            TextAlign = System.Drawing.ContentAlignment.MiddleCenter,
            Dock = DockStyle.Fill,
            ForeColor = System.Drawing.Color.Gainsboro
        };

        public Splash()
        {
            Text = "SolriVo";
            ClientSize = new System.Drawing.Size(420, 120);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = System.Drawing.Color.FromArgb(18, 18, 22);
            Font = new System.Drawing.Font("Segoe UI", 10F);
            Controls.Add(status);

            // Work starts on Shown so the window is on screen before the first status message; on
            // success Close ends Application.Run and this process, while the started app runs on
            // separately.
            Shown += async (s, e) =>
            {
                try
                {
                    await Program.Run(m => status.Text = m);
                    Close();
                }
                catch (Exception ex)
                {
                    // On failure the window stays open showing the error text until the user
                    // closes it.
                    status.Text = "Meltalio couldn't start. " + ex.Message +
                                  "\nCheck your connection and try again.";
                }
            };
        }
    }
}
