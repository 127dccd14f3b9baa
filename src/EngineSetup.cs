/*
 * Downloads a runtime archive and a model file into a uniquely named staging folder and checks
 * each against a fixed byte count and SHA-256. It then extracts a filtered set of archive entries
 * and writes a marker file. The staging folder replaces Root in one move, so Ready, which needs
 * the marker, model and server together, sees either a complete install or none.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

static class EngineSetup
{
    const string RuntimeUrl = "https://github.com/ggml-org/llama.cpp/releases/download/b10969/llama-b10969-bin-win-cpu-x64.zip";
    const string ModelUrl = "https://huggingface.co/bartowski/SmolLM2-360M-Instruct-GGUF/resolve/7be6f65f1db715fe5dc5a4634c0d459b4eed42ec/SmolLM2-360M-Instruct-Q4_K_M.gguf";
    public static readonly string Root = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "CrewEvo", "engine-b10969-smollm2-360m");

    public static bool Ready
    {
        get
        {
            return File.Exists(Path.Combine(Root, "verified.txt")) &&
                File.Exists(Path.Combine(Root, "model.gguf")) &&
                File.Exists(Path.Combine(Root, "runtime", "llama-server.exe"));
        }
    }

    public static async Task Install(Action<string> progress, CancellationToken cancel)
    {
        // Nothing is downloaded again while all three files exist.
        if (Ready) return;
        // The GUID suffix keeps the staging folder unique, so FileMode.CreateNew in Download does
        // not meet a leftover file.
        string temp = Root + ".partial-" + Guid.NewGuid().ToString("N");
        Directory.CreateDirectory(temp);
        try
        {
            await Download(RuntimeUrl, Path.Combine(temp, "runtime.zip"), 18428867, "44b1b36b767046974da12ae73f487d0d904f011dde5ba8935d5f32a979f4a643", progress, cancel);
            await Download(ModelUrl, Path.Combine(temp, "model.gguf"), 270590880, "2fa3f013dcdd7b99f9b237717fa0b12d75bbb89984cc1274be1471a465bac9c2", progress, cancel);
            string runtime = Path.Combine(temp, "runtime");
            Directory.CreateDirectory(runtime);
            using (ZipArchive archive = ZipFile.OpenRead(Path.Combine(temp, "runtime.zip")))
            {
                long total = 0;
                foreach (ZipArchiveEntry entry in archive.Entries)
                {
                    cancel.ThrowIfCancellationRequested();
                    // FullName differs from Name for any entry inside a folder, so only entries at
                    // the archive root pass; separators and colons are refused too.
                    if (entry.FullName != entry.Name || entry.Name.IndexOfAny(new char[] { '/', '\\', ':' }) >= 0)
                        throw new IOException("Unexpected archive path");
                    // The cap sums the declared length of every entry, including those that are
                    // not extracted.
                    total += entry.Length;
                    if (total > 250000000L) throw new IOException("Archive too large");
                    // This ExtractToFile overload does not overwrite, so two entries with the same
                    // name throw.
                    if (entry.Name.EndsWith(".dll", StringComparison.OrdinalIgnoreCase) || entry.Name == "llama-server.exe" || entry.Name.StartsWith("LICENSE"))
                        entry.ExtractToFile(Path.Combine(runtime, entry.Name));
                }
            }
            File.Delete(Path.Combine(temp, "runtime.zip"));
            // The marker is written only after both downloads and the extraction succeed.
            File.WriteAllText(Path.Combine(temp, "verified.txt"),
                "llama.cpp b10969 CPU, upstream MIT; SmolLM2-360M-Instruct Q4_K_M Apache-2.0.\n"
                + "Runtime: " + RuntimeUrl + "\nModel: " + ModelUrl);
            // A late cancellation stops here, before the existing install is touched.
            cancel.ThrowIfCancellationRequested();
            // An earlier install is renamed aside rather than deleted.
            if (Directory.Exists(Root)) Directory.Move(Root, Root + ".previous-" + Guid.NewGuid().ToString("N"));
            Directory.Move(temp, Root);
            progress("Local engine downloaded and verified. No inference has run yet.");
        }
        finally
        {
            // After a successful move the staging folder is gone, so this removes only what a
            // failure or cancellation left.
            if (Directory.Exists(temp)) Directory.Delete(temp, true);
        }
    }

    static async Task Download(string url, string path, long expectedBytes, string expectedHash,
        Action<string> progress, CancellationToken cancel)
    {
        using (CancellationTokenSource linked = CancellationTokenSource.CreateLinkedTokenSource(cancel))
        {
            // Mirrors can stall without closing the connection; bound the entire
            // operation so setup cannot hang forever on one request.
            linked.CancelAfter(TimeSpan.FromMinutes(15));
            cancel = linked.Token;
            using (HttpClient http = new HttpClient() { Timeout = TimeSpan.FromMinutes(15) })
            using (HttpResponseMessage response = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancel))
            {
                response.EnsureSuccessStatusCode();
                // The scheme is read from the final request, so a redirect to a non-HTTPS address
                // is refused.
                if (response.RequestMessage.RequestUri.Scheme != "https")
                    throw new IOException("Secure download required");
                using (Stream input = await response.Content.ReadAsStreamAsync())
                using (FileStream output = new FileStream(path, FileMode.CreateNew, FileAccess.Write))
                {
                    byte[] buffer = new byte[65536];
                    long total = 0, nextReport = 0;
                    int read;
                    while ((read = await input.ReadAsync(buffer, 0, buffer.Length, cancel)) > 0)
                    {
                        total += read;
                        // Checking each chunk stops an oversized body as soon as it passes the
                        // expected size.
                        if (total > expectedBytes) throw new IOException("Unexpected download size");
                        await output.WriteAsync(buffer, 0, read, cancel);
                        // nextReport starts at 0, so the first chunk always reports, e.g. 65,536
                        // of 18,428,867 bytes shows 0% · 0 MB; later reports follow every
                        // 2,000,000 bytes.
                        if (total >= nextReport)
                        {
                            progress("Downloading local engine: " + (total * 100 / expectedBytes).ToString()
                                + "% · " + (total / 1000000).ToString() + " MB");
                            nextReport = total + 2000000;
                        }
                    }
                    if (total != expectedBytes) throw new IOException("Incomplete download");
                }
            }
            // The hash is read back from disk after the write stream is closed.
            using (FileStream input = File.OpenRead(path))
            using (SHA256 sha = SHA256.Create())
            {
                string hash = BitConverter.ToString(sha.ComputeHash(input)).Replace("-", "").ToLowerInvariant();
                if (hash != expectedHash) throw new IOException("Download verification failed");
            }
        }
    }
}
