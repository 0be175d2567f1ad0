/*
 * Drives the launcher library against an in-memory update origin and checks files on disk,
 * requests made, progress and status texts, or the exception type thrown. All tests share one
 * signing key (Root), its public PEM and one fixed instant (Now); each test makes its own Origin
 * and temporary root. Publish writes a signed manifest and objects into an Origin. Make builds an
 * Updater that trusts Pem and fetches through that Origin, so Publish has to run before Update for
 * there to be anything to serve.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using CyreVik.Launcher;

namespace Launcher.Tests;

public sealed class LauncherTests
{
    /// <summary>
    /// Root is created once per test run, and Make's updaters trust only its public half, Pem, so
    /// anything signed by another key should be refused.
    /// </summary>
    static readonly ECDsa Root = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    static readonly string Pem = Root.ExportSubjectPublicKeyInfoPem();
    /// <summary>
    /// Now is taken once, so every expiry built from it and every Validate or Verify call compare
    /// against the same instant.
    /// </summary>
    static readonly DateTimeOffset Now = DateTimeOffset.UtcNow;
    /// <summary>
    /// These are 64 uppercase hex characters, the same shape Sha returns, so rows that use it
    /// differ from the rows that fail on the hash.
    /// </summary>
    const string GoodHash = "00112233445566778899AABBCCDDEEFF00112233445566778899AABBCCDDEEFF";

    /// <summary>Answers GET of manifest.json, manifest.sig and objects/&lt;sha256&gt; from memory.</summary>
    sealed class Origin : HttpMessageHandler
    {
        /// <summary>
        /// Keys are paths without a leading slash, such as "manifest.json" or
        /// "objects/&lt;lowercase hex&gt;".
        /// </summary>
        public readonly Dictionary<string, byte[]> Files = new();
        /// <summary>
        /// Every requested path is recorded, misses included; Objects keeps only object downloads
        /// so a test can count what was actually fetched.
        /// </summary>
        public readonly ConcurrentQueue<string> Requested = new();
        public IEnumerable<string> Objects => Requested.Where(p => p.StartsWith("objects/"));

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            var path = request.RequestUri!.AbsolutePath.TrimStart('/');
            Requested.Enqueue(path);
            // An unknown path gets 404; the failure test relies on this to get an IOException once
            // Files is cleared.
            return Task.FromResult(Files.TryGetValue(path, out var bytes)
                ? new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(bytes) }
                : new HttpResponseMessage(HttpStatusCode.NotFound));
        }
    }

    static string Sha(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes));

    /// <summary>
    /// Asset records keep Sha's uppercase hex, while the object name uses its lowercase form,
    /// matching how the update server names objects.
    /// </summary>
    static string ObjectPath(byte[] bytes) => "objects/" + Sha(bytes).ToLowerInvariant();

    /// <summary>
    /// Each asset's size and hash come from its bytes, the version is "1." plus the sequence (5
    /// gives "1.5"), and the expiry is seven days after Now.
    /// </summary>
    static Release Rel(long sequence, string exe, string channel, params (string Path, byte[] Bytes)[] files) =>
        new(sequence, "1." + sequence, Now.AddDays(7), exe,
            files.Select(f => new Asset(f.Path, f.Bytes.Length, Sha(f.Bytes))).ToList(), channel);

    static byte[] Publish(Origin origin, long sequence, params (string Path, byte[] Bytes)[] files) =>
        Publish(origin, Rel(sequence, "Game.exe", "client", files), files);

    /// <summary>
    /// This overwrites the manifest and signature but only adds objects, so objects from earlier
    /// releases stay available. It returns the exact signed bytes so a test can deserialize what
    /// was published.
    /// </summary>
    static byte[] Publish(Origin origin, Release release, params (string Path, byte[] Bytes)[] files)
    {
        var payload = JsonSerializer.SerializeToUtf8Bytes(release);
        origin.Files["manifest.json"] = payload;
        origin.Files["manifest.sig"] = Root.SignData(payload, HashAlgorithmName.SHA256);
        foreach (var f in files) origin.Files[ObjectPath(f.Bytes)] = f.Bytes;
        return payload;
    }

    /// <summary>
    /// The Origin handler replaces the network, so updates.test is never resolved.
    /// </summary>
    static Updater Make(string root, Origin origin, string channel = "client") =>
        new(root, Pem, new Uri("https://updates.test/"), origin, channel);

    static string TempRoot() => Directory.CreateTempSubdirectory("launcher-").FullName;

    /// <summary>
    /// The executable is listed by the name that Publish's short overload passes to Rel, so Client
    /// forms a consistent release.
    /// </summary>
    static readonly (string, byte[])[] Client =
        [("Game.exe", "MZ game"u8.ToArray()), ("data/a.txt", "a"u8.ToArray()), ("data/b.txt", "b"u8.ToArray())];

    [Fact]
    public void SignedManifestVerifies_TamperedOrUnauthorisedIsRefused()
    {
        var payload = JsonSerializer.SerializeToUtf8Bytes(Rel(3, "Game.exe", "client", Client));
        var signature = Root.SignData(payload, HashAlgorithmName.SHA256);
        Assert.Equal("Game.exe", Policy.Verify(payload, signature, Pem, Now).ClientExe);

        var tampered = (byte[])payload.Clone();
        // Flipping one bit of byte 10 leaves the signature unchanged, so Verify must throw.
        tampered[10] ^= 1;
        Assert.Throws<CryptographicException>(() => Policy.Verify(tampered, signature, Pem, Now));

        using var current = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // The voucher signs the serialized SigningAuthority, which carries current's public key
        // and expiry, and current signs the payload.
        byte[] Delegated(DateTimeOffset expires, ECDsa voucher)
        {
            var authority = new SigningAuthority(current.ExportSubjectPublicKeyInfoPem(), expires);
            return JsonSerializer.SerializeToUtf8Bytes(new DelegatedSignature(authority,
                voucher.SignData(JsonSerializer.SerializeToUtf8Bytes(authority), HashAlgorithmName.SHA256),
                current.SignData(payload, HashAlgorithmName.SHA256)));
        }
        // Accepted while Root vouches and the authority has not expired; refused when it expired a
        // day ago or when current vouches for itself.
        Assert.Equal(3, Policy.Verify(payload, Delegated(Now.AddDays(30), Root), Pem, Now).Sequence);
        Assert.Throws<CryptographicException>(() => Policy.Verify(payload, Delegated(Now.AddDays(-1), Root), Pem, Now));
        Assert.Throws<CryptographicException>(() => Policy.Verify(payload, Delegated(Now.AddDays(30), current), Pem, Now));
    }

    [Fact]
    public async Task UpdateInstallsEveryFileWithRisingProgress()
    {
        var origin = new Origin();
        Publish(origin, 1, Client);
        var texts = new ConcurrentQueue<string>();
        var percents = new ConcurrentQueue<int>();
        using var updater = Make(TempRoot(), origin);

        await updater.Update(texts.Enqueue, default, percents.Enqueue);

        foreach (var (path, bytes) in Client)
            Assert.Equal(bytes, File.ReadAllBytes(Path.Combine(updater.Client, path)));
        Assert.True(File.Exists(Path.Combine(updater.Client, ".release.json")));
        Assert.True(File.Exists(Path.Combine(updater.Client, ".release.sig")));
        // Order equals the original only if the percentages never go down: 10, 40, 40, 100 passes,
        // while 10, 40, 30 fails.
        Assert.Equal(percents.Order(), percents);
        Assert.Equal(100, percents.Last());
        Assert.Equal("Atualização verificada. Pronto para jogar.", texts.Last());
    }

    [Fact]
    public async Task SameReleaseOnlyChecks_DamageIsRepaired_OlderOrConflictingIsRefused()
    {
        var origin = new Origin();
        using var updater = Make(TempRoot(), origin);
        var release = Publish(origin, 5, Client);
        await updater.Update(_ => { }, default);
        var texts = new List<string>();

        // After an install of sequence 5, updating to the same release should fetch no objects and
        // report the files-checked message instead of the install message.
        origin.Requested.Clear();
        await updater.Update(texts.Add, default);
        Assert.Empty(origin.Objects);
        Assert.Equal("Arquivos verificados. Pronto para jogar.", texts.Last());

        // Damaging one file should lead to exactly one download, the object for "a", after which
        // the tree matches the published release again.
        File.WriteAllText(Path.Combine(updater.Client, "data/a.txt"), "x");
        origin.Requested.Clear();
        await updater.Update(_ => { }, default);
        Assert.Equal([ObjectPath("a"u8.ToArray())], origin.Objects);
        Assert.True(Policy.MatchesTree(updater.Client, JsonSerializer.Deserialize<Release>(release)!));

        // A lower sequence (4) is refused, and so is the same sequence 5 with a different Version.
        Publish(origin, 4, Client);
        await Assert.ThrowsAsync<CryptographicException>(() => updater.Update(_ => { }, default));
        Publish(origin, Rel(5, "Game.exe", "client", Client) with { Version = "other" }, Client);
        await Assert.ThrowsAsync<CryptographicException>(() => updater.Update(_ => { }, default));
    }

    [Fact]
    public async Task LauncherChannelTakesOnlyItsOwnExe()
    {
        var origin = new Origin();
        using var updater = Make(TempRoot(), origin, "launcher");
        (string, byte[]) exe = ("CyreVikLauncher.exe", "MZ launcher"u8.ToArray());
        // On the "launcher" channel, a launcher-channel release holding only its own exe installs.
        // Publish's short overload then produces a "client" release, which this updater refuses.
        Publish(origin, Rel(1, "CyreVikLauncher.exe", "launcher", exe), exe);
        await updater.Update(_ => { }, default);
        Assert.True(File.Exists(Path.Combine(updater.Client, "CyreVikLauncher.exe")));

        Publish(origin, 2, Client);
        await Assert.ThrowsAsync<CryptographicException>(() => updater.Update(_ => { }, default));
    }

    [Fact]
    public void RecoverUndoesAnInterruptedSwap()
    {
        var root = TempRoot();
        using var updater = Make(root, new Origin());
        // Setup: the marker file "pending", a "previous" folder holding old.txt, and an empty
        // client folder.
        Directory.CreateDirectory(Path.Combine(root, "previous"));
        File.WriteAllText(Path.Combine(root, "previous", "old.txt"), "old");
        Directory.CreateDirectory(updater.Client);
        File.WriteAllText(Path.Combine(root, "pending"), "");
        // The test expects previous to replace the client and both previous and the marker to be
        // removed.
        updater.Recover();
        Assert.True(File.Exists(Path.Combine(updater.Client, "old.txt")));
        Assert.False(Directory.Exists(Path.Combine(root, "previous")));
        Assert.False(File.Exists(Path.Combine(root, "pending")));

        // With the marker present but no previous folder, the client folder is expected to be
        // removed.
        File.WriteAllText(Path.Combine(root, "pending"), "");
        updater.Recover();
        Assert.False(Directory.Exists(updater.Client));
    }

    [Fact]
    public void SecondLockIsRefused()
    {
        using var updater = Make(TempRoot(), new Origin());
        using var held = updater.Lock();
        // A second Lock on the same updater, while the first is still held, must throw
        // IOException.
        Assert.Throws<IOException>(() => updater.Lock());
    }

    [Fact]
    public void LaunchRefusesForeignCodeAndCleansTheEnvironment()
    {
        var personal = TempRoot();
        File.WriteAllText(Path.Combine(personal, "settings.json"), "{}");
        // A plain settings.json passes, but a .lua file under mods makes the check throw.
        LaunchPolicy.CheckUserData(personal);
        Directory.CreateDirectory(Path.Combine(personal, "mods"));
        File.WriteAllText(Path.Combine(personal, "mods", "aim.lua"), "");
        Assert.Throws<IOException>(() => LaunchPolicy.CheckUserData(personal));

        // These variables are set process-wide and stay set after the test. The first three must
        // be absent from the child environment, and LAUNCHER_KEEP must be copied with its value.
        foreach (var name in new[] { "LUA_PATH", "DOTNET_STARTUP_HOOKS", "COR_PROFILER", "LAUNCHER_KEEP" })
            Environment.SetEnvironmentVariable(name, "1");
        // StartInfo only builds the start info, and nothing is started, so "/bin/true" serves only
        // as a file name.
        var environment = LaunchPolicy.StartInfo("/bin/true", personal).Environment;
        Assert.DoesNotContain("LUA_PATH", environment.Keys);
        Assert.DoesNotContain("DOTNET_STARTUP_HOOKS", environment.Keys);
        Assert.DoesNotContain("COR_PROFILER", environment.Keys);
        Assert.Equal("1", environment["LAUNCHER_KEEP"]);
    }

    /// <summary>
    /// Each path is paired with a valid Game.exe entry. The rows cover traversal, a backslash, a
    /// colon, a control character, reserved device names (including a superscript digit), a segment
    /// ending in a dot or space, a leading dot, a case-only clash with the exe, and the exe used as
    /// a folder.
    /// </summary>
    [Theory]
    [InlineData("../x")]
    [InlineData("a\\b")]
    [InlineData("a:b")]
    [InlineData("a\u0001b")]
    [InlineData("CON")]
    [InlineData("data/com1.txt")]
    [InlineData("LPT¹")]
    [InlineData("data./x")]
    [InlineData("data /x")]
    [InlineData(".hidden")]
    [InlineData("GAME.EXE")]
    [InlineData("Game.exe/x")]
    public void ValidateRefusesUnsafeOrConflictingPaths(string path) =>
        Assert.Throws<InvalidDataException>(() => Policy.Validate(
            Rel(1, "Game.exe", "client", ("Game.exe", [1]), (path, [2])), Now));

    /// <summary>
    /// Each row changes one argument from GoodHash, Game.exe, 7 days and "client": a malformed
    /// hash, an exe not in the list, an exe not ending in .exe, an expiry in the past or 32 days
    /// out, or another channel.
    /// </summary>
    [Theory]
    [InlineData("xyz", "Game.exe", 7, "client")]
    [InlineData(GoodHash, "Other.exe", 7, "client")]
    [InlineData(GoodHash, "data.txt", 7, "client")]
    [InlineData(GoodHash, "Game.exe", -1, "client")]
    [InlineData(GoodHash, "Game.exe", 32, "client")]
    [InlineData(GoodHash, "Game.exe", 7, "beta")]
    public void ValidateRefusesBadHashExeExpiryOrChannel(string sha, string exe, int days, string channel) =>
        Assert.Throws<InvalidDataException>(() => Policy.Validate(new Release(1, "1", Now.AddDays(days), exe,
            [new("Game.exe", 1, sha), new("data.txt", 1, GoodHash)], channel), Now));

    [Fact]
    public async Task UpdateFailures_CorruptObjectKeepsClient_MissingIsIOError_OriginMustBeHttps443()
    {
        var origin = new Origin();
        using var updater = Make(TempRoot(), origin);
        Publish(origin, 1, Client);
        await updater.Update(_ => { }, default);
        // This snapshot shows whether a failed update left the installed manifest untouched.
        var installed = File.ReadAllBytes(Path.Combine(updater.Client, ".release.json"));

        (string, byte[]) changed = ("data/a.txt", "new"u8.ToArray());
        Publish(origin, 2, Client[0], changed);
        // The release 2 object for the changed file is served with wrong bytes, so its hash cannot
        // match.
        origin.Files[ObjectPath(changed.Item2)] = "bad"u8.ToArray();
        await Assert.ThrowsAsync<CryptographicException>(() => updater.Update(_ => { }, default));
        // After the failure, the old manifest and the old "a" content must still be in place.
        Assert.Equal(installed, File.ReadAllBytes(Path.Combine(updater.Client, ".release.json")));
        Assert.Equal("a", File.ReadAllText(Path.Combine(updater.Client, "data/a.txt")));

        // Every path now answers 404, which should surface as IOException.
        origin.Files.Clear();
        await Assert.ThrowsAsync<IOException>(() => updater.Update(_ => { }, default));

        // The constructor must refuse plain http and any port other than 443.
        Assert.Throws<ArgumentException>(() => new Updater(TempRoot(), Pem, new Uri("http://updates.test/")));
        Assert.Throws<ArgumentException>(() => new Updater(TempRoot(), Pem, new Uri("https://updates.test:8443/")));
    }

    [Fact]
    public async Task SymbolicLinksInInstallOrPersonalDataAreRefused()
    {
        var origin = new Origin();
        using var updater = Make(TempRoot(), origin);
        Publish(origin, 1, Client);
        await updater.Update(_ => { }, default);
        // A symbolic link placed inside the installed tree must make the next Update throw
        // IOException; CheckUserData likewise refuses a linked folder.
        File.CreateSymbolicLink(Path.Combine(updater.Client, "data", "link"), "/etc/hostname");
        await Assert.ThrowsAsync<IOException>(() => updater.Update(_ => { }, default));

        var personal = TempRoot();
        Directory.CreateSymbolicLink(Path.Combine(personal, "saves"), TempRoot());
        Assert.Throws<IOException>(() => LaunchPolicy.CheckUserData(personal));
    }
}
