/*
 * Drives the dialog as a user does: Main opens it on a UI thread, and each step runs on that thread
 * through Invoke. Needs a display (Xvfb).
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public sealed class DialogTests {
  // Mono's Windows Forms posts every await's continuation to the first UI thread, so all dialogs
  // run one after another on one UI thread.
  static readonly BlockingCollection<Action> Runs = new BlockingCollection<Action>();
  static DialogTests() {
    var ui = new Thread(() => { foreach (var run in Runs.GetConsumingEnumerable()) run(); }) { IsBackground = true };
    ui.SetApartmentState(ApartmentState.STA); ui.Start();
  }

  sealed class Dialog {
    internal readonly WebSetup Form; readonly ManualResetEventSlim ended = new ManualResetEventSlim();
    internal Dialog() {
      Runs.Add(() => { typeof(WebSetup).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null); ended.Set(); });
      Until(() => Application.OpenForms.Count > 0 && Application.OpenForms[0].Visible);
      Form = (WebSetup)Application.OpenForms[0];
    }
    internal bool Ended() { return ended.Wait(TimeSpan.FromSeconds(30)); }
    internal T Do<T>(Func<T> step) { return (T)Form.Invoke(step); }
    internal void Do(Action step) { Form.Invoke(step); }
    internal Button Button(string text) { return Do(() => Form.Controls.OfType<Button>().Single(b => b.Text == text)); }
    internal string Status { get { return Do(() => Form.Controls[1].Text); } }
    internal Button Start { get { return Do(() => (Button)Form.Controls[3]); } }
    internal void Close() { Do(() => Button("Close").PerformClick()); Assert.True(Ended()); }
  }

  static void Until(Func<bool> done) {
    for (var end = DateTime.Now.AddSeconds(30); !done(); Thread.Sleep(50))
      Assert.True(DateTime.Now < end, "timed out");
  }

  [Fact] public void StartOpensTheFixedDialog() {
    var dialog = new Dialog();
    Assert.Equal("ElviFen — Web setup", dialog.Do(() => dialog.Form.Text));
    Assert.Equal("Install ElviFen", dialog.Do(() => dialog.Form.Controls[0].Text));
    Assert.StartsWith("Downloads and verifies the approved installer", dialog.Status);
    Assert.Equal(0, dialog.Do(() => dialog.Form.Controls.OfType<ProgressBar>().Single().Value));
    Assert.True(dialog.Do(() => dialog.Button("Download and install").Enabled));
    dialog.Close();
  }

  [Fact] public void CloseWhenIdleClosesTheDialog() {
    new Dialog().Close();
    var again = new Dialog();
    again.Do(() => again.Form.Close());
    Assert.True(again.Ended());
  }

  // Needs ./run.sh's stand-in host and setting; SETUP_EXIT tells the stand-in installer how to end.
  [Fact] public void DownloadAndInstallReportsHowSetupEnded() {
    var dialog = new Dialog();
    foreach (var run in new[] { Tuple.Create("0", "Setup completed."), Tuple.Create("3", "Setup closed without completing.") }) {
      Environment.SetEnvironmentVariable("SETUP_EXIT", run.Item1);
      dialog.Do(() => dialog.Start.PerformClick());
      Until(() => dialog.Status.StartsWith(run.Item2));
      Assert.Equal("Download again", dialog.Do(() => dialog.Start.Text));
    }
    Environment.SetEnvironmentVariable("SETUP_EXIT", null);
    Assert.Empty(Directory.GetDirectories(Path.GetTempPath(), "ElviFen-WebSetup-*")
      .SelectMany(folder => Directory.GetFiles(folder, "ElviFen-Setup.exe")));
    dialog.Close();
  }

  // Serves a copy of the stand-in installer with one byte changed, so its digest differs.
  [Fact] public void ABadDownloadIsRefused() {
    string served = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "www", "ElviFen-Setup.exe");
    byte[] bytes = File.ReadAllBytes(served), changed = (byte[])bytes.Clone();
    changed[changed.Length - 1] ^= 1; File.WriteAllBytes(served, changed);
    try {
      var dialog = new Dialog();
      dialog.Do(() => dialog.Start.PerformClick());
      Until(() => dialog.Status.StartsWith("Setup could not complete safely."));
      Assert.Equal("Retry", dialog.Do(() => dialog.Start.Text));
      dialog.Close();
    } finally { File.WriteAllBytes(served, bytes); }
  }

  // Both requests come before the download's first await returns, so they find it busy.
  [Fact] public void CancelOrCloseDuringADownloadCancelsIt() {
    var dialog = new Dialog();
    foreach (Action request in new Action[] { () => dialog.Button("Cancel").PerformClick(), () => dialog.Form.Close() }) {
      dialog.Do(() => { dialog.Start.PerformClick(); request(); });
      Until(() => dialog.Do(() => dialog.Start.Enabled));
      Assert.Equal("Cancelled safely. Click Retry when ready.", dialog.Status);
      Assert.Equal("Retry", dialog.Do(() => dialog.Start.Text));
    }
    Assert.True(dialog.Do(() => dialog.Form.Visible));
    dialog.Close();
  }
}
