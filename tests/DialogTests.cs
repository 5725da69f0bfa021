/*
 * Drives the dialog as a user does: Main opens it on a UI thread of its own, and each step runs on
 * that thread through Invoke. Needs a display (Xvfb).
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public sealed class DialogTests {
  sealed class Dialog {
    internal readonly Thread Ui; internal readonly WebSetup Form;
    internal Dialog() {
      Ui = new Thread(() => typeof(WebSetup).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null));
      Ui.IsBackground = true; Ui.SetApartmentState(ApartmentState.STA); Ui.Start();
      Until(() => Application.OpenForms.Count > 0 && Application.OpenForms[0].Visible);
      Form = (WebSetup)Application.OpenForms[0];
    }
    internal T Do<T>(Func<T> step) { return (T)Form.Invoke(step); }
    internal void Do(Action step) { Form.Invoke(step); }
    internal Button Button(string text) { return Do(() => Form.Controls.OfType<Button>().Single(b => b.Text == text)); }
    internal string Status { get { return Do(() => Form.Controls[1].Text); } }
    internal Button Start { get { return Do(() => (Button)Form.Controls[3]); } }
    internal void Close() { Do(() => Button("Close").PerformClick()); Assert.True(Ui.Join(TimeSpan.FromSeconds(30))); }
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
    var dialog = new Dialog();
    dialog.Do(() => dialog.Button("Close").PerformClick());
    Assert.True(dialog.Ui.Join(TimeSpan.FromSeconds(30)));
    var again = new Dialog();
    again.Do(() => again.Form.Close());
    Assert.True(again.Ui.Join(TimeSpan.FromSeconds(30)));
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
}
