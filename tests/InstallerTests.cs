/*
 * The rules that Download and install rests on: what SetupArtifact accepts as an approved
 * installer, and what Download and Verify refuse.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

public sealed class InstallerTests {
  const string Digest = "0F26A8C740AB6C5AE7DC423D6911E2D35D34CE376F189764C39C962F416BC018";

  [Fact] public void SetupArtifactAcceptsOnlyAnApprovedDescription() {
    Assert.Equal("https", ReleaseSpec.Artifact.Url.Scheme);
    Assert.Equal(256L << 20, new SetupArtifact("https://install.example/a.exe", 256L << 20, Digest.ToLowerInvariant()).Size);
    foreach (var bad in new[] { "http://install.example/a.exe", "installers/a.exe", "https://user:key@install.example/a.exe",
        "https://install.example/a.exe?v=2", "https://install.example/a.exe#top", "https://install.example:8443/a.exe", null })
      Assert.Throws<InvalidDataException>(() => new SetupArtifact(bad, 1, Digest));
    foreach (long size in new[] { 0, -1, (256L << 20) + 1 })
      Assert.Throws<InvalidDataException>(() => new SetupArtifact("https://install.example/a.exe", size, Digest));
    foreach (var digest in new[] { Digest.Substring(1), Digest + "0", Digest + "\n", "G" + Digest.Substring(1), null }) {
      var refused = Assert.Throws<InvalidDataException>(() => new SetupArtifact("https://install.example/a.exe", 1, digest));
      Assert.Equal("Invalid installer specification.", refused.Message);
    }
  }
}

public sealed class DownloadTests {
  static readonly byte[] Bytes = { 1, 2, 3, 4 };
  static readonly SetupArtifact Approved = new SetupArtifact("https://install.example/a.exe", 4,
    "9F64A747E1B97F131FABB6B447296C9B6F0201E79FB3C5356E6C77E89B6A806A");

  // Answers every request with the given status and body; an unsized body has no Content-Length.
  sealed class Answer : HttpMessageHandler {
    readonly HttpStatusCode code; readonly Stream body;
    internal Answer(HttpStatusCode code, Stream body) { this.code = code; this.body = body; }
    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct) {
      return Task.FromResult(new HttpResponseMessage(code) { Content = new StreamContent(body) });
    }
  }
  sealed class Unsized : MemoryStream {
    internal Unsized(byte[] bytes) : base(bytes) { }
    public override bool CanSeek { get { return false; } }
  }

  static void Download(HttpStatusCode code, Stream body, string path) {
    SetupDownload.Download(new HttpClient(new Answer(code, body)), Approved, path, null, CancellationToken.None)
      .GetAwaiter().GetResult();
  }

  [Fact] public void DownloadRefusesWhatIsNotTheApprovedInstaller() {
    string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
    var refusals = new[] {
      Tuple.Create(HttpStatusCode.NotFound, (Stream)new MemoryStream(Bytes), "Download unavailable; please retry later."),
      Tuple.Create(HttpStatusCode.OK, (Stream)new MemoryStream(new byte[5]), "Unexpected installer download length."),
      Tuple.Create(HttpStatusCode.OK, (Stream)new Unsized(new byte[5]), "Installer download exceeds its approved size."),
      Tuple.Create(HttpStatusCode.OK, (Stream)new Unsized(new byte[3]), "Installer length differs."),
      Tuple.Create(HttpStatusCode.OK, (Stream)new MemoryStream(new byte[] { 1, 2, 3, 5 }), "Installer integrity verification failed.") };
    foreach (var refusal in refusals) {
      Assert.Equal(refusal.Item3, Assert.Throws<InvalidDataException>(() => Download(refusal.Item1, refusal.Item2, path)).Message);
      Assert.False(File.Exists(path));
    }
    Download(HttpStatusCode.OK, new Unsized(Bytes), path);
    Assert.Equal(Bytes, File.ReadAllBytes(path));
    // A file that was there before is neither overwritten nor deleted.
    Assert.Throws<IOException>(() => Download(HttpStatusCode.OK, new MemoryStream(Bytes), path));
    Assert.Equal(Bytes, File.ReadAllBytes(path));
    File.Delete(path);
  }

  [Fact] public void VerifyRefusesAFileThatDiffers() {
    SetupDownload.Verify(new MemoryStream(Bytes), Approved);
    Assert.Throws<InvalidDataException>(() => SetupDownload.Verify(new MemoryStream(new byte[] { 1, 2, 3, 5 }), Approved));
    Assert.Throws<InvalidDataException>(() => SetupDownload.Verify(new MemoryStream(new byte[] { 1, 2, 3, 4, 5 }), Approved));
  }
}
