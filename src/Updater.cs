/*
 * Installs signed releases of a client folder from an HTTPS origin and rolls back half-finished
 * installs. Update fetches a size-capped manifest and signature, checks them, and compares them
 * with the copy stored in the installed client. It then builds a candidate folder, reusing local
 * files that match and downloading the rest in parallel. Last, it swaps candidate into place
 * behind a pending marker that Recover uses to undo an interrupted swap. The root, client,
 * candidate and previous paths are the state all methods share.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;

namespace CyreVik.Launcher;

public sealed class Updater : IDisposable
{
    readonly string root;
    readonly string key;
    readonly string channel;
    readonly HttpClient http;
    readonly Uri origin;
    /// <summary>
    /// The default handler does not follow redirects, so a 3xx answer reaches FetchBounded and the
    /// download loop as a non-OK status and is rejected; it also turns off cookies and
    /// decompression.
    /// </summary>
    public Updater(string root, string key, Uri origin, string channel = "client") : this(root, key, origin, new HttpClientHandler { AllowAutoRedirect = false,AutomaticDecompression = DecompressionMethods.None, UseCookies = false, MaxConnectionsPerServer = 8 }, channel) { }
    internal Updater(string root, string key, Uri origin, HttpMessageHandler handler, string channel = "client") {
        // The origin must be plain https on port 443 with no user info, query or fragment;
        // anything else fails here, before any folder is created.
        if (origin.Scheme != "https" || origin.Port != 443 || !string.IsNullOrEmpty(origin.UserInfo) || origin.Query != "" || origin.Fragment != "") throw new ArgumentException("Atualizações exigem HTTPS.");
        this.root = Path.GetFullPath(root);
        this.key = key;
        this.origin = origin;
        this.channel = channel;
        Policy.NoLinks(this.root);
        Directory.CreateDirectory(this.root);
        http = new(handler) { Timeout = TimeSpan.FromMinutes(30) };
    }
    /// <summary>
    /// FileShare.None makes any second open of update.lock fail while the returned stream stays
    /// open, so the caller must hold it for the whole update.
    /// </summary>
    public FileStream Lock() { Policy.NoLinks(Path.Combine(root, "update.lock")); return new(Path.Combine(root, "update.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
    public string Client => Path.Combine(root, "client");
    string Candidate => Path.Combine(root, "candidate");
    string Previous => Path.Combine(root, "previous");

    /// <summary>
    /// Runs only when the pending marker survived a swap. If previous exists, it replaces client.
    /// If neither previous nor candidate exists, the swap had no old client to keep, so the new
    /// client is removed. In every other case client is left as it is.
    /// </summary>
    public void Recover() {
        Policy.NoLinks(root); Policy.NoLinks(Client); Policy.NoLinks(Candidate); Policy.NoLinks(Previous); Policy.NoLinks(Path.Combine(root,"pending"));
        if (!File.Exists(Path.Combine(root, "pending"))) return;
        if (Directory.Exists(Previous)) { RemoveTree(Client); Directory.Move(Previous, Client); }
        else if (!Directory.Exists(Candidate)) RemoveTree(Client);
        File.Delete(Path.Combine(root, "pending"));
    }
    void RemoveTree(string path) {
        // Deletion is limited to the three working folders; any other path throws before anything
        // is removed.
        if (path != Client && path != Candidate && path != Previous) throw new IOException("Pasta inesperada.");
        if (!Directory.Exists(path)) return;
        Policy.NoLinks(path);
        // The enumeration runs to the end so that any exception it raises stops the method before
        // the recursive delete.
        foreach (string _ in Policy.SafeEntries(path)) { }
        Directory.Delete(path, true);
    }
    async Task<byte[]> FetchBounded(Uri url, int max, CancellationToken ct) {
        // The linked source adds a 60-second limit on top of the caller's token for the whole
        // request, body included.
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct); deadline.CancelAfter(TimeSpan.FromSeconds(60)); ct = deadline.Token;
        using HttpResponseMessage response = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct);
        if (response.StatusCode != HttpStatusCode.OK) throw new IOException("Servidor de atualização indisponível: " + (int)response.StatusCode);
        // A declared Content-Length over the limit is rejected early, but the loop below still
        // counts the bytes, because the header can be absent.
        if (response.Content.Headers.ContentLength > max) throw new IOException("Resposta acima do limite.");
        using Stream input = await response.Content.ReadAsStreamAsync(ct);
        using MemoryStream output = new(); byte[] buffer = new byte[81920]; int n;
        while ((n = await input.ReadAsync(buffer, ct)) > 0) {
            if (output.Length + n > max) throw new IOException("Resposta acima do limite.");
            output.Write(buffer, 0, n);
        }
        return output.ToArray();
    }
    /// <summary>
    /// Percent runs from 1 to 100: 1 at the start, 2 to 95 while checking or fetching files, and
    /// 100 when done.
    /// </summary>
    public async Task<Release> Update(Action<string> progress, CancellationToken ct, Action<int>? percent = null) {
        percent?.Invoke(1);
        Recover();
        progress("Validando a assinatura da atualização…");
        byte[] payload = await FetchBounded(new Uri(origin, "manifest.json"), Policy.MaxManifest, ct);
        byte[] signature = await FetchBounded(new Uri(origin, "manifest.sig"), SigningTrust.MaxSignature, ct);
        Release release = Policy.Verify(payload, signature, key, DateTimeOffset.UtcNow);
        if (release.Channel != channel) throw new CryptographicException("Publicação pertence a outro canal.");
        if (channel == "launcher" && (release.Files.Count != 1 || release.ClientExe != "CyreVikLauncher.exe")) throw new InvalidDataException("Pacote de launcher inesperado.");
        string installed = Path.Combine(Client, ".release.json");
        Policy.NoLinks(installed); Policy.NoLinks(Path.Combine(Client, ".release.sig"));
        if (File.Exists(installed)) {
            byte[] installedPayload = Policy.ReadBounded(installed, Policy.MaxManifest);
            byte[] installedSignature = Policy.ReadBounded(Path.Combine(Client, ".release.sig"), SigningTrust.MaxSignature);
            SigningTrust.Verify(installedPayload, installedSignature, key);
            Release current = JsonSerializer.Deserialize<Release>(installedPayload)!;
            // A lower sequence is refused. An equal sequence is accepted only if the payload bytes
            // are identical to the installed ones.
            if (release.Sequence < current.Sequence || release.Sequence == current.Sequence && !payload.AsSpan().SequenceEqual(installedPayload)) throw new CryptographicException("Atualização antiga ou conflitante bloqueada.");
            // Tree progress is scaled into 1..95; for example, a reported 50 becomes 1 + 4700/100
            // = 48.
            if (payload.AsSpan().SequenceEqual(installedPayload) && Policy.MatchesTree(Client, release, ct, value=> percent?.Invoke(1 + value * 94 / 100))) {
                percent?.Invoke(100);
                progress("Arquivos verificados. Pronto para jogar.");
                return release;
            }
        }
        // Paths starting with a dot are refused because .release.json and .release.sig are written
        // into the candidate root.
        if (release.Files.Any(f => f.Path.StartsWith('.'))) throw new InvalidDataException("Caminho interno reservado.");
        // Leftovers from an earlier failed run are cleared so that the copy and the CreateNew
        // below start from empty folders.
        RemoveTree(Candidate); RemoveTree(Previous); Directory.CreateDirectory(Candidate);
        try {
            int index = 0; int completed = 0; int lastPercent = 1; object progressLock = new();
            await Parallel.ForEachAsync(release.Files, new ParallelOptions { MaxDegreeOfParallelism = 8, CancellationToken = ct }, async (f, token) => {
                using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
                deadline.CancelAfter(TimeSpan.FromMinutes(10));
                token = deadline.Token;
                token.ThrowIfCancellationRequested();
                progress($"Verificando {Interlocked.Increment(ref index)}/{release.Files.Count}: {f.Path}");
                string dest = Policy.Local(Candidate, f.Path); Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
                string current = Policy.Local(Client, f.Path);
                // A matching file in the current client is copied instead of downloaded.
                if (Policy.Matches(current, f)) File.Copy(current, dest);
                else {
                    using HttpResponseMessage response = await http.GetAsync(Policy.AssetUrl(origin,f), HttpCompletionOption.ResponseHeadersRead, token);
                    // A Content-Length, when sent, must equal the signed size; the loop also caps
                    // the received bytes, because the header is optional.
                    if (response.StatusCode != HttpStatusCode.OK || response.Content.Headers.ContentLength is { } given && given != f.Size) throw new IOException("Download inválido: " + f.Path);
                    using Stream input = await response.Content.ReadAsStreamAsync(token);
                    using FileStream output = new(dest, FileMode.CreateNew, FileAccess.Write, FileShare.None);
                    byte[] buffer = new byte[81920]; long received = 0; int n;
                    while ((n = await input.ReadAsync(buffer, token)) > 0) {
                        received += n;
                        if (received > f.Size) throw new IOException("Download excedeu o tamanho assinado.");
                        await output.WriteAsync(buffer.AsMemory(0, n), token);
                    }
                    // Flush(true) writes the bytes to disk before the hash check and the later
                    // folder swap.
                    output.Flush(true);
                }
                // Every file, whether copied or downloaded, is checked again at its new place.
                if (!Policy.Matches(dest,f)) throw new CryptographicException("Arquivo corrompido: " + f.Path);
                lock (progressLock) {
                    // With 10 files, the third one done gives 1 + 3*94/10 = 29; lastPercent keeps
                    // reports rising even when threads finish out of order.
                    int value = 1 + (++completed) * 94 / release.Files.Count;
                    if (value > lastPercent) { lastPercent = value; percent?.Invoke(value); }
                }
            });
            File.WriteAllBytes(Path.Combine(Candidate,".release.json"), payload);
            File.WriteAllBytes(Path.Combine(Candidate,".release.sig"), signature);
            ct.ThrowIfCancellationRequested();
            // The marker is written and flushed before the two moves, so a crash between them
            // leaves it for Recover to act on.
            using (FileStream marker = new(Path.Combine(root, "pending"), FileMode.Create, FileAccess.Write, FileShare.None)) { marker.WriteByte(1); marker.Flush(true); }
            if (Directory.Exists(Client)) Directory.Move(Client, Previous);
            Directory.Move(Candidate, Client);
            // The marker is removed only after candidate has become client.
            File.Delete(Path.Combine(root, "pending"));
            percent?.Invoke(100);
            progress("Atualização verificada. Pronto para jogar.");
            return release;
        } catch { Recover(); throw; }
    }
    public void Dispose() { http.Dispose(); }
}
