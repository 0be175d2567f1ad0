/*
 * Decides whether a signed release manifest, and the installed files it describes, can be trusted.
 * A payload is bounded in size, its signature is checked through SigningTrust, and only then is it
 * deserialized and its fields and paths validated. The path checks confine each relative,
 * forward-slash manifest path to the installation root and reject reparse points anywhere along
 * the way. The installed tree is then walked and compared with the manifest, first for unexpected
 * files and then by size and SHA-256. Download addresses are built from the same hashes.
 */
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace CyreVik.Launcher;

/// <summary>
/// Path is relative and uses '/' separators, Size is in bytes, and Sha256 must be 64 hex characters
/// of either case, as enforced in Validate.
/// </summary>
public sealed record Asset(string Path, long Size, string Sha256);

/// <summary>A signed manifest — files, sizes and SHA256 hashes.</summary>
public sealed record Release(
    long Sequence, string Version, DateTimeOffset Expires,
    string ClientExe, List<Asset> Files, string Channel = "client");

/// <summary>The gate for trusting a release and the files it describes.</summary>
public static class Policy
{
    /// <summary>Cap on a release manifest, to bound the work of parsing an untrusted
    /// payload.</summary>
    public const int MaxManifest = 16 * 1024 * 1024;

    /// <summary>Verify the signature first; only then parse JSON.</summary>
    public static Release Verify(byte[] payload, byte[] signature, string publicPem, DateTimeOffset now)
    {
        // The size cap is checked before any cryptographic or JSON work, so an oversized payload
        // costs nothing to reject.
        if (payload.Length > MaxManifest)
            throw new InvalidDataException("Manifesto excede o limite.");
        SigningTrust.Verify(payload, signature, publicPem, now);
        var r = JsonSerializer.Deserialize<Release>(payload)
                ?? throw new InvalidDataException("Manifesto vazio.");
        // A payload with a valid signature can still carry an expired or malformed release, so the
        // fields are checked after parsing.
        Validate(r, now);
        return r;
    }

    public static void Validate(Release r, DateTimeOffset now)
    {
        // Expires must lie in (now, now + 31 days]. With now at noon on day 0, an expiry at noon
        // on day 31 passes, but one second later fails.
        if (r.Channel is not ("client" or "launcher") ||
            r.Sequence < 1 || string.IsNullOrWhiteSpace(r.Version) ||
            r.Expires <= now || r.Expires > now.AddDays(31) ||
            r.Files == null || r.Files.Count is < 1 or > 100000)
            throw new InvalidDataException("Versão, validade ou quantidade de arquivos inválida.");

        // Paths are deduplicated case-insensitively because the Windows file system treats "A.dll"
        // and "a.dll" as the same file.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        long totalBytes = 0;
        foreach (var f in r.Files)
        {
            if (f is null) throw new InvalidDataException("Entrada de arquivo vazia.");
            CheckPath(f.Path);
            if (f.Path.StartsWith('.')) throw new InvalidDataException("Caminho interno reservado.");
            if (!seen.Add(f.Path) || f.Size is < 0 or > 8L * 1024 * 1024 * 1024 ||
                !Regex.IsMatch(f.Sha256 ?? "", "^[a-fA-F0-9]{64}$"))
                throw new InvalidDataException("Arquivo inválido ou repetido.");
            // checked turns an overflowing sum into an OverflowException instead of a wrapped
            // total that would slip under the 64 GiB limit.
            totalBytes = checked(totalBytes + f.Size);
        }
        // Reject a path that is both a file and an ancestor folder of another path.
        foreach (var path in seen)
        {
            // For "data/maps/x.bin", the prefixes "data" and "data/maps" are looked up, so a file
            // entry "data" or "DATA" is rejected.
            var parts = path.Split('/');
            for (var i = 1; i < parts.Length; i++)
                if (seen.Contains(string.Join('/', parts.Take(i))))
                    throw new InvalidDataException("Conflito entre arquivo e pasta.");
        }
        CheckPath(r.ClientExe);
        // The executable must be one of the listed files, so it is size- and hash-checked like
        // every other file.
        if (!r.ClientExe.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ||
            !seen.Contains(r.ClientExe) || totalBytes > 64L * 1024 * 1024 * 1024)
            throw new InvalidDataException("Executável ou tamanho inválido.");
    }

    public static void CheckPath(string path)
    {
        // A ':' would address an NTFS alternate data stream, which the directory scan never sees.
        if (string.IsNullOrEmpty(path) || path.Length > 220 || path.Contains('\\') ||
            path.Any(c => c < ' ' || @":*?""<>|%".Contains(c)))
            throw new InvalidDataException("Caminho inválido.");
        // Segments ending in '.' or ' ' are refused because Windows trims them, which would let
        // two distinct names reach one file. Device names match with or without an extension, for
        // example "con" or "NUL.txt".
        foreach (var s in path.Split('/'))
            if (s is "" or "." or ".." || s.EndsWith('.') || s.EndsWith(' ') ||
                Regex.IsMatch(s, @"^(CON|CONIN\$|CONOUT\$|PRN|AUX|NUL|COM[0-9¹²³]|LPT[0-9¹²³])($|\.)",
                    RegexOptions.IgnoreCase))
                throw new InvalidDataException("Caminho reservado.");
    }

    public static string Local(string root, string path)
    {
        CheckPath(path);
        var full = Path.GetFullPath(Path.Combine(root, path.Replace('/', Path.DirectorySeparatorChar)));
        // The trailing separator keeps a sibling such as "C:\game2\x" from passing as inside the
        // root "C:\game".
        var prefix = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        if (!full.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Destino fora da instalação.");
        NoLinks(full);
        return full;
    }

    public static void NoLinks(string path)
    {
        // The walk goes from the full path up through each parent until GetDirectoryName returns
        // null at the drive root. Parts that do not exist yet are skipped, so a path for a file
        // not yet written can be checked.
        for (var p = Path.GetFullPath(path); !string.IsNullOrEmpty(p); p = Path.GetDirectoryName(p)!)
            if ((File.Exists(p) || Directory.Exists(p)) &&
                (File.GetAttributes(p) & FileAttributes.ReparsePoint) != 0)
                throw new IOException("Links de sistema não são permitidos na instalação.");
    }

    public static string Hash(string path)
    {
        using var stream = File.OpenRead(path);
        // Convert.ToHexString yields uppercase hex, so comparisons with manifest hashes must
        // ignore case.
        return Convert.ToHexString(SHA256.HashData(stream));
    }

    /// <summary>Reads a local signed record under an explicit cap, rejecting links and
    /// preventing TOCTOU growth from consuming memory inside the updater.</summary>
    public static byte[] ReadBounded(string path, int max)
    {
        NoLinks(path);
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        if (stream.Length > max)
            throw new InvalidDataException("Registro local excede o limite.");
        var bytes = new byte[checked((int)stream.Length)];
        stream.ReadExactly(bytes);
        // A further byte after reading the measured length means the file grew during the read, so
        // the bytes would not be a consistent snapshot.
        if (stream.ReadByte() != -1)
            throw new InvalidDataException("Registro local mudou durante a leitura.");
        return bytes;
    }

    /// <summary>
    /// As an iterator, the body, including the root link check, runs only when enumeration starts.
    /// The 300000 limit counts files and folders across the whole tree.
    /// </summary>
    public static IEnumerable<string> SafeEntries(string root, CancellationToken ct = default)
    {
        NoLinks(root);
        var pending = new Stack<string>();
        pending.Push(root);
        var count = 0;
        while (pending.TryPop(out var folder))
        {
            // Each folder is checked again when popped, since it could have become a link after it
            // was pushed.
            if ((File.GetAttributes(folder) & FileAttributes.ReparsePoint) != 0)
                throw new IOException("Links não são permitidos.");
            foreach (var path in Directory.EnumerateFileSystemEntries(folder))
            {
                ct.ThrowIfCancellationRequested();
                var attr = File.GetAttributes(path);
                if ((attr & FileAttributes.ReparsePoint) != 0)
                    throw new IOException("Links não são permitidos.");
                if (++count > 300000) throw new IOException("Instalação excede o limite de entradas.");
                if ((attr & FileAttributes.Directory) != 0) pending.Push(path);
                yield return path;
            }
        }
    }

    public static bool MatchesTree(string root, Release release,
        CancellationToken ct = default, Action<int>? percent = null)
    {
        NoLinks(root);
        if (!Directory.Exists(root)) return false;
        // The two dot-prefixed names are the local copies of the signed manifest and its
        // signature. Validate refuses dot-prefixed paths in the manifest, so they cannot collide
        // with listed files.
        var expected = new HashSet<string>(release.Files.Select(f => f.Path), StringComparer.OrdinalIgnoreCase)
            {".release.json", ".release.sig"};
        foreach (var e in SafeEntries(root, ct))
        {
            if (!Directory.Exists(e) &&
                !expected.Contains(Path.GetRelativePath(root, e).Replace('\\', '/'))) return false;
        }
        var done = 0;
        var last = 0;
        foreach (var f in release.Files)
        {
            ct.ThrowIfCancellationRequested();
            CheckPath(f.Path);
            var local = Path.Combine(root, f.Path.Replace('/', Path.DirectorySeparatorChar));
            // A file that is itself a link is refused rather than hashed.
            if (!File.Exists(local)) return false;
            if ((File.GetAttributes(local) & FileAttributes.ReparsePoint) != 0)
                throw new IOException("Links não são permitidos.");
            if (!Matches(local, f)) return false;
            // Progress is reported only when the integer percentage rises. With 3 files that gives
            // 33, 66 and 100.
            var pct = ++done * 100 / release.Files.Count;
            if (pct > last) { last = pct; percent?.Invoke(pct); }
        }
        return true;
    }

    public static bool Matches(string path, Asset f)
        => File.Exists(path) && new FileInfo(path).Length == f.Size &&
           Hash(path).Equals(f.Sha256, StringComparison.OrdinalIgnoreCase);

    /// <summary>The download address of a file, relative to the origin.</summary>
    public static Uri AssetUrl(Uri origin, Asset f) =>
        // Objects are addressed by their lowercase SHA256.
        new(origin, "objects/" + f.Sha256.ToLowerInvariant());
}
