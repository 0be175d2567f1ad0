// Stand-in for the maker's release publisher and update origin, which can't be had here: it signs
// and publishes a folder of client files, then serves the site folder on https://localhost:443.
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using CyreVik.Launcher;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.FileProviders;

if (args.Length != 2)
{
    Console.Error.WriteLine("usage: UpdateServer <client files folder> <site folder>");
    return 2;
}
var clientFolder = Path.GetFullPath(args[0]);
var site = Directory.CreateDirectory(args[1]).FullName;

// The signing key is made on the first run and reused after; public.pem is what the launcher trusts.
using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
var keyFile = Path.Combine(site, "key.pem");
if (File.Exists(keyFile)) key.ImportFromPem(File.ReadAllText(keyFile));
else File.WriteAllText(keyFile, key.ExportPkcs8PrivateKeyPem());
File.WriteAllText(Path.Combine(site, "public.pem"), key.ExportSubjectPublicKeyInfoPem());

// Publish: every file as objects/<lowercase sha256>, listed in a signed manifest.
var objects = Directory.CreateDirectory(Path.Combine(site, "objects")).FullName;
var files = new List<Asset>();
foreach (var file in Directory.EnumerateFiles(clientFolder, "*", SearchOption.AllDirectories))
{
    var asset = new Asset(Path.GetRelativePath(clientFolder, file).Replace('\\', '/'),
        new FileInfo(file).Length, Policy.Hash(file));
    File.Copy(file, Path.Combine(objects, asset.Sha256.ToLowerInvariant()), true);
    files.Add(asset);
}
var exe = Path.GetFileName(Directory.GetFiles(clientFolder, "*.exe").Single());
var now = DateTimeOffset.UtcNow;
var sequence = now.ToUnixTimeSeconds();
var payload = JsonSerializer.SerializeToUtf8Bytes(
    new Release(sequence, sequence.ToString(), now.AddDays(7), exe, files));
File.WriteAllBytes(Path.Combine(site, "manifest.json"), payload);
File.WriteAllBytes(Path.Combine(site, "manifest.sig"), key.SignData(payload, HashAlgorithmName.SHA256));
Console.WriteLine($"Publicado {files.Count} arquivos, sequência {sequence}.");

// A self-signed certificate for localhost, trusted by the launcher through SSL_CERT_FILE=<site>/cert.pem.
var request = new CertificateRequest("CN=localhost", ECDsa.Create(ECCurve.NamedCurves.nistP256), HashAlgorithmName.SHA256);
var names = new SubjectAlternativeNameBuilder();
names.AddDnsName("localhost");
request.CertificateExtensions.Add(names.Build());
using var certificate = request.CreateSelfSigned(now.AddDays(-1), now.AddDays(30));
File.WriteAllText(Path.Combine(site, "cert.pem"), certificate.ExportCertificatePem());

var builder = WebApplication.CreateSlimBuilder();
builder.WebHost.ConfigureKestrel(kestrel => kestrel.ListenLocalhost(443, listen => listen.UseHttps(certificate)));
var app = builder.Build();
app.UseStaticFiles(new StaticFileOptions { FileProvider = new PhysicalFileProvider(site), ServeUnknownFileTypes = true });
app.Run();
return 0;
