// Stand-in for Talmerel's updater, a separate program that can't be had here. It takes the
// arguments that UpdaterBootstrap passes (--pid, --zip, --target, --launch, --sha256), waits for
// that process to end, checks the archive's SHA-256, extracts it over the target and starts the
// launch path with --update-validation and a new token. Built beside Talmerel.exe as
// Talmerel.Updater.exe (see the README); never part of the app itself.
using System.Diagnostics;
using System.IO.Compression;
using System.Security.Cryptography;

var options = new Dictionary<string, string>();
for (var i = 0; i + 1 < args.Length; i += 2) options[args[i]] = args[i + 1];
foreach (var name in new[] { "--pid", "--zip", "--target", "--launch", "--sha256" })
{
    if (!options.ContainsKey(name))
    {
        Console.Error.WriteLine("Falta el argumento " + name + ".");
        return 2;
    }
}

try
{
    using var launcher = Process.GetProcessById(int.Parse(options["--pid"]));
    launcher.WaitForExit();
}
catch (ArgumentException)
{
    // The launcher has already ended.
}

string hash;
using (var archive = File.OpenRead(options["--zip"])) hash = Convert.ToHexString(SHA256.HashData(archive));
if (!hash.Equals(options["--sha256"], StringComparison.OrdinalIgnoreCase))
{
    Console.Error.WriteLine("El paquete de actualización no coincide con su SHA-256.");
    return 1;
}
ZipFile.ExtractToDirectory(options["--zip"], options["--target"], overwriteFiles: true);

var start = new ProcessStartInfo(options["--launch"]) { UseShellExecute = false };
start.ArgumentList.Add("--update-validation");
start.ArgumentList.Add(Guid.NewGuid().ToString("N"));
Process.Start(start);
return 0;
