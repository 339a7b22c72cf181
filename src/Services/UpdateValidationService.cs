/*
 * Finds a validation token that follows a command-line flag. When ConfirmSuccessfulStartup is
 * called, it writes a marker file named after the token that holds the UTC time.
 */
using System;
using System.IO;

namespace Talmerel.Services;

public class UpdateValidationService
{
    private const string ValidationArgument = "--update-validation";

    public string? GetValidationToken()
    {
        var arguments = Environment.GetCommandLineArgs();
        // The loop stops one short of the end because the token is the argument after the flag, so
        // a trailing flag with no value yields null.
        for (var i = 0; i < arguments.Length - 1; i++)
        {
            if (arguments[i].Equals(ValidationArgument, StringComparison.OrdinalIgnoreCase))
                return arguments[i + 1];
        }

        return null;
    }

    public bool IsUpdateValidationLaunch() => !string.IsNullOrWhiteSpace(GetValidationToken());

    public void ConfirmSuccessfulStartup(string token)
    {
        // Only a 32-hex-digit GUID without hyphens is accepted, which also keeps the token from
        // putting path separators into the file name.
        if (!Guid.TryParseExact(token, "N", out _)) return;
        var directory = GetValidationDirectory();
        Directory.CreateDirectory(directory);
        File.WriteAllText(Path.Combine(directory, $"{token}.ok"), DateTime.UtcNow.ToString("O"));
    }

    private static string GetValidationDirectory() => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "BelveZo",
        "Talmerel",
        "UpdateValidation");
}
