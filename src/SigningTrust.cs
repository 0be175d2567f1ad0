using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;

namespace CyreVik.Launcher;

/// <summary>A current signing key and the date its authorization lapses.</summary>
public sealed record SigningAuthority(string PublicKey, DateTimeOffset Expires);

public sealed record DelegatedSignature(
    SigningAuthority Authority, byte[] Authorization, byte[] Signature);

public static class SigningTrust
{
    /// <summary>
    /// Bounds the JSON parse of a delegated signature.
    /// </summary>
    public const int MaxSignature = 4096;

    /// <summary>Accepts either a release signed directly by the embedded authority (64
    /// bytes) or one signed by a current key under an authorization from that authority.</summary>
    public static void Verify(byte[] payload, byte[] signature, string rootPem, DateTimeOffset? now = null)
    {
        if (signature.Length > MaxSignature)
            throw new CryptographicException("Assinatura acima do limite.");
        using var root = ECDsa.Create();
        root.ImportFromPem(rootPem);
        // 64 bytes is the fixed-size r||s form of a P-256 ECDSA signature; anything else is read
        // as a delegation record.
        if (signature.Length == 64)
        {
            if (!root.VerifyData(payload, signature, HashAlgorithmName.SHA256))
                throw new CryptographicException("Assinatura inválida.");
            return;
        }
        var delegated = JsonSerializer.Deserialize<DelegatedSignature>(signature)
                        ?? throw new CryptographicException("Assinatura vazia.");
        if (delegated.Authority is null || delegated.Authority.Expires <= now)
            throw new CryptographicException("Autorização de publicação expirada.");
        // The authority is re-serialized with default System.Text.Json options, so the root must
        // have signed exactly these bytes: PublicKey then Expires, in that format.
        var vouched = JsonSerializer.SerializeToUtf8Bytes(delegated.Authority);
        if (!root.VerifyData(vouched, delegated.Authorization, HashAlgorithmName.SHA256))
            throw new CryptographicException("Chave de publicação não autorizada.");
        using var current = ECDsa.Create();
        current.ImportFromPem(delegated.Authority.PublicKey);
        // The payload must be signed by the delegated key; the root's signature only vouches for
        // that key.
        if (!current.VerifyData(payload, delegated.Signature, HashAlgorithmName.SHA256))
            throw new CryptographicException("Assinatura de publicação inválida.");
    }
}

/// <summary>Checks that keep foreign code out of a game launch.</summary>
public static class LaunchPolicy
{
    /// <summary>
    /// Checked against the final extension only, so "x.lua.txt" passes.
    /// </summary>
    private static readonly HashSet<string> CodeExtensions = new(StringComparer.OrdinalIgnoreCase)
        {".lua", ".luac", ".otmod", ".otpkg", ".dll", ".exe", ".zip"};

    /// <summary>Refuses a launch while the personal data folder holds code files.</summary>
    public static void CheckUserData(string root)
    {
        Policy.NoLinks(root);
        if (!Directory.Exists(root)) return;
        foreach (var path in Policy.SafeEntries(root))
            if (!Directory.Exists(path) && CodeExtensions.Contains(Path.GetExtension(path)))
                throw new IOException("Código externo encontrado nos dados pessoais: " +
                                      Path.GetFileName(path) + ". Remova-o antes de jogar.");
    }

    /// <summary>Starts the client with Lua, .NET runtime and profiler variables removed
    /// and PATH limited to the system folder.</summary>
    public static ProcessStartInfo StartInfo(string exe, string workingDirectory)
    {
        // Environment changes take effect only with UseShellExecute off.
        var info = new ProcessStartInfo(exe)
        {
            WorkingDirectory = workingDirectory,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        // Keys are copied first because the dictionary is modified in the loop. The LUA prefix
        // covers LUA_PATH, LUA_CPATH and LUA_INIT; the others cover .NET startup hooks and
        // profilers.
        foreach (var key in info.Environment.Keys.ToArray())
            if (key.StartsWith("LUA", StringComparison.OrdinalIgnoreCase) ||
                key.StartsWith("DOTNET_", StringComparison.OrdinalIgnoreCase) ||
                key.StartsWith("CORECLR_", StringComparison.OrdinalIgnoreCase) ||
                key.StartsWith("COR_", StringComparison.OrdinalIgnoreCase) ||
                key.Equals("LOCAL_LUA_DEBUGGER_VSCODE", StringComparison.OrdinalIgnoreCase))
                info.Environment.Remove(key);
        // The inherited PATH is replaced outright, so the client finds programs only in the system
        // folder.
        info.Environment["PATH"] = Environment.SystemDirectory;
        return info;
    }
}
