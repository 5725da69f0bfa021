/*
 * Describes one approved installer by its https address, byte count and SHA-256 hex digest, then
 * streams that address into a new file. The constructor rejects a bad description, so Download and
 * Verify can rely on a size of 1 to 268,435,456 bytes and a 64-digit hex digest. Download checks
 * the response, caps the size per chunk and verifies the still-open file. Verify can also run on a
 * reopened file.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

internal sealed class SetupArtifact {
  internal readonly Uri Url;
  internal readonly long Size;
  internal readonly string Sha256;
  internal SetupArtifact(string url, long size, string sha256) {
    Uri uri;
    // Throws if the address is not absolute https, has credentials, a query, a fragment or a
    // non-default port, if the size falls outside 1 to 256L << 20, or if the digest is not exactly
    // 64 hex digits; \A and \z anchor the whole string, so a trailing newline fails.
    if (!Uri.TryCreate(url, UriKind.Absolute, out uri) || uri.Scheme != "https" ||
      !string.IsNullOrEmpty(uri.UserInfo) || !string.IsNullOrEmpty(uri.Query) ||
      !string.IsNullOrEmpty(uri.Fragment) || !uri.IsDefaultPort || size < 1 ||
      size > (256L << 20) || sha256 == null || !Regex.IsMatch(sha256, @"\A[0-9a-fA-F]{64}\z"))
      throw new InvalidDataException("Invalid installer specification.");
    Url = uri; Size = size; Sha256 = sha256;
  }
}

internal static class SetupDownload {
  internal static HttpClient Client() {
    var handler = new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false,
      AutomaticDecompression = System.Net.DecompressionMethods.None };
    return new HttpClient(handler) { Timeout = TimeSpan.FromMinutes(10) };
  }

  internal static void Verify(Stream input, SetupArtifact artifact) {
    if (input.Length != artifact.Size) throw new InvalidDataException("Installer length differs.");
    input.Position = 0;
    using (var sha = SHA256.Create()) {
      string observed = BitConverter.ToString(sha.ComputeHash(input)).Replace("-", "");
      if (!string.Equals(observed, artifact.Sha256, StringComparison.OrdinalIgnoreCase))
        throw new InvalidDataException("Installer integrity verification failed.");
    }
    input.Position = 0;
  }

  internal static async Task Download(HttpClient client, SetupArtifact artifact, string path,
      IProgress<int> progress, CancellationToken ct) {
    // created keeps cleanup from deleting a file that already existed when CreateNew threw;
    // complete spares a fully verified file.
    bool complete = false;
    bool created = false;
    try {
      using (var request = new HttpRequestMessage(HttpMethod.Get, artifact.Url))
      using (HttpResponseMessage response = await client
        .SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false)) {
        if (response.StatusCode != System.Net.HttpStatusCode.OK) throw new InvalidDataException("Download unavailable; please retry later.");
        if (response.Content.Headers.ContentLength.HasValue &&
            response.Content.Headers.ContentLength.Value != artifact.Size)
          throw new InvalidDataException("Unexpected installer download length.");
        using (Stream input = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
        using (var output = new FileStream(path, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None)) {
          created = true;
          long total = 0;
          var chunk = new byte[65536];
          int count;
          while ((count = await input.ReadAsync(chunk, 0, chunk.Length, ct).ConfigureAwait(false)) > 0) {
            ct.ThrowIfCancellationRequested();
            total += count;
            if (total > artifact.Size) throw new InvalidDataException("Installer download exceeds its approved size.");
            await output.WriteAsync(chunk, 0, count, ct).ConfigureAwait(false);
            // Progress stays at 99 until verification passes; for example, 150,000 of 200,000
            // bytes reports 15,000,000 / 200,000 = 75.
            if (progress != null) progress.Report((int)Math.Min(99, total * 100 / artifact.Size));
          }
          await output.FlushAsync(ct).ConfigureAwait(false);
          ct.ThrowIfCancellationRequested();
          // Hashing the same handle before it closes means the checked bytes are the written
          // bytes; a short download fails the length check here.
          Verify(output, artifact);
        }
        ct.ThrowIfCancellationRequested();
        complete = true;
        if (progress != null) progress.Report(100);
      }
    } finally {
      // Deletion errors are swallowed, so the original exception or cancellation still propagates.
      if (created && !complete) { try { File.Delete(path); } catch (IOException) { } catch (UnauthorizedAccessException) { } }
    }
  }
}
