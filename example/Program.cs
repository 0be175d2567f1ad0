// Plays the launcher's part: update the client, check the personal data folder, start the client.
using System.ComponentModel;
using System.Diagnostics;
using System.Security.Cryptography;
using CyreVik.Launcher;

// Exactly four arguments are expected; exit code 2 marks wrong usage, kept apart from 1 for a
// failed update or launch.
if (args.Length != 4)
{
    Console.Error.WriteLine("uso: example <pasta de instalação> <chave pública .pem> <origem https> <pasta de dados pessoais>");
    return 2;
}
try
{
    using var updater = new Updater(args[0], File.ReadAllText(args[1]), new Uri(args[2]));
    // The using declaration holds the lock until the end of the program, so it covers the update
    // and the client's whole run.
    using var held = updater.Lock();
    var release = await updater.Update(Console.WriteLine, CancellationToken.None, p => Console.WriteLine($"{p}%"));
    // The personal data check runs after updating and before starting; if it throws, no client
    // starts.
    LaunchPolicy.CheckUserData(args[3]);
    using var client = Process.Start(LaunchPolicy.StartInfo(Policy.Local(updater.Client, release.ClientExe), updater.Client))!;
    await client.WaitForExitAsync();
    return 0;
}
catch (Exception e) when (e is IOException or InvalidDataException or CryptographicException or Win32Exception)
{
    Console.Error.WriteLine(e.Message);
    return 1;
}
