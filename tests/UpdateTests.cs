using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace Melsavan.Connector.Tests {
    /// <summary>
    /// The update site stand-in, publishing a file under a version, on 127.0.0.1:443.
    /// </summary>
    sealed class UpdateSite : IDisposable {
        /// <summary>
        /// 16 random bytes per site make the installer content unique, so comparisons show which
        /// file was served.
        /// </summary>
        public readonly byte[] Installer = Guid.NewGuid().ToByteArray();
        readonly Process process;
        public UpdateSite(string version) {
            string file = Path.Combine(Tools.Temp(), "setup.exe"); File.WriteAllBytes(file, Installer);
            process = Tools.Start("bash", "stubs/update-site.sh \"" + file + "\" " + version);
            process.StandardOutput.ReadToEndAsync(); process.StandardError.ReadToEndAsync();
            // The loop tries to connect every 200 ms and gives up after 151 failures (about 30 s)
            // or as soon as the script has exited.
            for (int i = 0; ; i++) {
                try { using (new TcpClient("127.0.0.1", 443)) return; }
                catch (SocketException) { if (i > 150 || process.HasExited) throw new InvalidOperationException("Sito aggiornamenti non avviato."); Thread.Sleep(200); }
            }
        }
        /// <summary>
        /// WaitForExit after Kill makes sure the script is gone before the next site starts on the
        /// same port.
        /// </summary>
        public void Dispose() { if (!process.HasExited) process.Kill(); process.WaitForExit(); process.Dispose(); }
    }

    public class UpdateTests {
        /// <summary>
        /// This is the path where a download for the version is saved; the digest test uses it to
        /// look for leftovers.
        /// </summary>
        static string Target(string version) { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Melsavan3000", "ConnettoreEtichettatrice", "Updates", "MelsavanConnettore-" + version + "-Setup.exe"); }

        [Fact]
        public void CheckAndDownloadFetchThePublishedRelease() {
            using (var site = new UpdateSite("1.0.3")) {
                var release = Updates.Check();
                Assert.Equal("1.0.3", release.Version);
                Assert.Equal("https://www.melsavan3000.example/downloads/quatatec/MelsavanConnettore-1.0.3-Setup.exe", release.Url);
                // Sha256 is the lowercase hex SHA-256 of the published installer bytes.
                using (var sha = SHA256.Create()) Assert.Equal(BitConverter.ToString(sha.ComputeHash(site.Installer)).Replace("-", "").ToLowerInvariant(), release.Sha256);
                Assert.Equal(site.Installer, File.ReadAllBytes(Updates.Download(release, null)));
            }
        }

        [Fact]
        public void DownloadWithAnotherDigestLeavesNoFile() {
            using (new UpdateSite("1.0.4")) {
                // The digest is replaced with one that cannot match the published file.
                var release = Updates.Check(); release.Sha256 = new string('0', 64);
                // A file left by an earlier run is deleted, so the check below reflects only this
                // download.
                File.Delete(Target("1.0.4"));
                Assert.Throws<InvalidDataException>(() => Updates.Download(release, null));
                Assert.False(File.Exists(Target("1.0.4")) || File.Exists(Target("1.0.4") + ".part"));
            }
        }

        static string Signed(string payload, bool tamper = false) {
            string dir = Tools.Temp(), file = Path.Combine(dir, "payload.json"), signature = Path.Combine(dir, "payload.sig");
            byte[] bytes = Encoding.UTF8.GetBytes(payload); File.WriteAllBytes(file, bytes);
            // openssl signs the exact payload bytes with SHA-256 and the stub key, and a non-zero
            // exit fails the test.
            Assert.Equal(0, Tools.Run("openssl", "dgst -sha256 -sign stubs/release-key.pem -out \"" + signature + "\" \"" + file + "\"").Code);
            // Flipping one bit after signing leaves the signature describing bytes that no longer
            // match the payload.
            if (tamper) bytes[bytes.Length - 2] ^= 1;
            // The manifest carries the payload and its signature, both in base64.
            return Json.Write(new { payload = Convert.ToBase64String(bytes), signature = Convert.ToBase64String(File.ReadAllBytes(signature)) });
        }
        static string Release(string url, string sha256) { return Json.Write(new { version = "1.0.3", url, sha256, notes = "" }); }

        [Fact]
        public void VerifyRefusesWhatItMayNotTrust() {
            const string url = "https://www.melsavan3000.example/downloads/quatatec/MelsavanConnettore-1.0.3-Setup.exe";
            string digest = new string('a', 64);
            Assert.Equal("1.0.3", Updates.Verify(Signed(Release(url, digest))).Version);
            // The cases are a tampered payload, a 63-character digest, another host and a .zip
            // instead of an .exe.
            foreach (var (manifest, message) in new[] {
                (Signed(Release(url, digest), tamper: true), "Firma dell’aggiornamento non valida."),
                (Signed(Release(url, digest.Substring(1))), "Aggiornamento non valido."),
                (Signed(Release(url.Replace("www.melsavan3000.example", "altro.example"), digest)), "Destinazione dell’aggiornamento non autorizzata."),
                (Signed(Release(url.Replace(".exe", ".zip"), digest)), "Destinazione dell’aggiornamento non autorizzata.") })
                Assert.Equal(message, Assert.Throws<InvalidDataException>(() => Updates.Verify(manifest)).Message);
        }

        /// <summary>
        /// Searches nested controls depth-first for a Button whose text matches exactly, and
        /// returns null when none does.
        /// </summary>
        static Button Find(Control parent, string text) { foreach (Control c in parent.Controls) { if (c is Button && c.Text == text) return (Button)c; var inner = Find(c, text); if (inner != null) return inner; } return null; }

        [Fact]
        public void AnInstallerThatCannotStartLeavesTheConnectorReceiving() {
            // The published installer is a plain data file, which the system refuses to start.
            using (new UpdateSite("1.0.5"))
            using (var shop = new Shop()) {
                var store = ShopTests.Paired(shop).Store;
                bool received = false, hidden = false;
                var ui = new Thread(() => {
                    var form = new MainForm(store, false); var install = Find(form, "Installa aggiornamento");
                    // tried records that the button was seen disabled, and dropped stays at
                    // MaxValue until the job has been dropped.
                    var timer = new System.Windows.Forms.Timer { Interval = 200 }; bool tried = false; DateTime dropped = DateTime.MaxValue;
                    timer.Tick += (s, e) => {
                        // Confirms the installation, then closes the error message; the button is
                        // off until the attempt has failed.
                        foreach (Form dialog in Application.OpenForms.Cast<Form>().Where(f => f != form).ToArray()) dialog.DialogResult = DialogResult.OK;
                        // While the button is off, the install attempt is still running.
                        if (!install.Enabled) { tried = true; return; }
                        // Until the button has gone off once, the click has not taken effect yet.
                        if (!tried) return;
                        // The first tick after the failure drops a job for a printer that is not
                        // shared. That job is acknowledged as failed without printing, which is
                        // enough to show the connector is still receiving.
                        if (dropped == DateTime.MaxValue) { dropped = DateTime.Now; shop.Drop("dopo-aggiornamento", Json.Hash("Altra stampante"), PrintingTests.Label); return; }
                        // The timer waits up to 15 s from the drop for an acknowledgement to
                        // arrive.
                        if (shop.Acks().Length == 0 && DateTime.Now - dropped < TimeSpan.FromSeconds(15)) return;
                        // Exactly one acknowledgement means the connector kept receiving after the
                        // failed install.
                        timer.Stop(); received = shop.Acks().Length == 1;
                        // Closing should hide the form rather than dispose it, so it must be
                        // neither disposed nor visible.
                        form.Close(); hidden = !form.IsDisposed && !form.Visible;
                        // ExitThread ends Application.Run, which the hidden form alone would keep
                        // running.
                        Application.ExitThread();
                    };
                    // Once the form is shown, it clicks Impostazioni, then Installa aggiornamento,
                    // then starts polling.
                    form.Shown += (s, e) => { Find(form, "Impostazioni").PerformClick(); install.PerformClick(); timer.Start(); };
                    Application.Run(form);
                });
                // WinForms needs an STA thread, and a Join that does not finish within 90 s fails
                // the test as hung.
                ui.SetApartmentState(ApartmentState.STA); ui.Start();
                Assert.True(ui.Join(90000));
                Assert.True(received); Assert.True(hidden);
            }
        }
    }
}
