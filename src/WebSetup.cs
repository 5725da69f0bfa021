/*
 * A fixed dialog runs one install attempt at a time. Install makes a unique temporary folder,
 * downloads and verifies the artifact from ReleaseSpec, and marks the file as downloaded. It
 * verifies the file again, launches it and waits for it to exit. busy and installing are shared
 * with the Close button and the FormClosing handler. Together they decide whether a close request
 * cancels the download, is ignored during setup, or closes the form.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

internal sealed class WebSetup : Form {
  private readonly Label status; private readonly ProgressBar progress;
  private readonly Button start; private readonly Button cancel;
  /// <summary>
  /// Install creates cancellation for each attempt and disposes of it in its finally block; the
  /// handlers touch it only while busy is true.
  /// </summary>
  private CancellationTokenSource cancellation; private bool busy; private bool installing;

  internal WebSetup() {
    Text = "ElviFen — Web setup"; ClientSize = new Size(580, 270);
    FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false;
    StartPosition = FormStartPosition.CenterScreen; BackColor = Color.FromArgb(23, 28, 35);
    ForeColor = Color.FromArgb(233, 229, 223); Font = new Font("Segoe UI", 10F);
    Controls.Add(new Label { Text = "Install ElviFen", Left = 24, Top = 24, Width = 535,
      Height = 36, Font = new Font("Segoe UI", 19F) });
    status = new Label(); status.SetBounds(26, 78, 530, 64); status.Text =
      "Downloads and verifies the approved installer, then opens setup.\r\n" +
      "Your launcher account and access key are used after installation.";
    Controls.Add(status);
    progress = new ProgressBar(); progress.SetBounds(27, 150, 526, 22); Controls.Add(progress);
    start = new Button { Text = "Download and install",
      BackColor = Color.FromArgb(229, 172, 67), ForeColor = Color.Black };
    start.SetBounds(27, 197, 220, 38);
    cancel = new Button { Text = "Close" }; cancel.SetBounds(433, 197, 120, 38);
    Controls.Add(start); Controls.Add(cancel);
    start.Click += async (sender, e) => { await Install(); };
    // While setup runs, Cancel does nothing, because the wait for the launched installer does not
    // observe the token.
    cancel.Click += (sender, e) => { if (busy) { if (!installing) cancellation.Cancel(); } else Close(); };
    // Closing is refused while busy; during a download it only requests cancellation, so the user
    // closes again after Install finishes.
    FormClosing += (sender, e) => { if (busy) { e.Cancel = true; if (!installing) cancellation.Cancel(); } };
  }

  private async Task Install() {
    busy = true; installing = false; start.Enabled = false; cancel.Text = "Cancel";
    // The source cancels itself after ten minutes, so a stalled download ends as an
    // OperationCanceledException and is reported as cancelled.
    progress.Value = 0; cancellation = new CancellationTokenSource(TimeSpan.FromMinutes(10));
    string temporary = Path.Combine(Path.GetTempPath(), "ElviFen-WebSetup-" + Guid.NewGuid().ToString("N"));
    string setup = Path.Combine(temporary, "ElviFen-Setup.exe");
    try {
      Directory.CreateDirectory(temporary);
      status.Text = "Downloading installer…";
      using (HttpClient client = SetupDownload.Client())
        await SetupDownload.Download(client, ReleaseSpec.Artifact, setup,
          new Progress<int>(delegate(int value) { progress.Value = value; }), cancellation.Token);
      cancellation.Token.ThrowIfCancellationRequested();
      var markOfTheWeb = "[ZoneTransfer]\r\nZoneId=3\r\nHostUrl=" + ReleaseSpec.Artifact.Url.AbsoluteUri + "\r\n";
      // Writes the Zone.Identifier alternate data stream with the download address, so Windows
      // treats the file as coming from the internet.
      File.WriteAllText(setup + ":Zone.Identifier", markOfTheWeb);
      // Held open with FileShare.Read until setup exits, so no other handle can write the file
      // between this second verification and the launch.
      using (var input = new FileStream(setup, FileMode.Open, FileAccess.Read, FileShare.Read)) {
        SetupDownload.Verify(input, ReleaseSpec.Artifact); cancellation.Token.ThrowIfCancellationRequested();
        installing = true; cancel.Enabled = false; status.Text = "Verified. Finish or cancel the setup window to continue.";
        var information = new ProcessStartInfo { FileName = setup, WorkingDirectory = temporary, UseShellExecute = true };
        using (var child = Process.Start(information)) {
          if (child == null) throw new IOException("Setup did not start.");
          // Waiting on a pool thread keeps the form responsive; the continuation returns to the UI
          // thread to update the status text.
          await Task.Run(() => child.WaitForExit());
          status.Text = child.ExitCode == 0 ? "Setup completed. Open ElviFen from your Start menu." :
            "Setup closed without completing. You can retry when ready.";
        }
      }
      start.Text = "Download again";
    } catch (OperationCanceledException) { status.Text = "Cancelled safely. Click Retry when ready."; start.Text = "Retry"; }
    catch (Exception) {
      status.Text = "Setup could not complete safely. Check your connection and retry. If it repeats, contact the owner.";
      start.Text = "Retry";
    } finally {
      // Directory.Delete is not recursive, so the folder goes only once the installer file is
      // gone.
      try { if (File.Exists(setup)) File.Delete(setup); if (Directory.Exists(temporary)) Directory.Delete(temporary, false); }
      catch (IOException) { } catch (UnauthorizedAccessException) { }
      busy = false; installing = false; start.Enabled = true; cancel.Enabled = true; cancel.Text = "Close";
      cancellation.Dispose();
    }
  }

  [STAThread] private static void Main() {
    // On .NET Framework this setting governs HttpClient connections, which then use TLS 1.2.
    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
    Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false);
    Application.Run(new WebSetup());
  }
}

internal static class ReleaseSpec {
  // WEBSETUP_URL, WEBSETUP_SIZE and WEBSETUP_SHA256 point the dialog at another host, such as the
  // stand-in on this machine; SetupArtifact still checks what they give.
  internal static readonly SetupArtifact Artifact = new SetupArtifact(
    Setting("WEBSETUP_URL", "https://install.example/installers/launcher-0.2.11-0f26a8c740ab.exe"),
    long.Parse(Setting("WEBSETUP_SIZE", "92063240")),
    Setting("WEBSETUP_SHA256", "0F26A8C740AB6C5AE7DC423D6911E2D35D34CE376F189764C39C962F416BC018"));
  private static string Setting(string name, string given) { return Environment.GetEnvironmentVariable(name) ?? given; }
}
