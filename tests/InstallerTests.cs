/*
 * The rules that Download and install rests on: what SetupArtifact accepts as an approved
 * installer.
 */
using System.IO;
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
